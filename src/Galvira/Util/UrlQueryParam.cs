using System;
using System.Collections;
using System.Text;

//
// https://stackoverflow.com/questions/9328500/parameter-string-format-for-web-url-asp-net-c-sharp
//
namespace Galvira.Util
{
  /// <summary>
  /// Defines a query parameter as defined in
  /// the Webdav documentation.
  /// </summary>
  public class UrlQueryParam
  {
    private string m_sName;
    private string m_sValue;

    public string Name     { get { return m_sName; } }
    public string Value    { get { return m_sValue; } }

    /// <summary>
    /// Splits at the first '=' only, so "a=b=c" gives name "a" and value "b=c"; without '=' the
    /// value is empty. Null or empty input leaves both Name and Value null.
    /// </summary>
    public UrlQueryParam(string sEncodedParam)
    {
      if (sEncodedParam != null && sEncodedParam != "")
      {
        int i = sEncodedParam.IndexOf('=');
        string sName, sValue;
        if (i < 0)
        {
          sName = sEncodedParam;
          sValue = String.Empty;
        }
        else
        {
          sName = sEncodedParam.Substring(0, i);
          sValue = sEncodedParam.Substring(i + 1);
        }
        m_sName = Uri.UnescapeDataString(sName);
        m_sValue = Uri.UnescapeDataString(sValue);
      }
    }

    /// <summary>
    /// Creates a new instance of the <see cref="UrlQueryParam"/>
    /// class.
    /// </summary>
    /// <param name="sName">The name of the query parameter.</param>
    /// <param name="sValue">The value of the query parameter.</param>
    public UrlQueryParam(string sName, string sValue)
    {
      m_sName = sName;
      m_sValue = sValue;
    }

    public override string ToString()
    {
      // A null name or value is written as an empty string, so ("x", null) becomes "x=".
      string sName = PercentEncode(m_sName);
      string sValue = PercentEncode(m_sValue);
      return (sName + "=" + sValue);
    }

    /// <summary>
    /// Encodes for a query string; characters EscapeDataString may leave unescaped are replaced by
    /// their percent forms afterwards.
    /// </summary>
    public static string PercentEncode(string s)
    {
      if (s == null)
        return String.Empty;

      // The spec requires upper case letters are used in hex.
      s = Uri.EscapeDataString(s);

      // EscapeDataString retuns unicode character sequences.
      // The spec requires a subset of ASCII to be used.
      s = s.Replace("!", "%21");
      s = s.Replace("*", "%2A");
      s = s.Replace("'", "%27");
      s = s.Replace("(", "%28");
      s = s.Replace(")", "%29");
      s = s.Replace("+", "%20");

      return s;
    }

    public static string PercentDecode(string s)
    {
      if (s == null)
        return String.Empty;

      // Uri.UnescapeDataString returns Unicode code points.
      s = Uri.UnescapeDataString(s);

      return s;
    }

  }

  /// <summary>
  /// A collection of query parameters.
  /// </summary>
  public class UrlQueryParams : ICollection
  {
    private ArrayList m_vParams = new ArrayList();

    /// <summary>
    /// Creates a new instance of the <see cref="UrlQueryParams"/>
    /// class.
    /// </summary>
    public UrlQueryParams()
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="UrlQueryParams"/>
    /// class from an URL encoded query parameter string.
    /// </summary>
    /// <param name="sUrlEncodedQueryParams">The url encoded parameter string.</param>
    public UrlQueryParams(string sUrlEncodedQueryParams)
    {
      // Empty pieces from leading, trailing or doubled '&' are skipped.
      if (sUrlEncodedQueryParams != null && sUrlEncodedQueryParams != "")
      {
        foreach (string s in sUrlEncodedQueryParams.Split('&'))
        {
          if (s != null && s != "")
            m_vParams.Add(new UrlQueryParam(s));
        }
      }
    }

    public void Add(string sName, string sValue)
    {
      m_vParams.Add(new UrlQueryParam(sName, sValue));
    }

    /// <summary>
    /// Names compare case-sensitively and the first match wins when a name occurs more than once;
    /// returns null when none matches.
    /// </summary>
    public string GetValue(string sName)
    {
      foreach (UrlQueryParam p in m_vParams)
      {
        if (p.Name == sName)
          return p.Value;
      }
      return null;
    }

    /// <summary>
    /// Parameters are written in insertion order, joined by '&amp;'; an empty collection gives an
    /// empty string.
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      foreach (UrlQueryParam p in m_vParams)
      {
        if (sb.Length != 0)
          sb.Append("&");
        sb.Append(p.ToString());
      }
      return sb.ToString();
    }

    #region ICollection Members

    public IEnumerator GetEnumerator() { return m_vParams.GetEnumerator(); }

    public void CopyTo(Array vArray, int nIndex) { m_vParams.CopyTo(vArray, nIndex); }

    public int Count { get { return m_vParams.Count; } }

    public bool IsSynchronized { get { return m_vParams.IsSynchronized; } }

    public object SyncRoot { get { return m_vParams.SyncRoot; } }

    #endregion

  }

}
