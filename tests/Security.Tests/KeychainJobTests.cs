/*
 * Drives the app on a simulated device through the work done inside a keychain: the
 * master-password login, the two-factor refusal, reopening the last keychain, browsing folders and
 * categories, search, the preview's field actions, adding, editing and deleting records, and the
 * password generator. The constructor writes two keychains, Private and Work, into the documents
 * folder before each test, and each test then calls Start and usually LogIn. Assertions read the
 * visible screen as quoted texts, the top activity's title, dialogs, the clipboard and the intents
 * the app sends. Row numbers depend on the sort orders given in the constants' comment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Widget;
using AndroidHost;
using Xunit;
using static Quatetec.Encryption.Keychain;

namespace Security.Tests
{
    /// <summary>Working in a keychain: log in, browse, search, preview, add/edit/delete, generate a password.</summary>
    public class KeychainJobTests : DeviceTest
    {
        // The start list is sorted by name: Private is row 0, Work row 1. Private's root lists Search, History,
        // Categories, then one folder per entry type: Passwords (row 3) ... Personal identities (row 6).
        const int PRIVATE = 0, WORK = 1, SEARCH = 0, CATEGORIES = 2, PASSWORDS = 3, IDENTITIES = 6;

        /// <summary>
        /// Private holds three passwords and one identity, which is the "4 entries" shown after
        /// login; its categories are Money (Bank) and Online (Mail, Shop). Work holds two plain
        /// logins.
        /// </summary>
        public KeychainJobTests()
        {
            KeychainMaker.MakeTyped(Documents, "Private", "pw1",
                (GenericEntry.EntryType.Password, "Mail", With(KeychainMaker.Login("anna", "s3cret", "https://mail.example"), "category", "Online")),
                (GenericEntry.EntryType.Password, "Bank", With(KeychainMaker.Login("anna.b", "pin-4711"), "category", "Money")),
                (GenericEntry.EntryType.Password, "Shop", With(With(KeychainMaker.Login("shopper", "x"), "note", "gift card inside"), "category", "Online")),
                (GenericEntry.EntryType.PersonalIdentity, "Anna", new Dictionary<string, string>
                    { { "firstname", "Anna" }, { "phone", "+49 170 1234" }, { "email", "anna@mail.example" } }));
            KeychainMaker.Make(Documents, "Work", "pw2",
                ("VPN", KeychainMaker.Login("bob", "vpn-pw", "https://vpn.work")),
                ("Wiki", KeychainMaker.Login("bob", "wiki-pw")));
        }

        /// <summary>
        /// Sets one field and returns the same dictionary, so calls can be nested inside the tuple
        /// lists above.
        /// </summary>
        static Dictionary<string, string> With(Dictionary<string, string> data, string key, string value)
        {
            data[key] = value;
            return data;
        }

        static string Title => Device.TopActivity.Title;

        /// <summary>
        /// Expects the view found under that name to be a TextView; a missing view makes the call
        /// fail.
        /// </summary>
        static string Text(string idName) => ((TextView)Device.Find(idName)).Text;

        [Fact]
        public void LoginWithTheMasterPasswordShowsTheFoldersAndAWrongOneIsReported()
        {
            Start();

            Do(() => Device.PickRow("list", PRIVATE));
            Do(() => Device.Type("PasswordEditText", "wrong"));
            Do(() => Device.Tap("OKButton"));
            // A wrong password shows a message dialog; after OK the login screen stays, and only
            // Back returns to the keychain list.
            Assert.Equal("Wrong password.", Device.Dialog.Message);
            Do(() => Device.DialogButton("OK"));
            Assert.IsType<Galvira.StartActivity>(Device.TopActivity);
            Do(() => Device.Back());
            Assert.Contains("\"Private\"", Screen);
            Assert.Contains("\"Work\"", Screen);

            LogIn(PRIVATE, "pw1");

            Assert.Equal("Private", Title);
            Assert.Contains("\"Passwords\"", Screen);
            Assert.Contains("\"Personal identities\"", Screen);
            // The entry count covers both entry types, three passwords plus one identity.
            Assert.Contains("\"4 entries\"", Screen);
        }

        [Fact]
        public void ATwoFactorKeychainIsRefusedWithItsMessage()
        {
            // The two-factor mark is put on the file before Start, so the list already sees it.
            KeychainMaker.MarkTwoFactor(Path.Combine(Documents, "Work.spm"));
            Start();

            Do(() => Device.PickRow("list", WORK));

            // The refusal dialog is titled with the keychain's name, and after OK the list prompt
            // shows again instead of a password screen.
            Assert.Equal("Work", Device.Dialog.Title);
            Assert.Contains("two-factor", Device.Dialog.Message);
            Do(() => Device.DialogButton("OK"));
            Assert.NotNull(Device.Find("textViewListPrompt"));
        }

        [Fact]
        public void TheKeychainLastOpenedOpensItselfAtStart()
        {
            Start();
            LogIn(WORK, "pw2");
            // Stopping after a login to Work is what makes the next Start go straight to Work's
            // password screen, with no row picked.
            Device.Stop();

            Start();

            Assert.Equal("Enter the password of Work", Text("loginTitleSubTextView"));
            EnterPassword("pw2");
            Assert.Equal("Work", Title);
        }

        [Fact]
        public void BrowseFoldersAndCategoriesUpAndBackAndWalkACategorysRecords()
        {
            Start();
            LogIn(PRIVATE, "pw1");

            Do(() => Device.PickRow("list", CATEGORIES));
            // Category names are listed sorted, so Money is row 0 and Online row 1.
            Assert.Contains("\"Money\"", Screen);
            Assert.Contains("\"Online\"", Screen);
            Do(() => Device.PickRow("list", 1));
            Assert.Equal("Online", Title);
            Assert.Contains("\"Mail\"", Screen);
            Assert.Contains("\"Shop\"", Screen);
            Assert.DoesNotContain("\"Bank\"", Screen);

            // Prev and next walk the category's records only.
            Do(() => Device.PickRow("list", 0));
            Assert.Equal("Mail", Title);
            Do(() => Device.Tap("rightArrowImageButton"));
            Assert.Equal("Shop", Title);
            Do(() => Device.Tap("leftArrowImageButton"));
            Assert.Equal("Mail", Title);
            Do(() => Device.Back());
            Assert.Equal("Online", Title);

            // The home item goes up one level to Categories, not to the keychain's root.
            Do(() => Device.ChooseMenuItem("home"));
            Assert.Equal("Categories", Title);
            Do(() => Device.Back());
            Assert.Equal("Private", Title);

            Do(() => Device.PickRow("list", PASSWORDS));
            Assert.Equal("Passwords", Title);
            Assert.Contains("\"Bank\"", Screen);
            Do(() => Device.Back());
            // Back from the root folder leaves the keychain for the start list.
            Do(() => Device.Back());
            Assert.IsType<Galvira.StartActivity>(Device.TopActivity);
        }

        [Fact]
        public void SearchFindsRecordsByNameNotesOrField()
        {
            Start();
            LogIn(PRIVATE, "pw1");
            Do(() => Device.PickRow("list", SEARCH));

            // Upper-case "BANK" finds the Bank record, so the name match ignores case.
            Do(() => Device.Type("editTextSearch", "BANK"));
            Assert.Contains("\"Bank\"", Screen);
            Assert.DoesNotContain("\"Mail\"", Screen);

            // "gift" appears only in Shop's note.
            Do(() => Device.Type("editTextSearch", "gift"));
            Assert.Contains("\"Shop\"", Screen);
            Assert.DoesNotContain("\"Bank\"", Screen);

            // "mail.example" matches Mail's URL field and Anna's e-mail field, while Shop has
            // neither.
            Do(() => Device.Type("editTextSearch", "mail.example"));
            Assert.Contains("\"Mail\"", Screen);
            Assert.Contains("\"Anna\"", Screen);
            Assert.DoesNotContain("\"Shop\"", Screen);
        }

        [Fact]
        public void PreviewShowsTheFieldsCopiesOneAndHandsActionsToTheDevice()
        {
            Start();
            LogIn(PRIVATE, "pw1");
            Do(() => Device.PickRow("list", IDENTITIES));
            // Anna is the only identity, at row 0; her preview lists the first name at row 0, the
            // phone at row 1 and the e-mail at row 2.
            Do(() => Device.PickRow("list", 0));
            Assert.Contains("\"Phone\" | \"+49 170 1234\"", Screen);

            // Phone row: copy, call, SMS; e-mail row: mail.
            Do(() => Device.PickRow("list", 1));
            Assert.Equal(new[] { "Copy to clipboard", "Call", "Send SMS" }, Device.Dialog.Items);
            Do(() => Device.DialogItem(0));
            Assert.Equal("+49 170 1234", Device.Clipboard);
            Do(() => Device.PickRow("list", 1));
            // Item 1 is Call and item 2 Send SMS; each hands an intent to the device, checked
            // together below.
            Do(() => Device.DialogItem(1));
            Do(() => Device.PickRow("list", 1));
            Do(() => Device.DialogItem(2));
            Do(() => Device.PickRow("list", 2));
            Do(() => Device.DialogItem(1));

            Do(() => Device.Back());
            Do(() => Device.Back());
            Do(() => Device.PickRow("list", PASSWORDS));
            // Passwords sort as Bank, Mail, Shop, so Mail is row 1, and its URL field is row 2,
            // whose item 1 opens the address.
            Do(() => Device.PickRow("list", 1));
            Assert.Equal("Mail", Title);
            Do(() => Device.PickRow("list", 2));
            Do(() => Device.DialogItem(1));

            // The intents are checked in the order they were sent: call, SMS, mail, then the web
            // address.
            Assert.Equal(new[] { "tel:+49 170 1234", "sms:+49 170 1234", "mailto:anna@mail.example", "https://mail.example" },
                Device.SentIntents.Select(i => i.DataString));

            Do(() => Device.Tap("leftArrowImageButton"));
            Assert.Equal("Bank", Title);
            Do(() => Device.Tap("rightArrowImageButton"));
            Do(() => Device.Tap("rightArrowImageButton"));
            Assert.Equal("Shop", Title);
            // Shop is the last record of the folder, so the next arrow is not shown there.
            Assert.Null(Device.Find("rightArrowImageButton"));
        }

        [Fact]
        public void AddEditAndDeleteAreSavedAndSeenAfterLoggingInAgain()
        {
            Start();
            LogIn(PRIVATE, "pw1");
            Do(() => Device.PickRow("list", PASSWORDS));

            Do(() => Device.OpenOptionsMenu());
            Do(() => Device.ChooseMenuItem("actionNewRecord"));
            Do(() => Device.Type("Name", "Github"));
            Do(() => Device.Type("User name", "octo"));
            Do(() => Device.Type("Password", "hunter2"));
            Do(() => Device.Tap("FormOKButton"));
            // After adding Github the folder sorts as Bank, Github, Mail, Shop, which puts Mail at
            // row 2.
            Assert.Contains("\"Github\"", Screen);

            Do(() => Device.PickRow("list", 2));
            Assert.Equal("Mail", Title);
            Do(() => Device.Tap("editImageButton"));
            Do(() => Device.Type("User name", "anna.new"));
            Do(() => Device.Tap("FormOKButton"));
            Assert.Contains("\"anna.new\"", Screen);
            Do(() => Device.Back());

            // Bank is row 0; deleting it asks for confirmation first.
            Do(() => Device.LongPress("list", 0));
            Do(() => Device.ChooseMenuItem("actionDelete"));
            Do(() => Device.DialogButton("OK"));
            Assert.DoesNotContain("\"Bank\"", Screen);
            // One .spe file remains per entry: Github, Mail and Shop plus the identity Anna make
            // four.
            Assert.Equal(4, Directory.GetFiles(Documents, "Private_*.spe").Length);

            Device.Stop();
            Start();
            // A restart reopens the last keychain, so only its password is entered.
            EnterPassword("pw1");
            Do(() => Device.PickRow("list", PASSWORDS));
            Assert.DoesNotContain("\"Bank\"", Screen);
            Do(() => Device.PickRow("list", 0));
            Assert.Equal("Github", Title);
            Assert.Contains("\"User name\" | \"octo\"", Screen);
            Assert.Contains("\"Password\" | \"hunter2\"", Screen);
            // With Bank gone, Github is row 0 and the next record is Mail, which keeps the edited
            // user name.
            Do(() => Device.Tap("rightArrowImageButton"));
            Assert.Contains("\"User name\" | \"anna.new\"", Screen);
        }

        [Fact]
        public void TheKeyButtonGeneratesAPasswordOfTheChosenLengthAndModeIntoTheField()
        {
            Start();
            LogIn(PRIVATE, "pw1");
            Do(() => Device.PickRow("list", PASSWORDS));
            // Row 0 is Bank, whose password is pin-4711.
            Do(() => Device.PickRow("list", 0));
            Do(() => Device.Tap("editImageButton"));

            Do(() => Device.Tap("<ic_vpn_key_black_36dp>"));
            // Opening the generator first shows the field's current password.
            Assert.Equal("pin-4711", Text("Password"));
            Do(() => Device.Type("Length: 8", "19"));
            Do(() => Device.Tap("<ic_action_refresh>"));
            string text = Text("Password");
            // With 19 typed into the length field, the generated password must have 20 characters;
            // the default mode gives letters only.
            Assert.Equal(20, text.Length);
            Assert.True(text.All(char.IsLetter), text);
            // Picking row 0 of the mode list switches the generator to digits.
            Do(() => Device.PickRow("Text", 0));
            Do(() => Device.Tap("<ic_action_refresh>"));
            string digits = Text("Password");
            Assert.Equal(20, digits.Length);
            Assert.True(digits.All(char.IsDigit), digits);

            Do(() => Device.Tap("FormOKButton"));
            // The first OK copies the generated text into the form's field and the second saves
            // the record, so the preview shows the same digits.
            Assert.Equal(digits, Text("Password"));
            Do(() => Device.Tap("FormOKButton"));
            Assert.Contains("\"Password\" | \"" + digits + "\"", Screen);
        }

        [Fact]
        public void TheKeyButtonKeepsToTheCharsetOfAFieldWithNoLengthLimit()
        {
            Start();
            // The user's schema in place of the keychain's passwords schema: capitals only, no length limit.
            string schemas = Directory.CreateDirectory(Path.Combine(Galvira.AppBase.App.Singleton.AppDataPath, "Schemas")).FullName;
            // The file is written after Start but before the login, so opening the keychain picks
            // up this schema. MaxLength 0 leaves the length unlimited, and Charset holds only the
            // letters A to H.
            File.WriteAllText(Path.Combine(schemas, "Passwords.xml"), "<WalletSchema><GUID>4b435348-0000-0000-0000-000000000005</GUID>"
                + "<Name>Password</Name><IsKeychainSchema>true</IsKeychainSchema><Fields><Field><ColName>password</ColName>"
                + "<Caption>password</Caption><Type>Password</Type><MaxLength>0</MaxLength><Charset>ABCDEFGH</Charset></Field></Fields></WalletSchema>");
            LogIn(PRIVATE, "pw1");
            Do(() => Device.PickRow("list", PASSWORDS));
            Do(() => Device.PickRow("list", 0));
            Do(() => Device.Tap("editImageButton"));

            Do(() => Device.Tap("<ic_vpn_key_black_36dp>"));
            Do(() => Device.Tap("<ic_action_refresh>"));
            string text = Text("Password");
            // Without a length limit from the field the generator gives 8 characters, each from
            // the field's charset.
            Assert.Equal(8, text.Length);
            Assert.True(text.All(c => "ABCDEFGH".Contains(c)), text);
        }
    }
}
