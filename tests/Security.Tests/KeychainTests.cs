/*
 * Works on keychain files without the device: saving and reopening a keychain with its password,
 * reading an older container format back after a password change, and keeping an attachment's
 * source file when the attachment cannot be opened. Each test gets its own temporary folder,
 * removed in Dispose. Reopen and Container only set up an object pointing at a file; the tests
 * then call CheckPassword, Prefetch or Open themselves to read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
    public class KeychainTests : IDisposable
    {
        /// <summary>
        /// A new folder is made for each test, because xUnit creates a new instance of the class
        /// for every test.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory("keychain").FullName;

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Points a fresh keychain at Vault.spm with a password but reads nothing; CheckPassword or
        /// Open does the reading.
        /// </summary>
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

            // Each entry is stored in its own Vault_*.spe file beside the .spm file.
            Assert.Equal(2, Directory.GetFiles(m_folder, "Vault_*.spe").Length);

            Keychain keychain = Reopen("correct horse");
            Assert.True(keychain.CheckPassword());
            Assert.Equal(0, keychain.Open());
            // Titles are sorted before comparing, so the order of the Entries dictionary does not
            // matter.
            Assert.Equal(new[] { "Bank", "Mail" }, keychain.Entries.Values.Select(e => e.Title).OrderBy(t => t));
            Assert.Equal("s3cret", keychain.GetEntry("Mail").GetData("password"));
            Assert.Equal("https://mail.example", keychain.GetEntry("Mail").GetData("url"));
            keychain.Close();

            Keychain wrong = Reopen("wrong horse");
            Assert.False(wrong.CheckPassword());
            // A wrong password gives a non-zero result from Open and loads no entries.
            Assert.NotEqual(0, wrong.Open());
            Assert.Empty(wrong.Entries);
        }

        /// <summary>
        /// Makes a container bound to a path without reading the file.
        /// </summary>
        private static EncryptedContainer Container(string path)
        {
            EncryptedContainer container = new EncryptedContainer();
            container.Create();
            container.Path = path;
            return container;
        }

        [Fact]
        public void AnOlderContainerReadsBackAfterAPasswordChange()
        {
            byte[] password = Encoding.UTF8.GetBytes("old"), data = Encoding.UTF8.GetBytes("{\"Title\":\"Mail\"}");
            string path = Path.Combine(m_folder, "Vault_old.spe");
            Container(path).Reset();    // nothing set or read yet

            // A file of the older EC02 format (key derived with SHA-1): the container writes the format of the header it read.
            EncryptedContainer container = Container(path);
            container.SetPassword(password);
            container.SetData(data, data.Length);
            container.Save();
            byte[] file = File.ReadAllBytes(path);
            // The fourth header byte is changed in place on a file just saved in the current
            // format.
            file[3] = (byte)'2';
            File.WriteAllBytes(path, file);
            container = Container(path);
            container.SetPassword(password);
            // Prefetch reads the changed header, so the following Save writes the older format
            // again.
            container.Prefetch();
            container.SetData(data, data.Length);
            container.Save();

            container = Container(path);
            container.Prefetch();
            container.SetPassword(password);
            Assert.Equal(0, container.Open());
            // Open must come first; ChangePassword returns 0 when the container was rewritten
            // under the new password.
            Assert.Equal(0, container.ChangePassword(Encoding.UTF8.GetBytes("new")));

            container = Container(path);
            container.Prefetch();
            container.SetPassword("new");    // given as text
            Assert.Equal(0, container.Open());
            // The data written before the password change reads back byte for byte.
            Assert.Equal(data, container.GetData());
        }

        [Fact]
        public void AnAttachmentThatCannotBeOpenedIsNotDropped()
        {
            KeychainMaker.Make(m_folder, "Vault", "pw", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            Keychain keychain = Reopen("pw");
            keychain.Open();
            Keychain.GenericEntry mail = keychain.GetEntry("Mail");
            string letter = Path.Combine(m_folder, "letter.txt");
            File.WriteAllText(letter, "first");
            // The letter is changed after attaching, so the later check can tell the file on disk
            // apart from its attached content.
            mail.AttachFile(letter);
            File.WriteAllText(letter, "second");

            // The attachment file did not come along (e.g. from another phone).
            File.Delete(Path.Combine(m_folder, mail.Guid + ".bin"));
            Assert.Null(mail.OpenAttachment());
            mail.DropAttachment();
            // Dropping an attachment that could not be opened leaves the user's file, with its
            // later content, untouched.
            Assert.Equal("second", File.ReadAllText(letter));
        }
    }
}
