/*
 * Shows alert dialogs for errors, information and warnings, all built on one context stored by
 * SetContext, which must run before any Show call. Errors and info use the application caption as
 * title and a single OK button; the warning overloads can add a Cancel button and route OK to a
 * caller's handler. Show returns at once and does not wait for the user, so any reaction must live
 * in the supplied handler.
 */
using System;
using Android.Content;
using Android.App;
using Galvira.AppBase;

namespace Galvira.Util
{
  internal static class MsgBox
  {
    /// <summary>
    /// Shared by every dialog builder in this class; it stays null until SetContext is called.
    /// </summary>
    private static Context g_aContext;

    /// <summary>
    /// Also hands the same context to Text and OnlineStatus; the OnlineStatus setter calls
    /// GetSystemService on it immediately, so the context must not be null.
    /// </summary>
    internal static void SetContext(Android.Content.Context aContext)
    {
      g_aContext = aContext;
      Text.Context = aContext;
      OnlineStatus.Context = aContext;
    }


    public static void ShowError(String sMessage)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(g_aContext);

      builder.SetTitle(App.Singleton.Caption);
      builder.SetIcon(Android.Resource.Drawable.IcDialogAlert);
      // The empty handler only lets the button close the dialog, which AlertDialog already does by
      // default after a button click.
      builder.SetPositiveButton(Android.Resource.String.Ok,
           delegate {
             return;
           });

      builder.SetMessage(sMessage);
      AlertDialog diag = builder.Create();

      diag.Show();
    }

    public static void ShowError(int nStringResourceID)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(g_aContext);

      builder.SetTitle(App.Singleton.Caption);
      builder.SetIcon(Android.Resource.Drawable.IcDialogAlert);
      builder.SetPositiveButton(Android.Resource.String.Ok,
         delegate
         {
           return;
         });

      builder.SetMessage(nStringResourceID);
      AlertDialog diag = builder.Create();

      diag.Show();
    }

    public static void ShowInfo(String sMessage)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(g_aContext);

      builder.SetTitle(App.Singleton.Caption);
      builder.SetIcon(Android.Resource.Drawable.IcDialogInfo);
      builder.SetPositiveButton(Android.Resource.String.Ok,
        delegate
        {
          return;
        });

      builder.SetMessage(sMessage);
      AlertDialog diag = builder.Create();

      diag.Show();
    }

    public static void ShowInfo(int nStringResourceID)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(g_aContext);

      builder.SetTitle(App.Singleton.Caption);
      builder.SetIcon(Android.Resource.Drawable.IcDialogInfo);
      builder.SetPositiveButton(Android.Resource.String.Ok,
          delegate
          {
            return;
          });

      builder.SetMessage(nStringResourceID);
      AlertDialog diag = builder.Create();

      diag.Show();
    }

    public static void ShowWarning(String sMessage, String sCaption, EventHandler<DialogClickEventArgs> fnOKEventHandler = null)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(g_aContext);

      builder.SetTitle(sCaption);
      builder.SetIcon(Android.Resource.Drawable.IcDialogAlert);
      // With a handler, OK runs it and a Cancel button is added that only closes the dialog;
      // without one, the dialog has just an OK button that closes it.
      if (fnOKEventHandler != null)
        builder.SetPositiveButton(Android.Resource.String.Ok, fnOKEventHandler);
      else
        builder.SetPositiveButton(Android.Resource.String.Ok,
          delegate
          {
            return;
          });
      if (fnOKEventHandler != null)
        builder.SetNegativeButton(Android.Resource.String.Cancel,
          delegate
          {
            return;
          });

      builder.SetMessage(sMessage);
      AlertDialog diag = builder.Create();

      diag.Show();

    }

    public static void ShowWarning(int nStringResourceID, string sCaption, EventHandler<DialogClickEventArgs> fnOKEventHandler, bool fUseSingleCloseButton = false)
    {
      AlertDialog.Builder builder = new AlertDialog.Builder(g_aContext);
      // A null caption falls back to the application caption.
      if (sCaption != null)
        builder.SetTitle(sCaption);
      else
        builder.SetTitle(App.Singleton.Caption);
      builder.SetIcon(Android.Resource.Drawable.IcDialogAlert);
      // Unlike the string overload, the buttons here depend on the flag rather than on the
      // handler, and the handler is passed to OK even when it is null.
      if (fUseSingleCloseButton)
        builder.SetPositiveButton(Android.Resource.String.Ok, fnOKEventHandler);
      else
      {
        builder.SetPositiveButton(Android.Resource.String.Ok, fnOKEventHandler);
        builder.SetNegativeButton(Android.Resource.String.Cancel,
             delegate
             {
               return;
             });
      }

      builder.SetMessage(nStringResourceID);
      AlertDialog diag = builder.Create();

      diag.Show();
    }

  }

}
