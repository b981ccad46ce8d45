using System;
using System.IO;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.BranoRel.Model;
using Galvira.SubFileSystem;
using Galvira.Util;

namespace Galvira
{
	/// <summary>
	/// What the app's screens share while the process lives: the wallet list manager, the running
	/// StartActivity, the open keychain and the UI state of the open wallet or keychain. It also
	/// builds and drops the model of a .wlt wallet when WalletInfo opens, creates or closes one.
	/// </summary>
	internal static class Main
	{
		/// <summary>
		/// The SubFileSystem file type of a wallet (.wlt) file.
		/// </summary>
		public static readonly Guid WALLETTYPEGUID = new Guid("5e0b2a1c-7d3f-4c8e-9a61-2f4b8d0c6e17");

		private static string g_sHistoryFolderPath;
		private static string g_sUserSchemasPath;
		private static string g_sUserIconsPath;

		public static WalletManager WalletManager { get; set; }

		/// <summary>
		/// The UI state of the open wallet or keychain; null while none is open.
		/// </summary>
		public static MainState MainState { get; set; }

		/// <summary>
		/// The keychain opened last. It stays set after the keychain is closed, so the login
		/// screen can offer it again; IsKeychainOpen tells whether it is open.
		/// </summary>
		public static Quatetec.KeychainInfo KeychainInfo { get; set; }

		public static Android.App.Activity StartActivity { get; set; }

		/// <summary>
		/// Called by StartActivity once App.Singleton exists. Sets the folders the wallet model
		/// keeps outside the wallet file: the visit history (local app data) and the user's
		/// schemas and icons (app data). Shared state from an earlier StartActivity is kept.
		/// </summary>
		public static void InitMain()
		{
			if (g_sHistoryFolderPath == null)
			{
				g_sHistoryFolderPath = Path.Combine(App.Singleton.LocalAppDataPath, "History");
				Directory.CreateDirectory(g_sHistoryFolderPath);
				g_sUserSchemasPath = Path.Combine(App.Singleton.AppDataPath, "Schemas");
				g_sUserIconsPath = Path.Combine(App.Singleton.AppDataPath, "Icons");
			}
		}

		/// <summary>
		/// True while a keychain is open: KeychainInfo is set, its keychain is loaded and the
		/// shown wallet is that keychain's model.
		/// </summary>
		public static bool IsKeychainOpen()
		{
			Quatetec.KeychainInfo aKeychainInfo = KeychainInfo;
			MainState aMainState = MainState;
			return aKeychainInfo != null &&
				aKeychainInfo.Keychain != null &&
				aMainState != null &&
				aMainState.CurrentWallet is Quatetec.KeychainWallet;
		}

		/// <summary>
		/// Builds the model of a newly created wallet file: root folder, the default folders of
		/// the schemas, and the UI state on its root.
		/// </summary>
		public static void CreateModel(SubFile aSubFile)
		{
			Wallet aWallet = Wallet.CreateWallet(NewModel(), aSubFile, Txt.Get("Wallet_RootFolderName"));
			aWallet.CreateDefaultContent();
			MainState = new MainState(aWallet);
		}

		/// <summary>
		/// Loads the model of an opened wallet file and sets the UI state on its root.
		/// </summary>
		public static void OpenModel(SubFile aSubFile)
		{
			Wallet aWallet = Wallet.OpenWallet(NewModel(), aSubFile);
			MainState = new MainState(aWallet);
		}

		/// <summary>
		/// Writes pending folder changes into the wallet file before it is closed and drops the
		/// model and UI state. With expunge, the dropped (decrypted) objects are collected right away.
		/// </summary>
		public static void CloseModel(SubFile aSubFile, bool fExpunge)
		{
			MainState aMainState = MainState;
			Wallet aWallet = aMainState?.CurrentWallet;
			if (aWallet == null || aWallet.SubFile != aSubFile)
			{
				return;
			}

			aWallet.FlushFolders();
			MainState = null;
			aMainState.Dispose();
			aWallet.Model.Dispose();

			if (fExpunge)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}

		internal static WalletModel NewModel()
		{
			InitMain();
			return new WalletModel(App.Singleton.AppPath, g_sHistoryFolderPath, g_sUserSchemasPath, g_sUserIconsPath);
		}
	}
}
