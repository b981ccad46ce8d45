/*
 * Converts between density-independent units and pixels using the context's DisplayMetrics, names
 * the screen's density bucket and size class as resource-qualifier style strings, and moves focus
 * and the soft keyboard for an activity. Each method reads the current resources on every call and
 * caches nothing, so results follow configuration changes.
 */
using System;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Content.Res;
using Android.Util;

namespace Galvira.BotUtil
{
  internal static class Bot
  {
    /// <summary>
    /// Rounds with Math.Round's default to-even rule: at density 1.5, 15dp is 22.5 and becomes 22,
    /// while at density 2.0, 16dp gives 32.
    /// </summary>
    public static int ScaleDP(Context aContext, double nDP)
    {
      double nDensity = aContext.Resources.DisplayMetrics.Density;
      return (int)Math.Round(nDensity * nDP);
    }

    /// <summary>
    /// Divides by density instead of multiplying; at density 1.5, 22 pixels give 14.67, which
    /// rounds to 15.
    /// </summary>
    public static int UnscaleDP(Context aContext, double nPixels)
    {
      double nDensity = aContext.Resources.DisplayMetrics.Density;
      return (int)Math.Round(nPixels / nDensity);
    }

    /// <summary>
    /// Uses ScaledDensity rather than Density, so the result also grows with the user's font-size
    /// setting.
    /// </summary>
    public static int ScaleSP(Context aContext, double nSP)
    {
      double nScaledDensity = aContext.Resources.DisplayMetrics.ScaledDensity;
      return (int)Math.Round(nScaledDensity * nSP);
    }

    /// <summary>
    /// Converts the current display width in pixels to dp through UnscaleDP; HeightDP does the same
    /// for the height.
    /// </summary>
    public static int WidthDP(Context aContext)
    {
      int nWidthPixels = aContext.Resources.DisplayMetrics.WidthPixels;
      return UnscaleDP(aContext, nWidthPixels);
    }
    public static int HeightDP(Context aContext)
    {
      int nHeightPixels = aContext.Resources.DisplayMetrics.HeightPixels;
      return UnscaleDP(aContext, nHeightPixels);
    }

    /// <summary>
    /// Known buckets become short prefixes, so Xhigh yields "xhdpi"; a density without a case, such
    /// as 420, falls to the numeric form "420dpi".
    /// </summary>
    public static string GetScreenDpi(Context aContext)
    {
      string sDpi;
      DisplayMetricsDensity nDpi = aContext.Resources.DisplayMetrics.DensityDpi;
      switch (nDpi)
      {
        case DisplayMetricsDensity.Low:
          sDpi = "l";
          break;
        case DisplayMetricsDensity.Medium:
          sDpi = "m";
          break;
        case DisplayMetricsDensity.Tv:
          sDpi = "tv";
          break;
        case DisplayMetricsDensity.High:
          sDpi = "h";
          break;
        case DisplayMetricsDensity.Xhigh:
          sDpi = "xh";
          break;
        case DisplayMetricsDensity.Xxhigh:
          sDpi = "xxh";
          break;
        default:
          sDpi = ((int)nDpi).ToString();
          break;
      }
      return sDpi + "dpi";
    }

    public static string GetScreenSize(Context aContext)
    {
      string sSize;
      // Masks out the size bits of ScreenLayout; a value with no case, such as an undefined size
      // of 0, is returned as "0".
      ScreenLayout nSize = aContext.Resources.Configuration.ScreenLayout & ScreenLayout.SizeMask;
      switch (nSize)
      {
        case ScreenLayout.SizeSmall:
          sSize = "small";
          break;
        case ScreenLayout.SizeNormal:
          sSize = "normal";
          break;
        case ScreenLayout.SizeLarge:
          sSize = "large";
          break;
        case ScreenLayout.SizeXlarge:
          sSize = "xlarge";
          break;
        default:
          sSize = ((int)nSize).ToString();
          break;
      }
      return sSize;
    }

    /// <summary>
    /// Shows the soft keyboard even when the focus request fails, and returns only whether focus
    /// was taken.
    /// </summary>
    public static bool RequestFocus(Activity aActivity, View aView)
    {
      bool fFocused = aView.RequestFocus();

      ShowSoftInput(aActivity, aView);

      return fFocused;
    }

    public static void ShowSoftInput(Activity aActivity, View aView)
    {
      // Any exception while fetching the service or showing the keyboard is swallowed, so a
      // failure just leaves the keyboard as it was.
      try
      {
        InputMethodManager aManager = (InputMethodManager)aActivity.GetSystemService(Context.InputMethodService);
        if (aManager != null)
          aManager.ShowSoftInput(aView, ShowFlags.Implicit);
      }
      catch { }
    }

    /// <summary>
    /// Uses the decor view's window token, so no particular focused view is needed to hide the
    /// keyboard; exceptions are swallowed as in ShowSoftInput.
    /// </summary>
    public static void HideSoftInput(Activity aActivity)
    {
      try
      {
        InputMethodManager aManager = (InputMethodManager)aActivity.GetSystemService(Context.InputMethodService);
        if (aManager != null)
          aManager.HideSoftInputFromWindow(aActivity.Window.DecorView.WindowToken, HideSoftInputFlags.NotAlways);
      }
      catch { }
    }

  }

}
