/*
 * Checks the rules the keychain jobs depend on: entries deleted before a sync stay deleted, entry
 * files follow a master-password change, a damaged wallet file is reported, the shipped manifest
 * loads only unchanged, a user schema round-trips and saves its copy elsewhere, and passwords are
 * rated by character classes and length. Keychain tests build files with KeychainMaker in a
 * per-test temporary folder deleted in Dispose, and reopen them through Open.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Galvira.AppBase;
using Galvira.BranoRel.Model;
using Galvira.SubFileSystem;
using Galvira.Util;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
    /// <summary>Rules that the jobs rest on, one group a part.</summary>
    public class RulesTests : IDisposable
    {
        private readonly string m_folder = Directory.CreateTempSubdirectory("rules").FullName;

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void ADeletedKeychainEntryStaysDeletedWhenItsFileComesBack()
        {
            KeychainMaker.Make(m_folder, "Vault", "pw", ("Mail", KeychainMaker.Login("anna", "1")), ("Bank", KeychainMaker.Login("anna", "2")));
            Keychain keychain = Open("pw");
            Keychain.GenericEntry mail = keychain.GetEntry("Mail");
            string file = Path.Combine(m_folder, "Vault_" + mail.Guid + ".spe");
            // The entry file's bytes are kept before the delete so the same file can be put back
            // afterwards.
            byte[] copy = File.ReadAllBytes(file);
            keychain.DeleteEntry(mail);
            keychain.Close();

            // A sync brings the old entry file back: the header's deleted list removes it again.
            File.WriteAllBytes(file, copy);
            keychain = Open("pw");

            Assert.Null(keychain.GetEntry("Mail"));
            Assert.NotNull(keychain.GetEntry("Bank"));
            // Opening does more than hide the entry: it deletes the returned file from disk again.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void AfterAMasterPasswordChangeTheEntriesOpenWithTheNewPasswordOnly()
        {
            KeychainMaker.Make(m_folder, "Vault", "old", ("Mail", KeychainMaker.Login("anna", "1")));
            Keychain keychain = Open("old");
            // ChangePassword returns 0 when the keychain and its entries were rewritten.
            Assert.Equal(0, keychain.ChangePassword("new"));
            keychain.Close();

            // With the old password the entry no longer opens and GetEntry gives null.
            Assert.Null(Open("old").GetEntry("Mail"));
            Assert.Equal("1", Open("new").GetEntry("Mail").GetData("password"));
        }

        /// <summary>
        /// Each call opens Vault in the test folder anew; the opened keychains are not closed.
        /// </summary>
        private Keychain Open(string password) => KeychainMaker.Open(m_folder, "Vault", password);

        [Fact]
        public void ADamagedWalletFileIsReportedAndNotOpened()
        {
            string path = Path.Combine(m_folder, "Travel.wlt");
            SubFile file = new SubFile();
            // Builds a small encrypted wallet with one encrypted entry of 100 zero bytes before
            // damaging it.
            Assert.Equal(SubFileResult.Ok, file.Create(path, 512, "pw", 0, Guid.NewGuid(), SubFileSecurityFlags.None, SubFileCipher.Serpent20));
            using (Stream stream = file.RootDir.CreateEntry("_Folders", SubDirEntryFlags.Encrypted).OpenWrite())
                stream.Write(new byte[100], 0, 100);
            file.Close();

            byte[] bytes = File.ReadAllBytes(path);
            // Flipping every bit of a byte in the middle of the file must be caught as a checksum
            // error.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(path, bytes);
            Assert.Equal(SubFileResult.FileChecksum, new SubFile().Select(path, out _));

            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // A file of three bytes cannot even be read as a package and gets its own result.
            Assert.Equal(SubFileResult.PackageCorrupt, new SubFile().Select(path, out _));
        }

        /// <summary>
        /// Returns the reader so that the caller decides whether to call EnforceHash after the
        /// manifest is read.
        /// </summary>
        private static AppXmlReader ReadManifest(string xml, AppManifest manifest)
        {
            AppXmlReader reader = new AppXmlReader(new MemoryStream(Encoding.UTF8.GetBytes(xml)), new byte[16]);
            manifest.ReadManifestXml(reader);
            return reader;
        }

        [Fact]
        public void TheAppManifestLoadsOnlyAsShippedAndKeepsItsAboutText()
        {
            string shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Manifest.xml"));
            ReadManifest(shipped, new AppManifest()).EnforceHash();
            // Replacing the word "encrypted" in the text changes the hashed content, so
            // EnforceHash throws.
            Assert.Throws<XmlException>(() => ReadManifest(shipped.Replace("encrypted", "plain"), new AppManifest()).EnforceHash());

            // A block of the phone's language that translates only some texts keeps the others.
            AppManifest manifest = new AppManifest();
            // The language block uses the current UI language and translates only the shop link
            // text.
            string localized = "<Localized Lang=\"" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + "\"><AppShopLinkBodyText>Shop</AppShopLinkBodyText></Localized>";
            // EnforceHash is not called here, so the inserted block is read without a hash check.
            ReadManifest(shipped.Replace("<Hash>", localized + "<Hash>"), manifest);
            // The about text, which the block does not translate, keeps its shipped value.
            Assert.Equal("Security keeps your passwords in encrypted keychains.", manifest.AppAbout);
        }

        [Fact]
        public void AUserSchemaKeepsItsFieldsAndACopyOfItSavesElsewhere()
        {
            WalletSchema schema = new WalletSchema { Name = "Club" };
            schema.Fields.Add(new WalletSchemaField(schema) { ColName = "Level", Caption = "Level", Type = WalletFieldType.Choice });
            schema.Fields.Add(new WalletSchemaField(schema) { ColName = "Member", Caption = "Member", Type = WalletFieldType.Token, MinLength = 4, MaxLength = 8 });
            string file = Path.Combine(m_folder, "Club.xml");
            schema.SaveAs(file);

            WalletSchema read = WalletSchema.Load(file);
            // A choice field saved without choices reads back with an empty list, not null.
            Assert.Empty(((WalletSchemaField)read.Fields[0]).Choices);
            Assert.Equal((4, 8), (((WalletSchemaField)read.Fields[1]).MinLength, ((WalletSchemaField)read.Fields[1]).MaxLength));

            WalletSchema copy = read.Copy();
            copy.Name = "Club 2";
            // The copy saves under its own name, so the original file still holds the name Club.
            copy.Save();
            Assert.Equal("Club", WalletSchema.Load(file).Name);
        }

        [Theory]
        [InlineData("12345678", PasswordRating.Weak)]
        [InlineData("abcdefghij", PasswordRating.Weak)]
        [InlineData("abcdefghijk", PasswordRating.Medium)]
        [InlineData("abcdefGHIJ12", PasswordRating.Strong)]
        [InlineData("abcdefGHIJ12!?", PasswordRating.VeryStrong)]
        public void APasswordIsRatedByItsWidestCharacterClassAndLength(string password, PasswordRating rating)
        {
            // GetStrength turns the text into a number and GetRating maps that number to a rating.
            // In these cases 10 lower-case letters rate Weak and 11 Medium; mixing cases and
            // digits gives Strong, and adding symbols VeryStrong.
            Assert.Equal(rating, PasswordGenerator.GetRating(PasswordGenerator.GetStrength(password)));
        }
    }
}
