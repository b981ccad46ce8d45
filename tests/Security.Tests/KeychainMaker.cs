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
            var typed = new List<(GenericEntry.EntryType, string, Dictionary<string, string>)>();
            foreach (var (title, data) in entries)
                typed.Add((GenericEntry.EntryType.Password, title, data));
            return MakeTyped(folder, name, password, typed.ToArray());
        }

        /// <summary>As Make, with each entry's type given.</summary>
        public static string MakeTyped(string folder, string name, string password, params (GenericEntry.EntryType type, string title, Dictionary<string, string> data)[] entries)
        {
            return KeychainFiles.Make(folder, name, password, entries);
        }

        /// <summary>Marks the keychain's header as a 2FA keychain (container flags bits 0-1 = 2).</summary>
        public static void MarkTwoFactor(string spmPath)
        {
            using FileStream file = new FileStream(spmPath, FileMode.Open, FileAccess.ReadWrite);
            file.Position = 4;
            file.Write(System.BitConverter.GetBytes(2), 0, 4);
        }

        /// <summary>Opens the keychain &lt;name&gt;.spm of the folder with the password (no entries with a wrong one).</summary>
        public static Keychain Open(string folder, string name, string password)
        {
            Keychain keychain = new Keychain();
            keychain.Create();
            keychain.FullPath = Path.Combine(folder, name + ".spm");
            keychain.SetPassword(password);
            keychain.Open();
            return keychain;
        }

        public static Dictionary<string, string> Login(string user, string password, string url = "")
        {
            return new Dictionary<string, string> { { "username", user }, { "password", password }, { "url", url } };
        }
    }
}
