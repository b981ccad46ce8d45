using System.IO;
using System.Linq;
using AndroidHost;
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
            Assert.DoesNotContain("notes", Screen);
        }

        [Fact]
        public void WithoutStorageTheErrorScreenShows()
        {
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
            KeychainMaker.Make(Documents, "Later", "pw2", ("Shop", KeychainMaker.Login("bob", "pw")));

            Do(() => Device.Tap("imageButtonRefresh"));
            Assert.Contains("\"Later\"", Screen);

            Do(() => Device.LongPress("list", 0)); // rows are sorted by name: row 0 is Later
            Do(() => Device.ChooseMenuItem("menuDeletefileContextrow"));

            Assert.Equal(new[] { "Private" }, Directory.GetFiles(Documents).Select(f => Path.GetFileName(f).Split('_', '.')[0]).Distinct());
        }
    }
}
