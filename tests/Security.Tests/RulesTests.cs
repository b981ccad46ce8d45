using System;
using System.IO;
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
            byte[] copy = File.ReadAllBytes(file);
            keychain.DeleteEntry(mail);
            keychain.Close();

            // A sync brings the old entry file back: the header's deleted list removes it again.
            File.WriteAllBytes(file, copy);
            keychain = Open("pw");

            Assert.Null(keychain.GetEntry("Mail"));
            Assert.NotNull(keychain.GetEntry("Bank"));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void AfterAMasterPasswordChangeTheEntriesOpenWithTheNewPasswordOnly()
        {
            KeychainMaker.Make(m_folder, "Vault", "old", ("Mail", KeychainMaker.Login("anna", "1")));
            Keychain keychain = Open("old");
            Assert.Equal(0, keychain.ChangePassword("new"));
            keychain.Close();

            Assert.Null(Open("old").GetEntry("Mail"));
            Assert.Equal("1", Open("new").GetEntry("Mail").GetData("password"));
        }

        private Keychain Open(string password) => KeychainMaker.Open(m_folder, "Vault", password);

        [Fact]
        public void ADamagedWalletFileIsReportedAndNotOpened()
        {
            string path = Path.Combine(m_folder, "Travel.wlt");
            SubFile file = new SubFile();
            Assert.Equal(SubFileResult.Ok, file.Create(path, 512, "pw", 0, Guid.NewGuid(), SubFileSecurityFlags.None, SubFileCipher.Serpent20));
            using (Stream stream = file.RootDir.CreateEntry("_Folders", SubDirEntryFlags.Encrypted).OpenWrite())
                stream.Write(new byte[100], 0, 100);
            file.Close();

            byte[] bytes = File.ReadAllBytes(path);
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(path, bytes);
            Assert.Equal(SubFileResult.FileChecksum, new SubFile().Select(path, out _));

            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            Assert.Equal(SubFileResult.PackageCorrupt, new SubFile().Select(path, out _));
        }

        [Theory]
        [InlineData("12345678", PasswordRating.Weak)]
        [InlineData("abcdefghij", PasswordRating.Weak)]
        [InlineData("abcdefghijk", PasswordRating.Medium)]
        [InlineData("abcdefGHIJ12", PasswordRating.Strong)]
        [InlineData("abcdefGHIJ12!?", PasswordRating.VeryStrong)]
        public void APasswordIsRatedByItsWidestCharacterClassAndLength(string password, PasswordRating rating)
        {
            Assert.Equal(rating, PasswordGenerator.GetRating(PasswordGenerator.GetStrength(password)));
        }
    }
}
