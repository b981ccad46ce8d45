/*
 * Looks up localized text from the assembly's "Galvira.Text" resources or from Android string
 * resources, formats it, passes it to MsgBox, and offers small string helpers. The static
 * constructor sets the resource manager and a default caption once; Get(int) needs the public
 * Context field to be assigned first.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Resources;
using Android.Content;
using Galvira.Crypto;

namespace Galvira.Util
{
  /// <summary>
  /// Static class for miscellaneous text utilities.
  /// </summary>
  internal sealed class Txt
  {
    private static ResourceManager g_aTextResource;

    private static string g_sCaption;

    static Txt()
    {
      #region Load what resources and caption - start here
      Assembly aAssembly = Assembly.GetExecutingAssembly();
      g_aTextResource = new ResourceManager("Galvira.Text", aAssembly); //packageName must be without appendix ".Resources" 
      // The caption defaults to the assembly's simple name until the setter replaces it.
      g_sCaption = aAssembly.GetName().Name;
      #endregion
    }
    public static string Caption
    {
      set { g_sCaption = value; }
      get { return g_sCaption; }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, and the trimmed string otherwise.
    /// </summary>
    static public string Trim(string s)
    {
      if (s != null)
      {
        s = s.Trim();
        if (s.Length == 0)
          s = null;
      }
      return s;
    }

    /// <summary>
    /// Null, empty or unparsable input, including values outside the int range, returns nDefault.
    /// </summary>
    static public int TryParseInt32(string s, int nDefault)
    {
      if (s != null && s != "")
      {
        try
        {
          nDefault = int.Parse(s);
        }
        catch { }
      }
      return nDefault;
    }

    /// <summary>
    /// A missing key, or an exception from the lookup, returns the key itself, so the UI shows the
    /// name rather than nothing.
    /// </summary>
    public static string Get(string sResName)
    {
      if (sResName == null || sResName == String.Empty)
        return null;
      string sText = null;
      try
      { sText = (string)g_aTextResource.GetObject(sResName); }
      catch (Exception e)
      { Console.WriteLine(e.Message); }
      if (sText == null)
        return sResName;
      return sText;
    }

    public static string TryGet(string sResName)
    {
      if (sResName == null || sResName == String.Empty)
        return null;
      // Unlike Get, a key that resolves to no string gives null instead of the key.
      return g_aTextResource.GetObject(sResName) as string;
    }

    public static string Format(string sResName, params object[] vaParams)
    {
      // Because Get falls back to the key, a missing resource makes the key itself the format
      // string.
      return String.Format(Get(sResName), vaParams);
    }

    public static void ShowError(string sResName, params object[] vaParams)
    {
      string sMessage = null;
      // Formatting runs only when arguments are given, so braces in a plain message are shown as
      // written.
      if (vaParams.Length != 0)
        sMessage = Format(sResName, vaParams);
      else
        sMessage = Get(sResName);

      MsgBox.ShowError(sMessage);
    }

    public static void ShowInfo(string sResName, params object[] vaParams)
    {
      string sMessage = null;
      if (vaParams.Length != 0)
        sMessage = Format(sResName, vaParams);
      else
        sMessage = Get(sResName);

      MsgBox.ShowInfo(sMessage);
    }

    static public string[] Split(string sString, string[] vsSeparator)
    {
      return Split(sString, vsSeparator, false);
    }

    /// <summary>
    /// Example: "a,,b" split on "," gives "a", "", "b", or "a", "b" when empty entries are removed;
    /// a string with no separator comes back as its only entry.
    /// </summary>
    static public string[] Split(string sString, string[] vsSeparator, bool fRemoveEmptyEntries)
    {
      if (sString == null)
        throw new ArgumentNullException();

      ArrayList aList = new ArrayList();

      int nStart = 0;
      while (true)
      {
        string sSeparator = null;
        int nSeparatorIndex = -1;
        // Finds the earliest match among the separators; on a tie the one listed first wins, and
        // null or empty separators are skipped.
        foreach (string sx in vsSeparator)
        {
          if (sx != null && sx.Length > 0)
          {
            int ix = sString.IndexOf(sx, nStart);
            if (ix >= 0)
            {
              if (nSeparatorIndex < 0 || ix < nSeparatorIndex)
              {
                sSeparator = sx;
                nSeparatorIndex = ix;
              }
            }
          }
        }
        if (nSeparatorIndex < 0)
          break;

        int nLength = nSeparatorIndex - nStart;
        string sEntry = sString.Substring(nStart, nLength);
        if (false == fRemoveEmptyEntries || sEntry.Length > 0)
          aList.Add(sEntry);

        nStart = nSeparatorIndex + sSeparator.Length;
      }
      string sEntryLast = sString.Substring(nStart);
      if (false == fRemoveEmptyEntries || sEntryLast.Length > 0)
        aList.Add(sEntryLast);

      return (string[])aList.ToArray(typeof(string));
    }

    // Returns a string from the string resources.
    public static string Get(int resourceId)
    {
      // Relies on the static Context field below, which must be assigned before this is called.
      return Context.GetString(resourceId);
    }

    /// <summary>
    /// Application context, set this variable when the application starts
    /// </summary>
    public static Context Context;

    // Prepends a string with "Favorite" if first part of string
    // is a special categry
    public static String GetFavTitle(String s, Context context)
    {
      // Both markers are 11 characters long, so Substring(11) drops exactly the marker and the
      // localized Favorites label takes its place.
      if (s.StartsWith("-#FAVENT#-_") || s.StartsWith("-#FAVCAT#-_"))
        s = context.GetString(Resource.String.Favorites) + " " + s.Substring(11);
      return s;
    }

  };



}
