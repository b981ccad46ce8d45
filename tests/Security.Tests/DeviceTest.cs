using System;
using System.Collections.Generic;
using System.IO;
using AndroidHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>Runs the app on the device stand-in with its own data folder.</summary>
    public abstract class DeviceTest : IDisposable
    {
        protected readonly string DataDir = Directory.CreateTempSubdirectory("device").FullName;

        /// <summary>The app's documents folder (GetExternalFilesDir), where keychains live.</summary>
        protected string Documents => Directory.CreateDirectory(Path.Combine(DataDir, "files")).FullName;

        protected void Start(bool storageMounted = true, IDictionary<string, string> prefs = null)
        {
            Device.Start(typeof(Galvira.StartActivity).Assembly, DataDir, storageMounted, prefs);
            // Without the local cloud server the phone has no network, so nothing calls a real host.
            Device.NetworkAvailable = prefs != null && prefs.ContainsKey("CloudServer");
            Device.Idle();
        }

        protected static void Do(Action action)
        {
            action();
            Device.Idle();
        }

        protected static string Screen => Device.Dump();

        /// <summary>Picks the keychain of the start list's row and opens it with its master password.</summary>
        protected static void LogIn(int row, string password)
        {
            Do(() => Device.PickRow("list", row));
            EnterPassword(password);
        }

        /// <summary>
        /// Types the master password on the login screen (which comes only after an outdated keychain is pulled
        /// from the cloud) and waits until the keychain shows its folders.
        /// </summary>
        protected static void EnterPassword(string password)
        {
            Device.WaitFor(() => Device.Find("PasswordEditText") != null);
            Device.Type("PasswordEditText", password);
            Device.Tap("OKButton");
            Device.WaitFor(() => Device.TopActivity is Galvira.BotWallet.MainActivity);
            Device.Idle();
        }

        public virtual void Dispose()
        {
            Device.Stop();
            Directory.Delete(DataDir, true);
        }
    }
}
