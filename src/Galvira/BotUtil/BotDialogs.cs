using System;
using Android.App;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Orientation = Android.Widget.Orientation;
using Color = Android.Graphics.Color;
using Typeface = Android.Graphics.Typeface;
using StyleSpan = Android.Text.Style.StyleSpan;
using ButtonBarButtonAlignment = Galvira.Views.ButtonBar.ButtonBarButtonAlignment;
using TextAlignment = Android.Text.Alignment;

namespace Galvira.BotUtil
{
  internal static class BotDialogs
  {
    /// <summary>
    ///   Shows a dialog listing the items of a String.Array resource to choose from.
    ///   The index of the chosen item is passed to the event handler.
    /// </summary>
    /// <param name="aContext"></param>
    /// <param name="nArrayResID">String.Array resource id</param>
    /// <param name="fnEvent"></param>
    /// <param name="nTitleResID"></param>
    public static void Choose(Context aContext, int nArrayResID, EventHandler<DialogClickEventArgs> fnEvent, int nTitleResID = Galvira.Bot.Resource.String.Choose)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(aContext);
      builder.SetTitle(nTitleResID);

      builder.SetItems(nArrayResID, fnEvent);

      AlertDialog diag = builder.Create();
      diag.SetCanceledOnTouchOutside(true);
      diag.Show();
    }

    /// <summary>
    /// Same as above, but with the items given directly; fnEvent gets the index into vArray.
    /// </summary>
    public static void Choose(Context aContext, String[] vArray, EventHandler<DialogClickEventArgs> fnEvent, int nTitleResID = Galvira.Bot.Resource.String.Choose)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(aContext);
      builder.SetTitle(nTitleResID);

      builder.SetItems(vArray, fnEvent);

      AlertDialog diag = builder.Create();
      diag.SetCanceledOnTouchOutside(true);
      diag.Show();
    }


  }
}
