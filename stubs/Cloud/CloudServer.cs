// Stand-in of the cloud hosts the app calls: one HttpListener on 127.0.0.1 serves them all. The app's
// "CloudServer" preference (Quatetec.Helper.WebHelper.CloudUri) sends https://<host>/<path>?<query> here as
// <Url>/<host>/<path>?<query>; the first path segment names the host. Files of every service are the files
// of one folder. Sign-in approves at once. This file: start/stop, routing, sign-in, tokens, the probe;
// the file endpoints are in CloudServer.<Service>.cs, SNTP in SntpResponder.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CloudHost
{
    public partial class CloudServer
    {
        /// <summary>expires_in of issued access tokens.</summary>
        private const int TOKEN_LIFETIME_SECONDS = 3600;

        private HttpListener m_aListener;
        private SntpResponder m_aSntp;
        private readonly object m_aLock = new object();

        // Issued authorization codes: code -> (redirect_uri, PKCE challenge, scope).
        private readonly Dictionary<string, string[]> m_aCodes = new Dictionary<string, string[]>();

        /// <summary>Base URL for the app's "CloudServer" preference, e.g. http://127.0.0.1:5000.</summary>
        public string Url { get; private set; }
        /// <summary>The HTTP server's TCP port; the SNTP responder answers on the same number over UDP.</summary>
        public int Port { get; private set; }
        /// <summary>The folder whose files every service lists, uploads, downloads and deletes.</summary>
        public string Folder { get; private set; }
        /// <summary>Each request as it is served (on a worker thread), as "METHOD host/path?query".</summary>
        public event Action<string> RequestServed;
        /// <summary>For tests: the status to answer a request ("METHOD host/path?query") with instead of serving it; 0 serves it.</summary>
        public Func<string, int> FailWith { get; set; }

        public void Start(string sFolder, int nPort = 0)
        {
            Folder = Path.GetFullPath(sFolder);
            Directory.CreateDirectory(Folder);

            // The SNTP responder takes the same port number on UDP; with port 0 try free ports until
            // both protocols get one.
            for (int nTry = 0; ; nTry++)
            {
                int nUsePort = nPort != 0 ? nPort : _FreeTcpPort();
                SntpResponder aSntp = new SntpResponder();
                HttpListener aListener = new HttpListener();
                try
                {
                    aSntp.Start(nUsePort);
                    aListener.Prefixes.Add("http://127.0.0.1:" + nUsePort + "/");
                    aListener.Start();
                }
                catch (Exception) when (nPort == 0 && nTry < 20)
                {
                    aSntp.Stop();
                    aListener.Close();
                    continue;
                }
                m_aSntp = aSntp;
                m_aListener = aListener;
                Port = nUsePort;
                break;
            }
            Url = "http://127.0.0.1:" + Port;
            Task.Run(_Serve);
        }

        public void Stop()
        {
            if (m_aListener != null)
            {
                m_aListener.Close();
                m_aListener = null;
                m_aSntp.Stop();
            }
        }

        private static int _FreeTcpPort()
        {
            TcpListener aTcp = new TcpListener(IPAddress.Loopback, 0);
            aTcp.Start();
            int nPort = ((IPEndPoint)aTcp.LocalEndpoint).Port;
            aTcp.Stop();
            return nPort;
        }

        private async Task _Serve()
        {
            HttpListener aListener = m_aListener;
            while (aListener.IsListening)
            {
                HttpListenerContext aContext;
                try
                {
                    aContext = await aListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;     // stopped
                }
                _ = Task.Run(() => _Handle(new Req(aContext)));
            }
        }

        private void _Handle(Req r)
        {
            string sLine = r.Method + " " + r.Host + r.Path + (r.QueryString != "" ? "?" + r.QueryString : "");
            try
            {
                int nFail = FailWith?.Invoke(sLine) ?? 0;
                if (nFail != 0)
                    r.Status(nFail);
                else
                    _Route(r);
            }
            catch (Exception ex)
            {
                r.Text(500, ex.Message);
            }
            finally
            {
                r.Close();
            }
            RequestServed?.Invoke(sLine);
        }

        private void _Route(Req r)
        {
            switch (r.Host)
            {
                // Sign-in pages and token endpoints
                case "www.dropbox.com":                     // /oauth2/authorize
                case "login.live.com":                      // /oauth20_authorize.srf, /oauth20_token.srf
                case "accounts.login.idm.telekom.com":      // /oauth2/auth, /oauth2/tokens
                case "accounts.google.com":                 // /o/oauth2/v2/auth
                case "oauth2.googleapis.com":               // /token
                    _OAuth(r);
                    return;

                case "api.dropboxapi.com":
                    if (r.Path == "/oauth2/token")
                        _OAuth(r);
                    else
                        _Dropbox(r);
                    return;

                case "content.dropboxapi.com":
                    _Dropbox(r);
                    return;

                case "api.onedrive.com":
                    _OneDrive(r);
                    return;

                case "magentacloud.de":
                    _Magenta(r);
                    return;

                case "www.googleapis.com":
                    _Google(r);
                    return;
            }

            // Any other host: the online probe (http://google.com), the vendor's redirect relay page and the
            // pages of the web view.
            if (r.Method == "GET" || r.Method == "HEAD")
                r.Text(200, "<html><head><title>" + WebUtility.HtmlEncode(r.Host) + "</title></head><body>"
                    + WebUtility.HtmlEncode(r.Host + r.Path) + "</body></html>", "text/html");
            else
                r.Status(404);
        }

        //=========================================================================================
        // OAuth2: the authorize page redirects at once to redirect_uri with a code (and the state);
        // the token endpoint takes that code (redirect_uri and, when a challenge came, the PKCE S256
        // verifier checked) or any refresh token.

        private void _OAuth(Req r)
        {
            string sLast = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
            if ((sLast == "authorize" || sLast == "auth" || sLast == "oauth20_authorize.srf") && r.Method == "GET")
                _Authorize(r);
            else if ((sLast == "token" || sLast == "tokens" || sLast == "oauth20_token.srf") && r.Method == "POST")
                _Token(r);
            else
                r.Status(404);
        }

        private void _Authorize(Req r)
        {
            string sRedirect = r.Query("redirect_uri");
            if (string.IsNullOrEmpty(sRedirect) || string.IsNullOrEmpty(r.Query("client_id")))
            {
                r.Text(400, "client_id and redirect_uri required");
                return;
            }
            string sState = r.Query("state");
            string sSep = sRedirect.Contains("?") ? "&" : "?";

            string sCode = _NewSecret("code");
            string sChallenge = r.Query("code_challenge");
            lock (m_aLock)
                m_aCodes[sCode] = new string[] { sRedirect, sChallenge, r.Query("scope") ?? "" };
            r.Redirect(sRedirect + sSep + "code=" + sCode + (sState != null ? "&state=" + Uri.EscapeDataString(sState) : ""));
        }

        private void _Token(Req r)
        {
            NameValueCollection aForm = r.Form();
            string sGrant = aForm["grant_type"];
            string sScope = aForm["scope"];
            bool fNewRefreshToken = true;

            if (sGrant == "authorization_code")
            {
                string[] vsCode;
                lock (m_aLock)
                {
                    string sCode = aForm["code"] ?? "";
                    if (m_aCodes.TryGetValue(sCode, out vsCode))
                        m_aCodes.Remove(sCode);
                }
                if (vsCode == null || (aForm["redirect_uri"] != null && aForm["redirect_uri"] != vsCode[0])
                    || (vsCode[1] != null && _S256(aForm["code_verifier"] ?? "") != vsCode[1]))
                {
                    r.Json(400, new Dictionary<string, object> { ["error"] = "invalid_grant" });
                    return;
                }
                sScope = sScope ?? vsCode[2];
                // Telekom's IDM answers the code with a "userinfo" token; CloudMagenta exchanges its
                // refresh token for the "magentacloud" one (HandleCheckForAccessToken).
                if (r.Host == "accounts.login.idm.telekom.com")
                    sScope = "userinfo";
            }
            else if (sGrant == "refresh_token")
            {
                if (string.IsNullOrEmpty(aForm["refresh_token"]))
                {
                    r.Json(400, new Dictionary<string, object> { ["error"] = "invalid_grant" });
                    return;
                }
                // Dropbox and Google keep the refresh token; the others issue a new one.
                fNewRefreshToken = !(r.Host == "api.dropboxapi.com" || r.Host == "oauth2.googleapis.com");
            }
            else
            {
                r.Json(400, new Dictionary<string, object> { ["error"] = "unsupported_grant_type" });
                return;
            }

            Dictionary<string, object> aToken = new Dictionary<string, object>
            {
                ["access_token"] = _NewSecret("at"),
                ["token_type"] = "bearer",
                ["expires_in"] = TOKEN_LIFETIME_SECONDS,
                ["scope"] = sScope ?? "",
            };
            if (fNewRefreshToken)
                aToken["refresh_token"] = _NewSecret("rt");
            r.Json(200, aToken);
        }

        private static string _S256(string sVerifier)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(sVerifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string _NewSecret(string sPrefix)
        {
            return sPrefix + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        }

        /// <summary>
        /// The bearer token of a file request; answers 401 and gives null when there is none.
        /// </summary>
        private static string _Bearer(Req r)
        {
            string sAuth = r.Header("Authorization") ?? "";
            if (sAuth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && sAuth.Length > 7)
                return sAuth.Substring(7);
            r.Json(401, new Dictionary<string, object> { ["error"] = "invalid_token" });
            return null;
        }

        //=========================================================================================
        // The folder's files

        private string[] _FileNames()
        {
            return Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The full path of a file of the folder; null for a name that is not a plain file name.</summary>
        private string _PathOf(string sName)
        {
            if (string.IsNullOrEmpty(sName) || sName != Path.GetFileName(sName) || sName == "." || sName == "..")
                return null;
            return Path.Combine(Folder, sName);
        }

        private bool _Exists(string sName)
        {
            string sPath = _PathOf(sName);
            return sPath != null && File.Exists(sPath);
        }

        private void _WriteFile(string sName, byte[] vbData, DateTime dtModifiedUtc)
        {
            string sPath = _PathOf(sName);
            lock (m_aLock)
            {
                File.WriteAllBytes(sPath, vbData);
                File.SetLastWriteTimeUtc(sPath, dtModifiedUtc);
            }
        }

        private bool _DeleteFile(string sName)
        {
            string sPath = _PathOf(sName);
            lock (m_aLock)
            {
                if (sPath == null || !File.Exists(sPath))
                    return false;
                File.Delete(sPath);
                return true;
            }
        }

        private DateTime _Modified(string sName)
        {
            return File.GetLastWriteTimeUtc(_PathOf(sName));
        }

        private long _Size(string sName)
        {
            return new FileInfo(_PathOf(sName)).Length;
        }

        /// <summary>The stable id of a file: its name, base64url.</summary>
        private static string _IdOf(string sName)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sName)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string _NameOfId(string sId)
        {
            try
            {
                string s = sId.Replace('-', '+').Replace('_', '/');
                return Encoding.UTF8.GetString(Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string _IsoTime(DateTime dtUtc, bool fMilliseconds = true)
        {
            return dtUtc.ToString(fMilliseconds ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static DateTime _ParseIsoTime(string s, DateTime dtDefault)
        {
            DateTime dt;
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out dt) ? dt : dtDefault;
        }

        /// <summary>Now in UTC, whole seconds (what HTTP dates and WebDAV keep).</summary>
        private static DateTime _NowSeconds()
        {
            DateTime dt = DateTime.UtcNow;
            return new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        private static JsonElement _ParseJson(string sJson)
        {
            using (JsonDocument aDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(sJson) ? "{}" : sJson))
                return aDoc.RootElement.Clone();
        }

        private static string _JsonString(JsonElement aObject, string sName)
        {
            return aObject.ValueKind == JsonValueKind.Object && aObject.TryGetProperty(sName, out JsonElement a) && a.ValueKind == JsonValueKind.String
                ? a.GetString() : null;
        }
    }
}
