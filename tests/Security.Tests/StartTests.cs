/*
 * Drives the start screen on a simulated device: listing the keychains in the documents folder,
 * the storage error, the about text, refresh and delete, and syncing with a local cloud server.
 * The cloud tests call StartConnected, which starts the server on a lazily made folder, points the
 * app at it through a preference and connects an account through the OAuth screen. TapSyncIcon and
 * CloudIdle then wait until the cloud state is authorised and no progress bar or dialog shows.
 * Dispose stops the server and deletes its folder only when a test made that folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;
using CloudHost;
using Galvira;
using Galvira.Util;
using Xunit;

namespace Security.Tests
{
    public class StartTests : DeviceTest
    {
        [Fact]
        public void StartShowsTheKeychainsOfTheDocumentsFolder()
        {
            KeychainMaker.Make(Documents, "Private", "pw1");
            KeychainMaker.Make(Documents, "Work", "pw2");
            File.WriteAllText(Path.Combine(Documents, "notes.txt"), "not a keychain");

            Start();

            Assert.Equal("Galvira.StartActivity", Device.TopActivity.GetType().FullName);
            Assert.Contains("\"Private\"", Screen);
            Assert.Contains("\"Work\"", Screen);
            // Only keychain files are listed; the text file in the same folder is left out.
            Assert.DoesNotContain("notes", Screen);
        }

        [Fact]
        public void WithoutStorageTheErrorScreenShows()
        {
            // With storage not mounted the error view replaces the list.
            Start(storageMounted: false);

            Assert.NotNull(Device.Find("textViewStorageError"));
            Assert.Null(Device.Find("textViewListPrompt"));
        }

        [Fact]
        public void AboutShowsVersionAndDocumentsFolder()
        {
            Start();

            Do(() => Device.Tap("imageButtonInfo"));

            string about = ((Android.Widget.TextView)Device.Find("textView")).Text;
            Assert.Contains("Security keeps your passwords in encrypted keychains.", about);
            // The about text holds the manifest's about text, the version and the documents
            // folder's path.
            Assert.Contains("Version: 1.0", about);
            Assert.Contains(Documents, about);
            Do(() => Device.Back());
            Assert.NotNull(Device.Find("textViewListPrompt"));
        }

        [Fact]
        public void RefreshListsAKeychainAddedLaterAndDeleteRemovesOne()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "pw")));
            Start();
            // This keychain is written after Start, so it only shows after the refresh below.
            KeychainMaker.Make(Documents, "Later", "pw2", ("Shop", KeychainMaker.Login("bob", "pw")));

            Do(() => Device.Tap("imageButtonRefresh"));
            Assert.Contains("\"Later\"", Screen);

            Do(() => Device.LongPress("list", 0)); // rows are sorted by name: row 0 is Later
            Do(() => Device.ChooseMenuItem("menuDeletefileContextrow"));

            // File names are cut at the first '_' or '.' to get the keychain name, so the check
            // covers both the .spm file and its .spe entry files; only Private's files may remain.
            Assert.Equal(new[] { "Private" }, Directory.GetFiles(Documents).Select(f => Path.GetFileName(f).Split('_', '.')[0]).Distinct());
        }

        private readonly CloudServer m_server = new CloudServer();
        /// <summary>
        /// Stays null unless a test uses CloudDir, which Dispose relies on.
        /// </summary>
        private string m_cloudDir;

        /// <summary>The local cloud server's folder, made on first use.</summary>
        private string CloudDir => m_cloudDir ??= Directory.CreateTempSubdirectory("cloud").FullName;

        public override void Dispose()
        {
            base.Dispose();
            // Without a cloud folder the server was never started, so there is nothing to stop or
            // delete.
            if (m_cloudDir == null) return;
            m_server.Stop();
            Directory.Delete(m_cloudDir, true);
        }

        /// <summary>Starts the app with the local cloud server and connects Google Drive.</summary>
        private void StartConnected()
        {
            m_server.Start(CloudDir);
            Start(prefs: new Dictionary<string, string> { { "CloudServer", m_server.Url } });
            Do(() => Device.Tap("imageButtonCloud"));
            // Item 1 of the cloud dialog is the Google Drive account.
            Do(() => Device.DialogItem(1));
            Do(() => Device.Tap("oauthactivity_actionbutton"));
            // The OAuth button finishes the connection, after which the start screen comes back.
            Device.WaitFor(() => Device.TopActivity is StartActivity);
            CloudIdle();
        }

        /// <summary>Waits until no cloud work runs and no progress spinner or dialog shows.</summary>
        private static void CloudIdle() =>
            Device.WaitFor(() => Main.WalletManager.Cloud.State == CloudState.Authorized && Device.Find("ProgressBar") == null && Device.Dialog == null, 5000);

        private static void TapSyncIcon(int row)
        {
            // Clicks the row's secondary icon directly and not the row itself, which would open
            // the keychain.
            Do(() => Device.Row("list", row).FindViewById(Android.Resource.Id.Icon2).PerformClick());
            CloudIdle();
        }

        [Fact]
        public void TheSyncIconPushesALocalKeychainAndPullsACloudOneEvenAfterAWrongPassword()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            KeychainMaker.Make(CloudDir, "Remote", "pw2", ("Shop", KeychainMaker.Login("bob", "pw")));
            StartConnected();
            // A keychain that is only in the cloud is listed with a key icon, at row 1 after
            // Private.
            Assert.Contains("[1] <key> | \"Remote\"", Screen);

            TapSyncIcon(0);
            // Tapping the icon of a local keychain pushes its .spm file to the cloud folder.
            Assert.True(File.Exists(Path.Combine(CloudDir, "Private.spm")));

            Do(() => Device.PickRow("list", 0));
            Do(() => Device.Type("PasswordEditText", "wrong"));
            Do(() => Device.Tap("OKButton"));
            Do(() => Device.DialogButton("positive"));      // Wrong password.
            Do(() => Device.Back());
            // A pull still works after a failed login to another keychain in the same session.
            TapSyncIcon(1);                                 // its progress dialog closes when the pull ends
            Assert.True(File.Exists(Path.Combine(Documents, "Remote.spm")));
        }

        [Fact]
        public void LeavingAChangedKeychainWithoutNetworkShowsTheListAgain()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            StartConnected();
            TapSyncIcon(0);
            LogIn(0, "pw1");
            // Deleting an entry changes the keychain, so leaving it wants to upload the change.
            Do(() => Device.PickRow("list", 3));            // Passwords
            Do(() => Device.LongPress("list", 0));
            Do(() => Device.ChooseMenuItem("actionDelete"));
            Do(() => Device.DialogButton("OK"));

            Device.NetworkAvailable = false;
            Do(() => Device.Back());
            // With no network the upload cannot start, yet leaving the keychain still ends on the
            // start list.
            Do(() => Device.Back());                        // closes the keychain, whose upload cannot start

            Assert.IsType<StartActivity>(Device.TopActivity);
            Assert.NotNull(Device.Find("textViewListPrompt"));
        }
    }
}
