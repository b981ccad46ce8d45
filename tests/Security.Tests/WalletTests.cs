using System.IO;
using System.Linq;
using AndroidHost;
using Galvira;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.BranoRel.Model;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// .wlt wallets. The buttons that create, rename and re-password a wallet are hidden
    /// (App.IsFeatureAllowed), so the tests call what they would call on StartActivity and use
    /// the screens that follow.
    /// </summary>
    public class WalletTests : DeviceTest
    {
        private StartActivity StartScreen => (StartActivity)Device.Activities.First();

        private static void Enter(string password)
        {
            Do(() => Device.Type("PasswordEditText", password));
            Do(() => Device.Tap("OKButton"));
        }

        /// <summary>Dismisses the message box, which must be showing the text given.</summary>
        private static void Confirm(string message)
        {
            Assert.Equal(message, Device.Dialog?.Message);
            Do(() => Device.DialogButton("positive"));
        }

        private void LogIn(WalletInfo wallet, string password)
        {
            Do(() => StartScreen.Select(wallet));
            Enter(password);
        }

        [Fact]
        public void ACreatedWalletKeepsItsRecordAndOpensOnlyWithItsCurrentPassword()
        {
            Start();
            Do(() => StartScreen.NewWallet());
            Do(() => Device.Type("SetNameEditText", "Travel"));
            Do(() => Device.Tap("OKButton"));
            Do(() => Device.Type("Password2EditText", "Blue-Moon-1942!"));
            Enter("Blue-Moon-1942!");

            Assert.IsType<MainActivity>(Device.TopActivity);
            Assert.True(File.Exists(Path.Combine(Documents, "Travel.wlt")));
            // The list shows keychains only, so the wallet is kept as the start screen made it.
            WalletInfo wallet = StartScreen.WalletInfo;
            Wallet model = Main.MainState.CurrentWallet;
            Assert.Equal(0, model.RootFolder.OID);
            WalletFolder notes = model.RootFolder.GetAllSubFolders(true).First(f => f.ObjectType == WalletObjectType.TextNotes);
            Main.MainState.Navigate(notes);
            WalletObject record = Main.MainState.NewObject();
            record.Name = "Hotel";
            record.Notes = "room 12";
            Main.MainState.AddObject(record);
            Do(() => Device.Back());    // up to the root folder
            Do(() => Device.Back());    // closes the wallet
            Assert.Null(Main.MainState);

            LogIn(wallet, "wrong");
            Assert.Null(Main.MainState);
            Confirm("Wrong password.");
            Enter("Blue-Moon-1942!");
            Assert.IsType<MainActivity>(Device.TopActivity);
            WalletObject reopened = Main.MainState.CurrentWallet.GetFolder(notes.OID).GetAllObjects(false).Single();
            Assert.Equal(("Hotel", "room 12"), (reopened.Name, reopened.Notes));
            Do(() => Device.Back());

            Do(() => StartScreen.StartChangePassword(wallet));
            Enter("Blue-Moon-1942!");
            Do(() => Device.Type("Password2EditText", "Green-Sun-2024?"));
            Enter("Green-Sun-2024?");
            Confirm("The password has been changed.");

            LogIn(wallet, "Blue-Moon-1942!");
            Confirm("Wrong password.");
            Enter("Green-Sun-2024?");
            Assert.IsType<MainActivity>(Device.TopActivity);
        }

        [Fact]
        public void AWalletFileThatIsGoneIsLoggedToTheErrorFileAndAsACrash()
        {
            Start();
            string path = Path.Combine(Documents, "Gone.wlt");

            LogIn(new WalletInfo(StartScreen.WalletManager, path), "Blue-Moon-1942!");

            Assert.IsType<StartActivity>(Device.TopActivity);
            string errorFile = Path.Combine(App.Singleton.AppDataPath, App.Singleton.Manifest.AppBaseName + "Error.txt");
            Assert.StartsWith(DataDir, errorFile);
            Assert.Contains("Exception in Select " + path + ":\nSystem.IO.FileNotFoundException", File.ReadAllText(errorFile));
            Assert.Contains(Device.Log, line => line.StartsWith("AppCenter/Crashes: FileNotFoundException: ") && line.Contains("Method=Select " + path));
        }
    }
}
