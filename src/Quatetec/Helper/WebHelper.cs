/*
 * Static helpers for the web side: JSON through Newtonsoft.Json, query-string parsing and
 * building, fixed-format dates, file URLs, and small HTTP requests. HttpPostRequest sends a form
 * body through HttpWebRequest. DownloadString instead writes an HTTP/1.0 request by hand over a
 * TLS 1.2 SslStream on a raw TcpClient and returns only the body. CloudUri redirects cloud
 * addresses to a server named in the app settings.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using Galvira.AppBase;
using Galvira.Crypto;
using System.Net;
using System.Text;
using System.IO;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Net.Security;
using Galvira.Util;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Quatetec.Helper
{
    class WebHelper
    {
        public const string METHOD_POST = "POST";
        public const string METHOD_GET = "GET";
        public const string METHOD_PUT = "PUT";
        public const string METHOD_DELETE = "DELETE";

        public static T FromJson<T>(string input)
        {
            return JsonConvert.DeserializeObject<T>(input);
        }

        public static DateTime FromJsonDate(string input)
        {
            // The string is a quoted ISO string, so we wrap it with quotes so it can be parsed as a string.
            return JsonConvert.DeserializeObject<DateTime>("\"" + input + "\"");
        }

        public static string ToJson(object input)
        {
            JsonSerializerSettings setting = new JsonSerializerSettings();
            setting.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            return JsonConvert.SerializeObject(input, setting);
        }

        public static string JsonEscapeString(string sInput)
        {
            JsonSerializerSettings setting = new JsonSerializerSettings();
            setting.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            // Serialising a string produces a quoted JSON literal; the inner text is returned, so
            // a"b comes back as a\"b.
            string s = JsonConvert.SerializeObject(sInput, setting);
            // Remove quotation marks surrounding text.
            return s.Substring(1, s.Length - 2);
        }

        /*
         * Returns an Enumerable NameValueCollection from a given URL
         */
        public static NameValueCollection ParseQueryString(Uri uri)
        {
            return ParseQueryString(uri.Query);
        }

        /*
         * Returns an Enumerable NameValueCollection from a given Querystring
        */
        public static NameValueCollection ParseQueryString(string s)
        {
            NameValueCollection nvc = new NameValueCollection();
            // remove anything other than query string from url.
            if (s.Contains(@"?"))
            {
                // Everything up to and including the first '?' is dropped, so full URLs and bare
                // query strings both work.
                s = s.Substring(s.IndexOf('?') + 1);
            }
            foreach (string vp in Regex.Split(s, "&"))
            {
                // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c"; only
                // values are unescaped, and '+' stays a plus.
                string[] singlePair = vp.Split(new char[] { '=' }, 2);
                if (singlePair.Length == 2)
                {
                    // NameValueCollection keeps repeated keys, joining their values with commas
                    // when read back.
                    nvc.Add(singlePair[0], Uri.UnescapeDataString(singlePair[1]));
                }
                else
                {
                    // A pair without '=' gets an empty value, and empty input yields one entry
                    // with an empty key.
                    nvc.Add(singlePair[0], string.Empty);
                }
            }
            return nvc;
        }

        public static Dictionary<string, string> ParseQueryStringDictionary(string s)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // remove anything other than query string from url.
            if (s.Contains(@"?"))
            {
                s = s.Substring(s.IndexOf('?') + 1);
            }
            foreach (string vp in Regex.Split(s, "&"))
            {
                string[] singlePair = vp.Split(new char[] { '=' }, 2);
                if (singlePair.Length == 2)
                {
                    // Unlike ParseQueryString, a repeated key keeps only its last value.
                    dict[singlePair[0]] = Uri.UnescapeDataString(singlePair[1]);
                }
                else
                {
                    dict[singlePair[0]] = string.Empty;
                }
            }
            return dict;
        }

        public static string DateTimeToString(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd");
        }

        public static DateTime StringToDateTime(string s)
        {
            // Throws FormatException unless the text matches yyyy-MM-dd exactly.
            return DateTime.ParseExact(s, "yyyy-MM-dd", null);
        }

        public static string URLCombine(string baseUrl, string relativeUrl)
        {
            if (baseUrl.Length == 0)
                return relativeUrl;

            if (relativeUrl.Length == 0)
                return baseUrl;

            baseUrl = baseUrl.Replace('\\', '/');

            var url =
                string.Format("{0}/{1}",
                    baseUrl.TrimEnd('/', '\\'),
                    relativeUrl.TrimStart('/', '\\'));

            if (!url.StartsWith("file:///"))
                url = "file:///" + url;

            return url;
        }

        public static string HttpPostRequest(string url, Dictionary<string, string> postParameters)
        {
            string postData = "";
            foreach (string key in postParameters.Keys)
            {
                // Leaves a trailing '&' after the last pair.
                postData += UrlQueryParam.PercentEncode(key) + "=" + UrlQueryParam.PercentEncode(postParameters[key]) + "&";
            }

            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            myHttpWebRequest.Method = METHOD_POST;

            byte[] data = Encoding.ASCII.GetBytes(postData);

            myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
            myHttpWebRequest.ContentLength = data.Length;

            Stream requestStream = myHttpWebRequest.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();

            WebResponse response;
            try
            {
                // An HTTP error status still yields its response body instead of throwing, by
                // taking the response from the WebException.
                response = myHttpWebRequest.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response;
            }

            Stream responseStream = response.GetResponseStream();
            // The body is decoded with Encoding.Default, not with any charset the response
            // declares.
            StreamReader sr = new StreamReader(responseStream, Encoding.Default);
            string content = sr.ReadToEnd();
            sr.Close();

            responseStream.Close();
            response.Close();

            return content;
        }

        public static string GetQueryString(Dictionary<string, string> parameters)
        {
            string queryString = "";
            // Counting down puts '&' between pairs only: three parameters give "a=1&b=2&c=3", and
            // none gives an empty string.
            int iCount = parameters.Count - 1;
            foreach (string key in parameters.Keys)
            {
                queryString += UrlQueryParam.PercentEncode(key) + "=" + UrlQueryParam.PercentEncode(parameters[key]);
                if (iCount > 0)
                {
                    queryString += "&";
                }

                iCount--;
            }

            return queryString;
        }

        /// <summary>
        /// The address to request for a cloud URL. When the "CloudServer" preference holds a base
        /// URL (a local server in place of the cloud hosts), the request goes there, the original host
        /// as the first path segment: https://api.dropboxapi.com/2/files/upload becomes
        /// http://127.0.0.1:5000/api.dropboxapi.com/2/files/upload. URLs on that server stay.
        /// </summary>
        public static Uri CloudUri(Uri aUri)
        {
            string sServer = App.Singleton.Settings.GetValue("CloudServer");
            if (string.IsNullOrEmpty(sServer) || aUri.AbsoluteUri.StartsWith(sServer.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                return aUri;
            // Authority keeps a non-default port, so the original host and port become the first
            // path segment.
            return new Uri(sServer.TrimEnd('/') + "/" + aUri.Authority + aUri.PathAndQuery);
        }

        public static Uri CloudUri(string sUrl)
        {
            return CloudUri(new Uri(sUrl));
        }

        public static string DownloadString(string sUri, Dictionary<string, string> parameters, string sRequesType = METHOD_GET)
        {
            string queryString = "";
            foreach (string key in parameters.Keys)
            {
                queryString += UrlQueryParam.PercentEncode(key) + "=" + UrlQueryParam.PercentEncode(parameters[key]) + "&";
            }

            // Always appends '?', so sUri must not already contain a query string.
            return WebHelper.DownloadString(sUri + "?" + queryString, sRequesType);
        }

        public static string DownloadString(string sUri, string sRequesType = METHOD_GET)
        {
            Uri uri = new Uri(sUri);

            WebHeaderCollection headers = new WebHeaderCollection();
            // The Host header always carries the port, even 443.
            headers[HttpRequestHeader.Host] = uri.Host + ":" + uri.Port.ToString();
            headers[HttpRequestHeader.Connection] = "close";
            headers[HttpRequestHeader.AcceptEncoding] = "deflate";
            headers[HttpRequestHeader.CacheControl] = "max-age=0";
            headers[HttpRequestHeader.Connection] = "close";
            headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;

            string content = null;
            string currentHeader = "";
            using (TcpClient client = new TcpClient(uri.Host, uri.Port))
            {
                client.SendTimeout = 10000;
                client.ReceiveTimeout = 10000;
                using (SslStream sslStream = new SslStream(client.GetStream(), true))
                {
                    // Accepts TLS 1.2 only, sends no client certificates and skips revocation
                    // checks.
                    sslStream.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, false);

                    // WebHeaderCollection's string form ends with the blank line that closes the
                    // request, and HTTP/1.0 makes the server close the connection after replying.
                    currentHeader = sRequesType + " " + uri.PathAndQuery + " HTTP/1.0\r\n" + headers;

                    byte[] req = Encoding.ASCII.GetBytes(currentHeader);
                    sslStream.Write(req, 0, req.Length);
                    sslStream.Flush();

                    byte[] buffer = new byte[2048];
                    StringBuilder sb = new StringBuilder();
                    int bytes = -1;
                    // One Decoder is kept across reads so a multi-byte UTF-8 character split
                    // between two 2048-byte reads still decodes correctly.
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    do
                    {
                        bytes = sslStream.Read(buffer, 0, buffer.Length);
                        char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                        decoder.GetChars(buffer, 0, bytes, chars, 0);
                        sb.Append(chars);
                    } while (sb.ToString().IndexOf("<EOF>") == -1 && bytes != 0);

                    content = sb.ToString();
                    sslStream.Close();
                    client.Close();
                }
            }

            // The body starts after the first blank line; status line and headers are discarded,
            // and the body is not decompressed or de-chunked.
            int iBody = content.IndexOf("\r\n\r\n");
            return content.Substring(iBody + 4);
        }


    }
}
