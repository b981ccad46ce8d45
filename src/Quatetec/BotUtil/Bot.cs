/*
 * Converts between density-independent units and pixels for the current display and names the
 * screen's density and size buckets. It also shows or hides the soft keyboard for an activity.
 * Every value is read from the context's current DisplayMetrics or Configuration.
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

internal static class Bot {
  /// <summary>
  /// Multiplies by the density and rounds to the nearest integer, e.g. 48 dp at density 2.0 gives
  /// 96 px. Math.Round rounds halves to even, so 2.5 becomes 2.
  /// </summary>
  public static int ScaleDP(Context aContext, double nDP) {
    double nDensity = aContext.Resources.DisplayMetrics.Density;
    return (int)Math.Round(nDensity * nDP);
  }

  /// <summary>
  /// Divides instead of multiplying, e.g. 1080 px at density 2.625 gives 411.43, which rounds to
  /// 411 dp.
  /// </summary>
  public static int UnscaleDP(Context aContext, double nPixels) {
    double nDensity = aContext.Resources.DisplayMetrics.Density;
    return (int)Math.Round(nPixels / nDensity);
  }

  /// <summary>
  /// Uses ScaledDensity, which also includes the user's font size setting, so text sizes follow
  /// that setting.
  /// </summary>
  public static int ScaleSP(Context aContext, double nSP) {
    double nDensity = aContext.Resources.DisplayMetrics.ScaledDensity;
    return (int)Math.Round(nDensity * nSP);
  }

  public static int WidthDP(Context aContext) {
    int nWidth = aContext.Resources.DisplayMetrics.WidthPixels;
    return Bot.UnscaleDP(aContext, nWidth);
  }

  public static int HeightDP(Context aContext) {
    int nHeight = aContext.Resources.DisplayMetrics.HeightPixels;
    return Bot.UnscaleDP(aContext, nHeight);
  }

  /// <summary>
  /// Known buckets map to short prefixes, e.g. Xhigh gives "xhdpi". Any other density is written as
  /// its number, e.g. 420 gives "420dpi".
  /// </summary>
  public static String GetScreenDpi(Context aContext) {
    String sDesc;

    DisplayMetricsDensity eDensity = aContext.Resources.DisplayMetrics.DensityDpi;
    switch (eDensity) {
    case DisplayMetricsDensity.Low   : sDesc = "l";   break;
    case DisplayMetricsDensity.Medium: sDesc = "m";  break;
    case DisplayMetricsDensity.Tv    : sDesc = "tv";  break;
    case DisplayMetricsDensity.High  : sDesc = "h";   break;
    case DisplayMetricsDensity.Xhigh : sDesc = "xh";  break;
    case DisplayMetricsDensity.Xxhigh: sDesc = "xxh"; break;
    default                          : sDesc = ((int)eDensity).ToString(); break;
    }
    
    return sDesc + "dpi";
  }

  /// <summary>
  /// Masks out everything but the size bits before matching. A size with no case here, such as an
  /// undefined one, comes back as its number.
  /// </summary>
  public static String GetScreenSize(Context aContext) {
    String sDesc;

    ScreenLayout eLayout = aContext.Resources.Configuration.ScreenLayout & ScreenLayout.SizeMask;
    switch (eLayout) {
    case ScreenLayout.SizeSmall  : sDesc = "small"; break;
    case ScreenLayout.SizeNormal : sDesc = "normal"; break;
    case ScreenLayout.SizeLarge  : sDesc = "large"; break;
    case ScreenLayout.SizeXlarge : sDesc = "xlarge"; break;
    default                      : sDesc = ((int)eLayout).ToString(); break;
    }
    
    return sDesc;
  }

  /// <summary>
  /// The return value only says whether the view took focus. The keyboard is requested either way.
  /// </summary>
  public static bool RequestFocus(Activity aActivity, View aView) {
    bool fRequested = aView.RequestFocus();
    ShowSoftInput(aActivity, aView);

    return fRequested;
  }

  public static void ShowSoftInput(Activity aActivity, View aView) {
    try {
      Window aWindow = aActivity.Window;
      aWindow.SetSoftInputMode(SoftInput.StateAlwaysVisible);
    } catch {
    }
  }

  public static void HideSoftInput(Activity aActivity) {
    try {
      Object oService = aActivity.GetSystemService(Android.Content.Context.InputMethodService);
      Android.Views.InputMethods.InputMethodManager aImeManager = (Android.Views.InputMethods.InputMethodManager)oService;

      if (aImeManager != null) {
        // The keyboard is hidden for the activity's window. All exceptions are swallowed, so this
        // never throws.
        aImeManager.HideSoftInputFromWindow(aActivity.Window.DecorView.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
      }
    } catch {
    }
  }
}

} // namespace Quatetec.BotUtil
