using System;
using System.IO;
using System.Linq;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
    public class KeychainTests : IDisposable
    {
        private readonly string m_folder = Directory.CreateTempSubdirectory("keychain").FullName;

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        private Keychain Reopen(string password)
        {
            Keychain keychain = new Keychain();
            keychain.Create();
            keychain.FullPath = Path.Combine(m_folder, "Vault.spm");
            keychain.SetPassword(password);
            return keychain;
        }

        [Fact]
        public void SavedKeychainReopensWithItsPasswordAndRefusesAnother()
        {
            KeychainMaker.Make(m_folder, "Vault", "correct horse",
                ("Mail", KeychainMaker.Login("anna", "s3cret", "https://mail.example")),
                ("Bank", KeychainMaker.Login("anna.b", "pin-4711")));

            Assert.Equal(2, Directory.GetFiles(m_folder, "Vault_*.spe").Length);

            Keychain keychain = Reopen("correct horse");
            Assert.True(keychain.CheckPassword());
            Assert.Equal(0, keychain.Open());
            Assert.Equal(new[] { "Bank", "Mail" }, keychain.Entries.Values.Select(e => e.Title).OrderBy(t => t));
            Assert.Equal("s3cret", keychain.GetEntry("Mail").GetData("password"));
            Assert.Equal("https://mail.example", keychain.GetEntry("Mail").GetData("url"));
            keychain.Close();

            Keychain wrong = Reopen("wrong horse");
            Assert.False(wrong.CheckPassword());
            Assert.NotEqual(0, wrong.Open());
            Assert.Empty(wrong.Entries);
        }
    }
}
