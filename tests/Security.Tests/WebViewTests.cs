using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android.Widget;
using Android.Webkit;
using AndroidHost;
using Galvira.BotWallet;
using Galvira.BranoRel.Model;
using Xunit;

namespace Security.Tests
{
    public class WebViewTests : DeviceTest
    {
        private readonly HttpListener m_server = new HttpListener();
        private readonly int m_port;

        /// <summary>
        /// A site on 127.0.0.1: /login is a sign-in page, /moved sends the browser on to the same
        /// page under the name localhost, which is another site.
        /// </summary>
        public WebViewTests()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released for the HttpListener.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Both names share one port, so the redirect to localhost reaches this server while
            // still counting as another site by host name.
            m_server.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
            m_server.Prefixes.Add("http://localhost:" + m_port + "/");
            m_server.Start();
            // The loop runs detached; Dispose ends it by closing the listener.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_server.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once the listener is closed, which is the only way
                    // out of the loop.
                    return;     // stopped
                }
                if (context.Request.Url.AbsolutePath == "/moved")
                {
                    context.Response.Redirect("http://localhost:" + m_port + "/login");
                }
                else
                {
                    // Every path other than /moved gets the same sign-in page with a user field
                    // and a password field.
                    byte[] page = Encoding.UTF8.GetBytes("<html><head><title>Sign in</title></head><body><form>"
                        + "<input name='user'><input type='password' name='pw'></form></body></html>");
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener first lets Serve finish before the base class tears down.
        /// </summary>
        public override void Dispose()
        {
            m_server.Close();
            base.Dispose();
        }

        /// <summary>The row of the open list that shows the object the condition picks out.</summary>
        private static int RowOf(Func<object, bool> match)
        {
            // The adapter type decides how a row's object is read; rows of any other adapter never
            // match, and First throws when nothing matches, failing the test.
            IListAdapter adapter = ((ListView)Device.Find("list")).Adapter;
            return Enumerable.Range(0, adapter.Count).First(i => adapter switch
            {
                MainActivityListAdapter a => a.GetObject(i) is object o && match(o),
                PreviewActivityListAdapter a => a.GetPreviewItem(i) is object o && match(o),
                _ => false,
            });
        }

        private static WebView Page => (WebView)Device.Find("webviewImageWebView");

        [Fact]
        public void ARecordOnItsOwnSiteGetsItsLoginFilledAndOneThatEndsOnAnotherSiteOrHasAutofillOffDoesNot()
        {
            string site = "http://127.0.0.1:" + m_port;
            // The Off record has autofill set but autofillenabled at 0, so it must get no script.
            Dictionary<string, string> off = KeychainMaker.Login("carl", "secret", site + "/login");
            off["autofill"] = "1";
            off["autofillenabled"] = "0";
            KeychainMaker.Make(Documents, "Private", "pw1",
                ("Local", KeychainMaker.Login("anna", "it's\\me", site + "/login")),
                ("Moved", KeychainMaker.Login("bob", "hunter2", site + "/moved")), ("Off", off));
            Start();
            LogIn(0, "pw1");
            Do(() => Device.PickRow("list", RowOf(o => o is WalletFolder f && f.GetAllObjects(false).Any(r => r.Name == "Local"))));

            // From the preview: the web view action of the address field.
            Do(() => Device.PickRow("list", RowOf(o => o is WalletObject r && r.Name == "Local")));
            Do(() => Device.PickRow("list", RowOf(o => o is WalletPreviewItem p && p.Type == WalletFieldType.URL)));
            // The menu item is found by its resource string, not by position.
            Do(() => Device.ChooseMenuItem(Device.TopActivity.GetString(Galvira.Resource.String.preview_webView)));

            Assert.Equal("WebViewActivity", Device.TopActivity.GetType().Name);
            Assert.Equal(site + "/login", Page.Url);
            string script = Assert.Single(Page.EvaluatedScripts);
            Assert.Contains("function Quatetec_fill", script);
            // The C# password is it's\me; in the script the quote becomes \' and the backslash \\,
            // so it cannot break out of the string.
            Assert.EndsWith("Quatetec_fill('anna', 'it\\'s\\\\me'); ", script);

            // From the list: the record's detail icon.
            Do(() => Device.Back());
            Do(() => Device.Back());
            int moved = RowOf(o => o is WalletObject r && r.Name == "Moved");
            // The row's Icon1 opens the web view straight from the list, without the preview.
            Do(() => Device.Row("list", moved).FindViewById(Android.Resource.Id.Icon1).PerformClick());

            Assert.Equal("WebViewActivity", Device.TopActivity.GetType().Name);
            // The page loaded under localhost (title Sign in), yet no script ran, because the
            // record's site was 127.0.0.1.
            Assert.Equal("http://localhost:" + m_port + "/login", Page.Url);
            Assert.Equal("Sign in", Page.Title);
            Assert.Empty(Page.EvaluatedScripts);

            Do(() => Device.Back());
            int switchedOff = RowOf(o => o is WalletObject r && r.Name == "Off");
            Do(() => Device.Row("list", switchedOff).FindViewById(Android.Resource.Id.Icon1).PerformClick());
            Assert.Equal(site + "/login", Page.Url);
            Assert.Empty(Page.EvaluatedScripts);
        }

        [Fact]
        public void TheWebViewActionOfAnAddressRowOpensThatAddress()
        {
            string site = "http://127.0.0.1:" + m_port;
            KeychainMaker.Make(Documents, "Private", "pw1",
                ("Shop", new Dictionary<string, string> { { "url", site + "/login" }, { "homepage", site + "/home" } }));
            Start();
            // The user's schema in place of the keychain's passwords schema, with a second address field.
            string schemas = Directory.CreateDirectory(Path.Combine(Galvira.AppBase.App.Singleton.AppDataPath, "Schemas")).FullName;
            File.WriteAllText(Path.Combine(schemas, "Passwords.xml"), "<WalletSchema><GUID>4b435348-0000-0000-0000-000000000005</GUID>"
                + "<Name>Password</Name><Fields><Field><ColName>url</ColName><Caption>Address</Caption><Type>URL</Type></Field>"
                + "<Field><ColName>homepage</ColName><Caption>Home page</Caption><Type>URL</Type></Field></Fields></WalletSchema>");
            LogIn(0, "pw1");
            Do(() => Device.PickRow("list", RowOf(o => o is WalletFolder f && f.GetAllObjects(false).Any(r => r.Name == "Shop"))));
            // Shop is the folder's only record, so it is row 0.
            Do(() => Device.PickRow("list", 0));

            Do(() => Device.PickRow("list", RowOf(o => o is WalletPreviewItem p && p.Id == "homepage")));
            Do(() => Device.ChooseMenuItem(Device.TopActivity.GetString(Galvira.Resource.String.preview_webView)));

            // The second URL field's address opens, not the first one's.
            Assert.Equal(site + "/home", Page.Url);
        }
    }
}
