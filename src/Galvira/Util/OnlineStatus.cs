using Android.Content;
using Android.Net;

namespace Galvira.Util
{
  /// <summary>
  /// Provides simple functions to determine if device this application is running on is online.
  /// </summary>
  internal static class OnlineStatus
  {
    #region Fields
    private static Context g_aContext;
    private static ConnectivityManager g_aConnectivityManager;
    #endregion Fields

    #region Properties
    public static Context Context
    {
      get
      {
        return g_aContext;
      }
      set
      {
        g_aContext = value;
        // Setting Context also fetches the connectivity manager; a null context throws here.
        g_aConnectivityManager = (ConnectivityManager)g_aContext.GetSystemService(Context.ConnectivityService);
      }
    }
    #endregion Properties

    #region Methods
    // Checks status of network connections
    internal static bool IsNetworkAvailable()
    {
      // Reports no network until Context has been set.
      if (g_aConnectivityManager != null)
      {
        NetworkInfo aNetInfo = g_aConnectivityManager.ActiveNetworkInfo;
        if (aNetInfo != null && aNetInfo.IsAvailable)
          return true;
      }
      return false;
    }

    // Checks to see if device is online, but doesn't verify actual data transfer.
    // Provide custom URL to check for connection if not HTTP/HTTPS endpoints are
    // available (for instance SMTP or FTP).
    internal static bool IsOnline(string sCheckUrl = "")
    {
      // Analogous code provided by Java findable at
      // http://stackoverflow.com/questions/6470261/check-if-android-phone-is-online
      if (!IsNetworkAvailable())
        return false;

      // Check to see if service can be reached.
      if (sCheckUrl == "")
        sCheckUrl = "http://google.com";
      // Any HTTP response, even with a non-success status that raises a WebException, returns
      // false; only a successful response counts as online. Other exception types are not caught.
      try
      {
        System.Net.HttpWebRequest aWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Quatetec.Helper.WebHelper.CloudUri(sCheckUrl));
        // In milliseconds; the call blocks the calling thread up to this long.
        aWebRequest.Timeout = 5000; // 5 seconds
        System.Net.WebResponse aWebResponse = aWebRequest.GetResponse();
        aWebResponse.Close();
        return true;
      }
      catch (System.Net.WebException)
      {
        return false;
      }
    }
    #endregion

  }

}
