/*
 * Drives wallet flows end to end on the emulated device: each test starts the app, then reaches
 * the wallet code through StartActivity and the screens it opens, or directly through WalletInfo
 * and the wallet open in Main.MainState. Enter, Confirm and LogIn wrap the password screen and
 * message box, so a test reads as the user's steps, each sent through Do. The tests check that
 * records, folders and schemas survive closing and reopening, that a changed password replaces the
 * old one, that HTML export escapes text, and that a missing or unreadable wallet file leaves the
 * user on the start screen with the failure reported.
 */
using System.IO;
using System.Linq;
using System.Text;
using AndroidHost;
using Galvira;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.BranoRel.Model;
using Galvira.SubFileSystem;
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
        /// <summary>
        /// The first activity on the stack stays beneath every screen pushed later, so tests can
        /// call it again after a wallet closes.
        /// </summary>
        private StartActivity StartScreen => (StartActivity)Device.Activities.First();

        /// <summary>
        /// One pair serves the login, new-password and change-password screens, which must all use
        /// the PasswordEditText and OKButton IDs.
        /// </summary>
        private static void Enter(string password)
        {
            Do(() => Device.Type("PasswordEditText", password));
            Do(() => Device.Tap("OKButton"));
        }

        /// <summary>Dismisses the message box, which must be showing the text given.</summary>
        private static void Confirm(string message)
        {
            // Asserting first means a missing dialog (null message) fails here instead of tapping
            // a button that is not there.
            Assert.Equal(message, Device.Dialog?.Message);
            Do(() => Device.DialogButton("positive"));
        }

        /// <summary>
        /// Does not check the outcome; callers assert or Confirm whatever follows.
        /// </summary>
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
            // The name screen comes first, then the password screen, where Password2EditText takes
            // the repeat and Enter fills the first field and submits.
            Do(() => Device.Type("SetNameEditText", "Travel"));
            Do(() => Device.Tap("OKButton"));
            Do(() => Device.Type("Password2EditText", "Blue-Moon-1942!"));
            Enter("Blue-Moon-1942!");

            Assert.IsType<MainActivity>(Device.TopActivity);
            Assert.True(File.Exists(Path.Combine(Documents, "Travel.wlt")));
            // The list shows keychains only, so the wallet is kept as the start screen made it.
            WalletInfo wallet = StartScreen.WalletInfo;
            Wallet model = Main.MainState.CurrentWallet;
            // The root folder's OID is 0, which the folder created in the next test relies on as
            // its ParentOID.
            Assert.Equal(0, model.RootFolder.OID);
            WalletFolder notes = model.RootFolder.GetAllSubFolders(true).First(f => f.ObjectType == WalletObjectType.TextNotes);
            Main.MainState.Navigate(notes);
            WalletObject record = Main.MainState.NewObject();
            record.Name = "Hotel";
            record.Notes = "room 12";
            Main.MainState.AddObject(record);
            // Main.MainState becoming null after the second Back is the proof that the wallet
            // closed.
            Do(() => Device.Back());    // up to the root folder
            Do(() => Device.Back());    // closes the wallet
            Assert.Null(Main.MainState);

            // A wrong password leaves Main.MainState null and shows a message; the password screen
            // stays up, so Enter can retry after Confirm.
            LogIn(wallet, "wrong");
            Assert.Null(Main.MainState);
            Confirm("Wrong password.");
            Enter("Blue-Moon-1942!");
            Assert.IsType<MainActivity>(Device.TopActivity);
            // Single also proves the record was stored exactly once.
            WalletObject reopened = Main.MainState.CurrentWallet.GetFolder(notes.OID).GetAllObjects(false).Single();
            Assert.Equal(("Hotel", "room 12"), (reopened.Name, reopened.Notes));
            Do(() => Device.Back());

            // The old password is asked first, then the new one twice, as at creation.
            Do(() => StartScreen.StartChangePassword(wallet));
            Enter("Blue-Moon-1942!");
            Do(() => Device.Type("Password2EditText", "Green-Sun-2024?"));
            Enter("Green-Sun-2024?");
            Confirm("The password has been changed.");

            // The old password must now be refused.
            LogIn(wallet, "Blue-Moon-1942!");
            Confirm("Wrong password.");
            Enter("Green-Sun-2024?");
            Assert.IsType<MainActivity>(Device.TopActivity);
        }

        [Fact]
        public void AWalletFileThatIsGoneIsLoggedToTheErrorFileAndAsACrash()
        {
            Start();
            // The file is never created, so opening it must raise FileNotFoundException.
            string path = Path.Combine(Documents, "Gone.wlt");

            LogIn(new WalletInfo(StartScreen.WalletManager, path), "Blue-Moon-1942!");

            Assert.IsType<StartActivity>(Device.TopActivity);
            string errorFile = Path.Combine(App.Singleton.AppDataPath, App.Singleton.Manifest.AppBaseName + "Error.txt");
            // The error file must lie under the test's DataDir.
            Assert.StartsWith(DataDir, errorFile);
            // The entry names the method and path, then the exception type on the next line.
            Assert.Contains("Exception in Select " + path + ":\nSystem.IO.FileNotFoundException", File.ReadAllText(errorFile));
            Assert.Contains(Device.Log, line => line.StartsWith("AppCenter/Crashes: FileNotFoundException: ") && line.Contains("Method=Select " + path));
        }

        /// <summary>Starts the app and creates Travel.wlt through the start screen's WalletInfo, as NewWallet does.</summary>
        private WalletInfo NewWallet()
        {
            Start();
            // Create must return Ok and leave the wallet open in Main.MainState, which every
            // caller reads right after.
            WalletInfo wallet = new WalletInfo(StartScreen.WalletManager, Path.Combine(Documents, "Travel.wlt"));
            Assert.Equal(SubFileResult.Ok, wallet.Create("Blue-Moon-1942!"));
            return wallet;
        }

        private static WalletFolder NotesFolder(Wallet wallet) => wallet.RootFolder.GetAllSubFolders(false).First(f => f.ObjectType == WalletObjectType.TextNotes);

        private static WalletObject AddNote(WalletFolder folder, string name, string notes = null)
        {
            WalletObject note = folder.CreateObject();
            note.Name = name;
            note.Notes = notes;
            folder.Objects.InsertObject(note);
            return note;
        }

        [Fact]
        public void AReopenedWalletKeepsItsFoldersAndSchemasAndEachObjectHasItsOwnOID()
        {
            WalletInfo info = NewWallet();
            Wallet wallet = Main.MainState.CurrentWallet;
            // An empty folder of the user's.
            WalletFolder trips = wallet.Folders.Create(new WalletFolderInfo { Name = "Trips", ObjectType = WalletObjectType.Folder, ParentOID = 0 });
            wallet.FlushFolders();
            // A schema kept in the wallet, migrated to a new version under the same GUID.
            WalletSchema club = new WalletSchema { Name = "Club" };
            wallet.SaveSchema(club);
            WalletSchema club2 = (WalletSchema)club.Clone();
            club2.Fields.Add(new WalletSchemaField(club2) { ColName = "Member", Caption = "Member" });
            wallet.MigrateFolders(club, club2);

            WalletFolder notes = NotesFolder(wallet);
            AddNote(notes, "Hotel");
            AddNote(notes, "Train");
            Assert.Equal(new[] { "Hotel", "Train" }, notes.GetAllObjects(false).Select(o => o.Name));
            // The same rows read again stay one object an OID; read twice with new OIDs (as the
            // history is read), they come in as objects of their own.
            MemoryStream table = new MemoryStream();
            // Worked count: two notes saved; the plain load reuses their OIDs so 2 stay; each of
            // the two loads with true adds 2 fresh OIDs, giving 2 + 2 + 2 = 6 objects and 6
            // distinct OIDs.
            notes.SaveTable(table);
            notes.LoadTable(new MemoryStream(table.ToArray()));
            notes.LoadTable(new MemoryStream(table.ToArray()), true);
            notes.LoadTable(new MemoryStream(table.ToArray()), true);
            Assert.Equal(6, notes.GetAllObjects(false).Select(o => o.OID).Distinct().Count());
            Assert.Equal(6, notes.Objects.Count);
            // The same WalletInfo is closed and reopened; the out value is not needed.
            info.Close(false);

            Assert.Equal(SubFileResult.Ok, info.Open("Blue-Moon-1942!", out _));
            wallet = Main.MainState.CurrentWallet;
            // GetSubFolder may give null, which the ?. turns into a failed equality rather than an
            // exception.
            Assert.Equal("Trips", wallet.RootFolder.GetSubFolder(trips.OID)?.Name);
            Assert.Single(wallet.GetSchema(club.SchemaGUID).Fields);
        }

        [Fact]
        public void AnExportedWalletShowsNamesAndNotesAsTyped()
        {
            NewWallet();
            Wallet wallet = Main.MainState.CurrentWallet;
            // The folder name holds an ampersand, the note name angle brackets, and the notes a
            // real HTML tag, so each kind of escaping is checked.
            NotesFolder(wallet).Name = "Bed & Breakfast";
            AddNote(NotesFolder(wallet), "<Hotel>", "check-in <b>after 3</b>");
            string file = Path.Combine(DataDir, "Travel.html");

            wallet.ExportHTML(file, wallet.RootFolder);

            string html = File.ReadAllText(file);
            Assert.Contains("Bed &amp; Breakfast", html);
            Assert.Contains("&lt;Hotel&gt;", html);
            Assert.Contains("check-in &lt;b&gt;after 3&lt;/b&gt;", html);
            // No raw <b> anywhere shows the notes markup was escaped, not passed through.
            Assert.DoesNotContain("<b>", html);
        }

        [Fact]
        public void AWalletWhoseFolderTableCannotBeReadIsReportedAndNotOpened()
        {
            WalletInfo info = NewWallet();
            // A folder row whose OID is no number.
            using (Stream table = Main.MainState.CurrentWallet.OpenWrite("_Folders", true))
                table.Write(Encoding.UTF8.GetBytes("Trips\u001f0\u001fTrips\u001f\u001f2\u001f\u001f\u001e"));
            info.Close(false);

            LogIn(info, "Blue-Moon-1942!");

            Assert.IsType<StartActivity>(Device.TopActivity);
            Assert.Null(Main.MainState);
            // The unreadable folder table is reported as PackageCorrupt, and the wallet stays
            // closed.
            Assert.Equal("PackageCorrupt", Device.Dialog?.Message);
        }
    }
}
