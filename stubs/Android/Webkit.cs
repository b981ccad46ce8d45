// Stand-in for Mono.Android's Android.Webkit: a plain WebView that fetches pages with HttpClient (no rendering, no
// script engine), reports them to its WebViewClient, keeps Url/Title/history, and records the scripts it is given.
// With the app's "CloudServer" preference set, pages are fetched from that server as the app's own requests are
// (Device.ThroughCloudServer); the client still sees the pages' own addresses.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Views;
using AndroidHost;

namespace Android.Webkit
{
    public interface IValueCallback { }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool UseWideViewPort { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebView : View
    {
        WebViewClient m_client = new WebViewClient();
        readonly List<string> m_history = new List<string>();
        int m_index = -1;
        int m_generation;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Title { get; private set; }
        /// <summary>The source of the page last loaded (host-side).</summary>
        public string Html { get; private set; }
        /// <summary>Every script given to EvaluateJavascript or as a javascript: URL, in order (host-side).</summary>
        public List<string> EvaluatedScripts { get; } = new List<string>();

        public void SetWebViewClient(WebViewClient client) => m_client = client ?? new WebViewClient();
        public void LoadUrl(string url) => Load(url, true);
        public void Reload() { if (Url != null) Load(Url, false); }
        public void StopLoading() => m_generation++;
        public bool CanGoBack() => m_index > 0;
        public bool CanGoForward() => m_index < m_history.Count - 1;
        public void GoBack() { if (CanGoBack()) Load(m_history[--m_index], false); }
        public void GoForward() { if (CanGoForward()) Load(m_history[++m_index], false); }

        public void EvaluateJavascript(string script, IValueCallback resultCallback) => EvaluatedScripts.Add(script);

        /// <summary>The address and title, then the end of each script run (its last line, as the fill call).</summary>
        internal override string Describe() => Url == null ? null : "<" + Url + ">" + (string.IsNullOrEmpty(Title) ? "" : " \"" + Title + "\"")
            + string.Concat(EvaluatedScripts.ConvertAll(s => " script: " + s.Trim().Substring(s.Trim().LastIndexOf('\n') + 1).Trim()));

        /// <summary>Like Android: OnPageStarted from the UI loop, the page fetched in the background, a server redirect
        /// offered to ShouldOverrideUrlLoading, then the page committed to history and OnPageFinished.</summary>
        void Load(string url, bool addToHistory)
        {
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                EvaluatedScripts.Add(url.Substring(11));
                return;
            }
            int gen = ++m_generation;
            Url = url;
            Device.Post(() => Start(url, gen, addToHistory));
        }

        void Start(string url, int gen, bool addToHistory)
        {
            if (gen != m_generation) return;
            Url = url;
            m_client.OnPageStarted(this, url, null);
            if (gen != m_generation) return;
            int work = Device.BeginWork();
            string fetchUrl = Device.ThroughCloudServer(url);
            Task.Run(() => Fetch(url, fetchUrl, CookieManager.Instance.Cookies)).ContinueWith(t =>
            {
                Device.Post(() => Loaded(url, gen, addToHistory, t));
                Device.EndWork(work);
            });
        }

        /// <summary>Fetches fetchUrl (the page's address, or where the CloudServer preference sends it) with the given
        /// cookies; a redirect is resolved against the page's own address. Other schemes than http(s) (about:blank, an
        /// app's redirect scheme) are not fetched: an empty page. The device's browser fetches its pages here too.</summary>
        internal static async Task<(HttpStatusCode Status, string Location, string Body)> Fetch(string url, string fetchUrl, CookieContainer cookies)
        {
            if (!fetchUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !fetchUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return (HttpStatusCode.OK, null, "");
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            using HttpResponseMessage r = await http.GetAsync(fetchUrl);
            // An absolute Location is passed on as the server wrote it (System.Uri would lower-case an app scheme's host).
            System.Uri to = r.Headers.Location;
            string location = to == null ? null : to.IsAbsoluteUri ? to.OriginalString : new Uri(new Uri(url), to).ToString();
            return (r.StatusCode, location, await r.Content.ReadAsStringAsync());
        }

        void Loaded(string url, int gen, bool addToHistory, Task<(HttpStatusCode Status, string Location, string Body)> t)
        {
            if (gen != m_generation) return;
            if (t.IsCompletedSuccessfully && t.Result.Location != null && (int)t.Result.Status / 100 == 3)
            {
                if (!m_client.ShouldOverrideUrlLoading(this, t.Result.Location) && gen == m_generation)
                    Start(t.Result.Location, gen, addToHistory);
                return;
            }
            if (t.IsCompletedSuccessfully)
            {
                Html = t.Result.Body;
                Match m = Regex.Match(Html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : url;
            }
            else
            {
                Html = "";
                Title = url;
                Android.Util.Log.Warn("WebView", url + ": " + t.Exception?.GetBaseException().Message);
            }
            if (addToHistory)
            {
                m_history.RemoveRange(m_index + 1, m_history.Count - m_index - 1);
                m_history.Add(url);
                m_index = m_history.Count - 1;
            }
            m_client.OnPageFinished(this, url);
        }
    }

    /// <summary>The cookies the web views send and keep.</summary>
    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();
        internal CookieContainer Cookies { get; private set; } = new CookieContainer();

        public void RemoveAllCookies(IValueCallback callback) => Cookies = new CookieContainer();
    }
}
