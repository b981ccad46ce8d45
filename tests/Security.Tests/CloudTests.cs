using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;
using CloudHost;
using Galvira;
using Galvira.AppBase;
using Galvira.Util;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
    /// <summary>Cloud accounts and keychain sync against the local cloud server (stubs/Cloud).</summary>
    public class CloudTests : DeviceTest
    {
        private const int DROPBOX = 0, GOOGLE = 1, MICROSOFT = 2, MAGENTA = 3;     // rows of the cloud menu

        private readonly CloudServer m_server = new CloudServer();
        private readonly string m_cloudDir = Directory.CreateTempSubdirectory("cloud").FullName;

        public CloudTests()
        {
            m_server.Start(m_cloudDir);
        }

        public override void Dispose()
        {
            base.Dispose();
            m_server.Stop();
            Directory.Delete(m_cloudDir, true);
        }

        private void StartWithCloud()
        {
            Start(prefs: new Dictionary<string, string> { { "CloudServer", m_server.Url } });
        }

        /// <summary>Cloud button, the service's menu row, Connect: CloudActivity signs in and closes, the list is fetched.</summary>
        private static void Connect(int service)
        {
            Do(() => Device.Tap("imageButtonCloud"));
            Do(() => Device.DialogItem(service));
            Do(() => Device.Tap("oauthactivity_actionbutton"));
            Device.WaitFor(() => Device.TopActivity is StartActivity);
            CloudIdle();
        }

        /// <summary>Waits until no cloud listing or transfer runs and the list shows its outcome.</summary>
        private static void CloudIdle()
        {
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
            Do(() => Device.PickRow("list", 3));
        }

        private static string Setting(string name) => App.Singleton.Settings.GetValue(name);

        private static string[] Names(string folder, string pattern) =>
            Directory.GetFiles(folder, pattern).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void EachServiceConnectsKeepsItsTokenEncryptedAndDisconnects()
        {
            StartWithCloud();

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
                Assert.Null(Setting(name + "_TokenSecret"));
            }
        }

        [Fact]
        public void AKeychainOnlyInTheCloudIsListedAfterRefreshAndOpens()
        {
            StartWithCloud();
            Connect(GOOGLE);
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
            Assert.Equal(2, local.Length);
            Device.WaitFor(() => Names(m_cloudDir, "Private_*.spe").SequenceEqual(local));
        }

        [Fact]
        public void AnEntryChangedInTheCloudIsMergedOnTheNextLogin()
        {
            // The same keychain on the device and in the cloud, saved an hour ago; then its entry changes in the cloud.
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            foreach (string file in Directory.GetFiles(Documents))
            {
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
                File.Copy(file, Path.Combine(m_cloudDir, Path.GetFileName(file)), true);
            }
            Keychain cloud = KeychainMaker.Open(m_cloudDir, "Private", "pw1");
            cloud.GetEntry("Mail").SetData("username", "anna.cloud");
            cloud.GetEntry("Mail").Save();
            cloud.Close();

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
            m_server.Stop();

            StartWithCloud();                       // the app starts again, still connected
            Do(() => Device.Tap("imageButtonRefresh"));

            Assert.Contains("Connected to Dropbox", Screen);
            Assert.False(Main.WalletManager.IsOnline());    // the refresh's probe found no connection: no listing
            LogInAndShowPasswords("pw1");
            Assert.Contains("\"Mail\"", Screen);
        }
    }
}
