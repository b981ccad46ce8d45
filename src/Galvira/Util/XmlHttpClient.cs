#region Using Directives
using System;
using System.Xml;
using System.IO;
using System.Net;

#endregion

namespace Galvira.Util
{
  /// <summary>
  /// Allows client to send and receive using XML over HTTP.
  /// </summary>
  internal sealed class XmlHttpClient
  {
    private Uri m_aServiceUrl;
    private int m_nTimeout;

    /// <summary>
    /// Configures static environment for WebClients
    /// </summary>
    static XmlHttpClient()
    {
      // Turned off for all requests in the process before any client is used.
      ServicePointManager.Expect100Continue = false;  // Note: "Expect100Continue" must be set to false for .NET Micro Framework.
    }

    #region Public Constructors
    internal XmlHttpClient(Uri aServiceUrl)
    {
      m_aServiceUrl = aServiceUrl;
      // Used both for the connection and for each read or write, in milliseconds.
      m_nTimeout = 20000; // 20 seconds
    }

    internal XmlHttpClient(string sServiceUrl)
    {
      m_aServiceUrl = new Uri(sServiceUrl);
      m_nTimeout = 20000; // 20 seconds
    }

    #endregion

    /// <summary>
    /// Sends a GET request to remote XML service. (http://www.w3.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.3)
    /// </summary>
    internal HttpStatusCode GetRequest(
      out XmlDocument aXmlGetData)
    {
      return _SendRequest("GET", null, out aXmlGetData);
    }

    /// <summary>
    /// Sends a POST request to remote XML service. (http://www.w3.org/Protocols/rfc2616/rfc2616-sec9.html#sec9.5)
    /// </summary>
    internal HttpStatusCode PostRequest(
      XmlDocument aXmlPostData,
      out XmlDocument aXmlGetData)
    {
      return _SendRequest("POST", aXmlPostData, out aXmlGetData);
    }

    /// <summary>
    /// Sends a XML request to remote XML service.
    /// </summary>
    private HttpStatusCode _SendRequest(
      string sMethod,
      XmlDocument aXmlPostData,
      out XmlDocument aXmlGetData)
    {
      HttpStatusCode nHttpStatusCode = 0;
      aXmlGetData = null;

      HttpWebRequest aWebRequest = (HttpWebRequest)System.Net.WebRequest.Create(m_aServiceUrl);
      aWebRequest.Method = sMethod;
      aWebRequest.UserAgent = "Galvira XmlHttpClient";
      // Redirects are not followed, so a 3xx status is returned to the caller as is.
      aWebRequest.AllowAutoRedirect = false;
      aWebRequest.Pipelined = false;
      aWebRequest.KeepAlive = false;
      aWebRequest.Timeout = m_nTimeout;
      aWebRequest.ReadWriteTimeout = m_nTimeout;
      aWebRequest.ProtocolVersion = HttpVersion.Version11;
      aWebRequest.AllowWriteStreamBuffering = true;

      HttpWebResponse aWebResponse = null;
      Stream aPostStream = null;
      Stream aGetStream = null;
      try
      {
        // Send POST to getting get data
        if (aXmlPostData != null)
        {
          // A request body is only written when post data is given; GET passes null.
          aPostStream = aWebRequest.GetRequestStream();
          aXmlPostData.Save(aPostStream);
          aPostStream.Flush();
          aPostStream.Close();
        }

        // Get GET data
        aWebResponse = (HttpWebResponse)aWebRequest.GetResponse();
        aGetStream = aWebResponse.GetResponseStream();
        if (aGetStream != null)
        {
          aXmlGetData = new XmlDocument();
          aXmlGetData.Load(aGetStream);
          aGetStream.Close();
        }
        nHttpStatusCode = aWebResponse.StatusCode;
      }
      catch (WebException e)
      {
        if (e.Status == WebExceptionStatus.ProtocolError)
        {
          // A protocol error still has a response whose status code is reported; its body is not
          // parsed.
          HttpWebResponse aWebRes = (HttpWebResponse)e.Response;
          nHttpStatusCode = aWebRes.StatusCode;
          aWebRes.Close();
        }
        else
        {
          nHttpStatusCode = (HttpStatusCode)e.Status;
        }
      }
      catch (Exception)
      {
        nHttpStatusCode = (HttpStatusCode)10000;
      }
      finally
      {
        if (aWebResponse != null)
          aWebResponse.Dispose();
        if (aPostStream != null)
          aPostStream.Dispose();
        if (aGetStream != null)
          aGetStream.Dispose();
      }
      return nHttpStatusCode;
    }
 
  };


}
