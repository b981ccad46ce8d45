// Part of the stand-in of the cloud hosts (CloudServer.cs): one request to the local server, read as
// <Url>/<host>/<path>?<query>, with the small set of answers the handlers give.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CloudHost
{
    internal class Req
    {
        private readonly HttpListenerContext m_aContext;
        private byte[] m_vbBody;

        public Req(HttpListenerContext aContext)
        {
            m_aContext = aContext;
            Method = aContext.Request.HttpMethod.ToUpperInvariant();

            string sRaw = aContext.Request.RawUrl ?? "/";
            int iQuery = sRaw.IndexOf('?');
            QueryString = iQuery >= 0 ? sRaw.Substring(iQuery + 1) : "";
            string sPath = (iQuery >= 0 ? sRaw.Substring(0, iQuery) : sRaw).TrimStart('/');
            int iSlash = sPath.IndexOf('/');
            // The host is read from the first path segment, not from the request's Host header.
            // The rest of the path, from its slash on, becomes Path.
            Host = (iSlash >= 0 ? sPath.Substring(0, iSlash) : sPath).ToLowerInvariant();
            Path = iSlash >= 0 ? sPath.Substring(iSlash) : "";
        }

        public string Method { get; }
        /// <summary>The host the app meant, e.g. "api.dropboxapi.com".</summary>
        public string Host { get; }
        /// <summary>The path on that host as sent (percent-encoded), e.g. "/2/files/upload"; "" for none.</summary>
        public string Path { get; }
        /// <summary>The query as sent, without '?'.</summary>
        public string QueryString { get; }

        /// <summary>A query parameter, decoded; null when missing.</summary>
        public string Query(string sName)
        {
            return System.Web.HttpUtility.ParseQueryString(QueryString)[sName];
        }

        public string Header(string sName)
        {
            return m_aContext.Request.Headers[sName];
        }

        public byte[] Body()
        {
            // The body is read from InputStream once and then kept, so Body, BodyText and Form may
            // each be called, although HttpListener's stream itself can be read only once.
            if (m_vbBody == null)
            {
                MemoryStream ms = new MemoryStream();
                if (m_aContext.Request.HasEntityBody)
                    m_aContext.Request.InputStream.CopyTo(ms);
                m_vbBody = ms.ToArray();
            }
            return m_vbBody;
        }

        public string BodyText()
        {
            return Encoding.UTF8.GetString(Body());
        }

        /// <summary>The body as an x-www-form-urlencoded form.</summary>
        public NameValueCollection Form()
        {
            return System.Web.HttpUtility.ParseQueryString(BodyText());
        }

        //-----------------------------------------------------------------------------------------
        // Answers

        public void AddHeader(string sName, string sValue)
        {
            m_aContext.Response.AddHeader(sName, sValue);
        }

        public void Bytes(int nStatus, byte[] vbData, string sContentType = "application/octet-stream")
        {
            HttpListenerResponse aResponse = m_aContext.Response;
            aResponse.StatusCode = nStatus;
            aResponse.ContentType = sContentType;
            aResponse.ContentLength64 = vbData.Length;
            if (Method != "HEAD")
                aResponse.OutputStream.Write(vbData, 0, vbData.Length);
        }

        public void Text(int nStatus, string sText, string sContentType = "text/plain")
        {
            Bytes(nStatus, Encoding.UTF8.GetBytes(sText), sContentType + "; charset=utf-8");
        }

        public void Json(int nStatus, object aValue)
        {
            Bytes(nStatus, JsonSerializer.SerializeToUtf8Bytes(aValue), "application/json");
        }

        public void Status(int nStatus)
        {
            m_aContext.Response.StatusCode = nStatus;
            m_aContext.Response.ContentLength64 = 0;
        }

        public void Redirect(string sLocation)
        {
            m_aContext.Response.StatusCode = 302;
            m_aContext.Response.AddHeader("Location", sLocation);
            m_aContext.Response.ContentLength64 = 0;
        }

        public void Close()
        {
            try
            {
                m_aContext.Response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }
    }
}
