/*
 * Shows a cancelable list dialog of choices, taken either from an array resource or from a string
 * array. The title defaults to choose_title_file.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace Quatetec.BotUtil {

internal static class BotDialogs {
  /// <summary>
  /// The handler receives the clicked row's index in the event's Which. Touching outside the dialog
  /// closes it without calling the handler.
  /// </summary>
  public static void Choose(Context aContext, int nArrayResID, EventHandler<DialogClickEventArgs> fnEvent, int nTitleResID = Resource.String.choose_title_file) {
    AlertDialog.Builder aBuilder = new AlertDialog.Builder(aContext);
    aBuilder.SetTitle(nTitleResID);
    aBuilder.SetItems(nArrayResID, fnEvent);

    AlertDialog aAlert = aBuilder.Create();
    aAlert.SetCanceledOnTouchOutside(true);
    aAlert.Show();
  }

  public static void Choose(Context aContext, string[] vArray, EventHandler<DialogClickEventArgs> fnEvent, int nTitleResID = Resource.String.choose_title_file) {
    AlertDialog.Builder aBuilder = new AlertDialog.Builder(aContext);
    aBuilder.SetTitle(nTitleResID);
    aBuilder.SetItems(vArray, fnEvent);

    AlertDialog aAlert = aBuilder.Create();
    aAlert.SetCanceledOnTouchOutside(true);
    aAlert.Show();
  }
}
} // namespace Quatetec.BotUtil
