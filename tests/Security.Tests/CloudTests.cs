/*
 * Tests of cloud accounts and keychain and wallet sync, run against a local CloudServer. Each test
 * gets its own server and temporary folder, and that folder holds the cloud account's files. The
 * app starts with the CloudServer setting pointing at the server. The tests drive the UI through
 * helpers that tap, wait and read the screen: Connect, Refresh and LogInAndShowPasswords. They
 * then check the screen, the app's settings and the files in Documents and in the cloud folder.
 * Listings and transfers finish on their own, so every check waits first, through CloudIdle or
 * Device.WaitFor. A test can set the server's FailWith to make chosen requests fail with a status
 * of its choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;
using CloudHost;
using Galvira;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.Crypto;
using Galvira.Util;
using Quatetec;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
    /// <summary>Cloud accounts and keychain sync against the local cloud server (stubs/Cloud).</summary>
    public class CloudTests : DeviceTest
    {
        /// <summary>
        /// When an account is connected, row 0 of the same dialog is Disconnect instead (see the
        /// first test).
        /// </summary>
        private const int DROPBOX = 0, GOOGLE = 1, MICROSOFT = 2, MAGENTA = 3;     // rows of the cloud menu

        private readonly CloudServer m_server = new CloudServer();
        /// <summary>
        /// xUnit creates a new instance for every test, so no two tests share a server or a cloud
        /// folder.
        /// </summary>
        private readonly string m_cloudDir = Directory.CreateTempSubdirectory("cloud").FullName;

        public CloudTests()
        {
            m_server.Start(m_cloudDir);
        }

        public override void Dispose()
        {
            base.Dispose();
            m_server.Stop();
            // The deletion is recursive, so it also removes whatever the app or a test left in the
            // cloud folder.
            Directory.Delete(m_cloudDir, true);
        }

        private void StartWithCloud()
        {
            // A test calls this again to start the app a second time, with the saved settings kept
            // and the same server.
            Start(prefs: new Dictionary<string, string> { { "CloudServer", m_server.Url } });
        }

        /// <summary>Cloud button, the service's menu row, Connect: CloudActivity signs in and closes, the list is fetched.</summary>
        private static void Connect(int service)
        {
            StartSignIn(service);
            Device.WaitFor(() => Device.TopActivity is StartActivity);
            // Connect returns only once sign-in has closed back to StartActivity and the first
            // listing has ended.
            CloudIdle();
        }

        private static void StartSignIn(int service)
        {
            Do(() => Device.Tap("imageButtonCloud"));
            Do(() => Device.DialogItem(service));
            Do(() => Device.Tap("oauthactivity_actionbutton"));
        }

        /// <summary>The text of the error box the sign-in screen shows.</summary>
        private static string SignInError()
        {
            Device.WaitFor(() => Device.Dialog != null, 10000);
            return Device.Dialog.Message;
        }

        /// <summary>Waits until no cloud listing or transfer runs and the list shows its outcome.</summary>
        private static void CloudIdle()
        {
            // Both conditions must hold: the account is Authorized and no ProgressBar is left. A
            // final Idle then lets the list show what the listing found.
            Device.WaitFor(() => Main.WalletManager.Cloud.State == CloudState.Authorized && Device.Find("ProgressBar") == null);
            Device.Idle();
        }

        private static void Refresh()
        {
            Do(() => Device.Tap("imageButtonRefresh"));
            CloudIdle();
        }

        /// <summary>Opens the keychain of the list's first row and its Passwords category.</summary>
        private static void LogInAndShowPasswords(string password)
        {
            LogIn(0, password);
            // After the login, row 3 of the keychain's list is its Passwords category.
            Do(() => Device.PickRow("list", 3));
        }

        private static string Setting(string name) => App.Singleton.Settings.GetValue(name);

        /// <summary>
        /// This throws if the first activity is not a StartActivity.
        /// </summary>
        private static StartActivity StartScreen => (StartActivity)Device.Activities.First();

        /// <summary>The keychain Private on the device and in the cloud, saved an hour ago; then its entry changes in the cloud.</summary>
        private void KeychainChangedInTheCloud()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            foreach (string file in Directory.GetFiles(Documents))
            {
                // Backdating the files by an hour, in both copies, makes the later change to the
                // cloud copy the newer save of Mail, which the merge should take.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
                File.Copy(file, Path.Combine(m_cloudDir, Path.GetFileName(file)), true);
            }
            Keychain cloud = KeychainMaker.Open(m_cloudDir, "Private", "pw1");
            // Only the cloud copy changes: Mail's username becomes anna.cloud there, while the
            // device keeps anna.
            cloud.GetEntry("Mail").SetData("username", "anna.cloud");
            cloud.GetEntry("Mail").Save();
            cloud.Close();
        }

        private static string[] Names(string folder, string pattern) =>
            Directory.GetFiles(folder, pattern).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void EachServiceConnectsKeepsItsTokenEncryptedAndDisconnects()
        {
            StartWithCloud();
            // A sign-in left with the device's Back key: the next one connects and stays connected.
            Do(() => Device.Tap("imageButtonCloud"));
            // Sign-in is left by the Back key, before Connect is pressed.
            Do(() => Device.DialogItem(DROPBOX));
            Do(() => Device.Back());

            // Each tuple is (menu row, setting name, name shown on screen). For example, Dropbox
            // is stored under Dropbox2 and shown as Dropbox.
            foreach (var (service, name, shown) in new[] { (DROPBOX, "Dropbox2", "Dropbox"), (GOOGLE, "Google", "Google Drive"),
                                                            (MICROSOFT, "Microsoft", "OneDrive"), (MAGENTA, "Magenta", "MagentaCLOUD") })
            {
                Connect(service);
                Assert.Contains("Connected to " + shown, Screen);
                Assert.Equal(name, Setting("WalletManager_CloudService"));
                string secret = Setting(name + "_TokenSecret");
                Assert.False(string.IsNullOrEmpty(secret), name);
                Assert.DoesNotContain("at-", secret);       // the server's tokens are at-..., rt-...

                Do(() => Device.Tap("imageButtonCloud"));
                Do(() => Device.DialogItem(0));             // Disconnect
                Assert.DoesNotContain("Connected to", Screen);
                // Disconnecting must remove the stored secret itself, not just hide the account.
                Assert.Null(Setting(name + "_TokenSecret"));
            }
        }

        [Fact]
        public void AKeychainOnlyInTheCloudIsListedAfterRefreshAndOpens()
        {
            StartWithCloud();
            Connect(GOOGLE);
            // The keychain appears in the cloud folder only after the first listing, so only the
            // refresh below can show it.
            KeychainMaker.Make(m_cloudDir, "Remote", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));

            Refresh();
            Assert.Contains("\"Remote\"", Screen);
            LogInAndShowPasswords("pw1");

            Assert.Contains("\"Mail\"", Screen);
        }

        [Fact]
        public void ARecordAddedOnTheDeviceIsPushedToTheCloud()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            StartWithCloud();
            Connect(DROPBOX);
            LogInAndShowPasswords("pw1");

            Do(() => Device.OpenOptionsMenu());
            Do(() => Device.ChooseMenuItem("actionNewRecord"));
            Do(() => Device.Type("Name", "Bank"));
            Do(() => Device.Type("User name", "anna.b"));
            Do(() => Device.Tap("FormOKButton"));

            Assert.Contains("\"Bank\"", Screen);
            string[] local = Names(Documents, "Private_*.spe");
            // The device now holds two entry files, Mail and Bank. The wait passes once the cloud
            // holds exactly the same names.
            Assert.Equal(2, local.Length);
            Device.WaitFor(() => Names(m_cloudDir, "Private_*.spe").SequenceEqual(local));
        }

        [Fact]
        public void AnEntryChangedInTheCloudIsMergedOnTheNextLogin()
        {
            KeychainChangedInTheCloud();
            StartWithCloud();
            Connect(MAGENTA);
            LogInAndShowPasswords("pw1");
            Do(() => Device.PickRow("list", 0));

            Assert.Contains("anna.cloud", Screen);
        }

        [Fact]
        public void AKeychainDeletedElsewhereLeavesTheList()
        {
            KeychainMaker.Make(Documents, "Old", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            KeychainMaker.Make(Documents, "Private", "pw2");
            StartWithCloud();
            Connect(MICROSOFT);
            // A .deleted file in the cloud marks Old as deleted elsewhere. The refresh must then
            // drop it from the list and remove its local files.
            File.WriteAllText(Path.Combine(m_cloudDir, "Old.deleted"), "{ \"deleted_at\" : \"2024-05-01T10:00:00Z\" }");

            Refresh();

            Assert.DoesNotContain("\"Old\"", Screen);
            Assert.Contains("\"Private\"", Screen);
            Assert.Empty(Directory.GetFiles(Documents, "Old*.sp*"));
        }

        [Fact]
        public void WithTheServerStoppedRefreshListsNothingFromTheCloudAndLocalKeychainsOpen()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            StartWithCloud();
            Connect(DROPBOX);
            // From here on every cloud request fails, but the settings from the sign-in stay.
            m_server.Stop();

            StartWithCloud();                       // the app starts again, still connected
            Do(() => Device.Tap("imageButtonRefresh"));

            Assert.Contains("Connected to Dropbox", Screen);
            // Connected is still shown because the account stays signed in, yet IsOnline gives
            // false, and the local keychain must still open.
            Assert.False(Main.WalletManager.IsOnline());    // the refresh's probe found no connection: no listing
            LogInAndShowPasswords("pw1");
            Assert.Contains("\"Mail\"", Screen);
        }

        [Fact]
        public void ASignInTheServerRefusesShowsTheErrorAndCanStartAgain()
        {
            StartWithCloud();
            // FailWith gets each request as a METHOD host/path line and returns the status to
            // answer with, or 0 to let the request through.
            m_server.FailWith = line => line.StartsWith("GET magentacloud.de/ocs/") ? 503 : 0;
            StartSignIn(MAGENTA);
            // The sign-in error box must show the status in parentheses.
            Assert.Contains("(503)", SignInError());
            Do(() => Device.DialogButton("positive"));
            // The error is dismissed and sign-in is left, so the Google sign-in below starts from
            // the menu again.
            Do(() => Device.Tap("oauthactivity_back_button"));

            m_server.FailWith = line => line.StartsWith("POST oauth2.googleapis.com/token") ? 503 : 0;
            StartSignIn(GOOGLE);
            Assert.Contains("(503)", SignInError());
            m_server.FailWith = null;
            Do(() => Device.DialogButton("positive"));
            Do(() => CloudActivity.Cloud.RequestToken(null));      // what Connect calls in this state: the sign-in starts again
            Device.WaitFor(() => Device.TopActivity is StartActivity);
            CloudIdle();
            Assert.Contains("Connected to Google Drive", Screen);
        }

        [Fact]
        public void MagentaSettingsOfAnEarlierRunStillConnectAndList()
        {
            StartWithCloud();
            Connect(MAGENTA);
            // Earlier versions kept the token as access&refresh; a user info reply without an id left the account id empty.
            CrySimpleCrypt crypt = new CrySimpleCrypt();
            crypt.SetPassword("YOUR_MAGENTA_CLIENT_ID");           // CloudFactory's client id for Magenta
            string[] token = crypt.Decrypt(Setting("Magenta_TokenSecret")).Split('&');
            // A secret split by & into more than two parts is saved back with only its first two.
            // AccessAuth such as id&email becomes &email.
            App.Singleton.Settings.SetValue("Magenta_TokenSecret", crypt.Encrypt(token[0] + "&" + token[1]));
            string email = crypt.Decrypt(Setting("Magenta_AccessAuth")).Split('&')[1];
            App.Singleton.Settings.SetValue("Magenta_AccessAuth", crypt.Encrypt("&" + email));
            KeychainMaker.Make(m_cloudDir, "Remote", "pw1");

            // The app starts again so that it reads the rewritten settings.
            StartWithCloud();
            Refresh();

            Assert.Contains("\"Remote\"", Screen);
        }

        [Fact]
        public void AMagentaPullThatFailsIsTriedAgainOnTheNextLogin()
        {
            KeychainChangedInTheCloud();
            StartWithCloud();
            Connect(MAGENTA);
            // Only GETs of .spe files fail, with 500, so the login's pull of the changed entry
            // fails.
            m_server.FailWith = line => line.StartsWith("GET magentacloud.de/") && line.EndsWith(".spe") ? 500 : 0;
            LogInAndShowPasswords("pw1");
            Do(() => Device.PickRow("list", 0));
            Assert.DoesNotContain("anna.cloud", Screen);

            m_server.FailWith = null;
            Do(() => Device.Back());
            Do(() => Device.Back());
            Do(() => Device.Back());                                 // the keychain closes
            LogInAndShowPasswords("pw1");
            Do(() => Device.PickRow("list", 0));
            // With the failure cleared, the next login must pull the entry again and show the
            // cloud's username.
            Assert.Contains("anna.cloud", Screen);
        }

        [Fact]
        public void APullEndingAfterTheMergeStartedAgainIsTakenIn()
        {
            KeychainChangedInTheCloud();
            StartWithCloud();
            Connect(GOOGLE);
            Do(() => Device.PickRow("list", 0));
            Device.Type("PasswordEditText", "pw1");
            // The click runs without waiting, so the two calls below run while the login's merge
            // is still pulling.
            Device.Find("OKButton").PerformClick();                  // the login's merge starts pulling the entry
            // Meanwhile the entry is saved on the device and the merge starts again; it finds nothing to pull.
            Main.WalletManager.OnKeychainEntrySaved(Directory.GetFiles(Documents, "Private_*.spe")[0]);
            Main.WalletManager.MergeKeychainFiles();
            Device.WaitFor(() => Device.TopActivity is MainActivity);
            Do(() => Device.PickRow("list", 3));
            Do(() => Device.PickRow("list", 0));

            // The pull of the first merge must still get in, although the second merge found
            // nothing to pull.
            Assert.Contains("anna.cloud", Screen);
        }

        [Fact]
        public void AWalletPushedBeforeTheFirstListingCanBeDeletedFromTheCloud()
        {
            StartWithCloud();
            Connect(MAGENTA);                   // an empty account: its first listing fails, no cloud file list yet
            string cloudFile = Path.Combine(m_cloudDir, "Travel.wlt");
            // The wallet is created on the device before any cloud listing has succeeded.
            WalletInfo wallet = Main.WalletManager.CreateWallet("Travel.wlt", "Blue-Moon-1942!");
            Do(() => StartScreen.CloudPushWallet(wallet));
            CloudIdle();
            Assert.True(File.Exists(cloudFile));

            Refresh();
            // After a refresh, deleting the wallet must also remove Travel.wlt from the cloud
            // folder.
            Do(() => Main.WalletManager.DeleteWallet(wallet, true));
            CloudIdle();
            Assert.False(File.Exists(cloudFile));
        }
    }
}
