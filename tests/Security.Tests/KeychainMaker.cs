using System.Collections.Generic;
using System.IO;
using Quatetec.Encryption;
using static Quatetec.Encryption.Keychain;

namespace Security.Tests
{
    /// <summary>Makes keychain files with the project's own Keychain class, as the tests' data.</summary>
    public static class KeychainMaker
    {
        public static string Make(string folder, string name, string password, params (string title, Dictionary<string, string> data)[] entries)
        {
            Keychain keychain = new Keychain();
            keychain.Create();
            keychain.FullPath = Path.Combine(folder, name + ".spm");
            HeaderEntry header = keychain.GetHeader();
            byte[] derived = header._DerivePassword(System.Text.Encoding.UTF8.GetBytes(password), header.Salt, header.Rounds);
            header.SetPassword(derived);
            keychain.GetInfoCache().SetPassword(derived);
            header.Save(true);
            keychain.GetInfoCache().Save(true);
            foreach (var (title, data) in entries)
            {
                PasswordEntry entry = new PasswordEntry();
                entry.Title = title;
                foreach (var pair in data)
                    entry.SetData(pair.Key, pair.Value);
                keychain.AttachEntry(entry);
                entry.Save(true);
            }
            return keychain.FullPath;
        }

        public static Dictionary<string, string> Login(string user, string password, string url = "")
        {
            return new Dictionary<string, string> { { "username", user }, { "password", password }, { "url", url } };
        }
    }
}
