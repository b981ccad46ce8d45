/*
 * Holds one process-wide instance that gathers the running assembly's identity, the Manifest.xml
 * asset, and lazily built settings, logging, data paths and images. One of the two
 * CreateAppSingleton overloads must run first. It builds the instance and then loads and checks
 * the manifest. The lazy properties other than MyDocumentsPath read that manifest, for example its
 * publisher and base name, on first use and cache the result in a field. A fixed static list of
 * Feature values decides what IsFeatureAllowed reports.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using Android.Content;
using Android.Content.Res;

namespace Galvira.AppBase
{
	// Central application support
	// -- singleton, access through App.Singleton
	// -- normally created at Main() level for the application

#pragma warning disable CA2211 // Non-constant fields should not be visible
    internal class App {
		/// <summary>
		/// Features that may be gated; IsFeatureAllowed returns true only for the values listed in
		/// _pinned.
		/// </summary>
		public enum Feature
		{
			CreateKeychain,
			DeleteKeychain,
			DeleteKeychainFromCloud,
			RenameKeychain,
			ChangeKeychainPassword,
			ConnectCloud,
			ManualPushKeychain,
			ManualPullKeychain,

			CreateFolder,
			DeleteFolder,
			RenameFolder,

			EditEntry,
			DeleteEntry,
			CreateEntry,
		}
        /// <summary>
        /// Assigned once, by whichever CreateAppSingleton runs first; Singleton returns null until
        /// then.
        /// </summary>
        private static App g_aSingleton;

		private Assembly m_aAssembly;
		private AssemblyName m_aAssemblyName;
		/// <summary>
		/// Starts as the assembly name and is replaced by the manifest's AppFullName in
		/// _LoadManifest.
		/// </summary>
		private string  m_sCaption;

		private String	m_sAppPath;		// path we are running from
		private String	m_sAppExeName;	// our .exe name (e.g. MyApp.exe)

        private AppManifest m_aManifest;
		private Icon	m_aAppIcon;
		private Bitmap	m_aAppLogo;

		private AppSettings m_aSettings;
		private AppLogging  m_aLogging;

		/// <summary>
		/// Builds the instance only on the first call; later calls return the existing one and
		/// ignore their arguments, and vsArgs is not stored.
		/// </summary>
		public static App CreateAppSingleton(String[] vsArgs)
		{
			if (g_aSingleton == null)
			{
				g_aSingleton = new App(vsArgs);
				g_aSingleton._LoadManifest();
			}

			return g_aSingleton;
		}

		/// <summary>
		/// When the assembly Location is null or empty, AppPath and AppExeName stay null.
		/// </summary>
		private App(String[] vsArgs)
		{
			m_aAssembly = Assembly.GetExecutingAssembly();
			m_aAssemblyName = m_aAssembly.GetName();
			m_sCaption = m_aAssemblyName.Name;

			String sAssemblyPath = m_aAssembly.Location;
			if (sAssemblyPath != null && sAssemblyPath != "")
			{
				m_sAppPath = Path.GetDirectoryName(sAssemblyPath);
				m_sAppExeName = Path.GetFileName(sAssemblyPath);
			}
		}
		public static App CreateAppSingleton(Android.Content.Context aContext)
		{
			if (App.g_aSingleton == null)
			{
				// g_aSingleton is assigned before _LoadManifest runs, so if the manifest check
				// throws, the exception reaches the caller with the field already set.
				App.g_aSingleton = new App(aContext);
                App.g_aSingleton._LoadManifest();
			}

			return App.g_aSingleton;
		}

		/// <summary>
		/// Keeps the Context for OpenAsset, CreateSettings and _GetMyDocumentsPath. Only the exe
		/// name is taken from Location, so m_sAppPath stays null. If Location is empty, the exe
		/// name stays null and the name check in _LoadManifest fails against any manifest name.
		/// </summary>
		private App(Android.Content.Context aAndroidContext)
		{
			m_aAndroidContext = aAndroidContext;

			m_aAssembly = Assembly.GetExecutingAssembly();
			m_aAssemblyName = m_aAssembly.GetName();
			m_sCaption = m_aAssemblyName.Name;

			String sAssemblyPath = m_aAssembly.Location;
			if (sAssemblyPath != null && sAssemblyPath != "")
			{
				m_sAppExeName = Path.GetFileName(sAssemblyPath);
			}
		}

		public static App Singleton
		{
			get
			{
				return g_aSingleton;
			}
		}

		public Assembly	Assembly
		{
			get
			{
				return m_aAssembly;
			}
		}

		public AssemblyName AssemblyName
		{
			get
			{
				return m_aAssemblyName;
			}
		}

		public string AssemblyDirectory
		{
			get
			{
				// Percent escapes in the code base URI, such as %20, are turned back into plain
				// characters before the directory is taken.
				string codeBase = m_aAssembly.CodeBase;
				UriBuilder uri = new UriBuilder(codeBase);
				string path = Uri.UnescapeDataString(uri.Path);
				return Path.GetDirectoryName(path);
			}
		}

		public String Caption
		{
			get
			{
				return m_sCaption;
			}
		}

		public String AppBuild
		{
			get
			{
				return m_aAssemblyName.VersionCompatibility.ToString();
			}
		}

		public int AppBuildNumber
		{
			get
			{
				return m_aAssemblyName.Version.Revision;
			}
		}

		public String AppPath
		{
			get
			{
				return m_sAppPath;
			}
		}

		public String AppExeName
		{
			get
			{
				return m_sAppExeName;
			}
		}

		/// <summary>
		/// m_fAppRoaming is copied from the manifest in _LoadManifest, and m_fAppU3 is set to false
		/// there.
		/// </summary>
		bool m_fAppRoaming;
		bool m_fAppU3;

		public bool	AppRoaming
		{
			get
			{
				return m_fAppRoaming;
			}
		}

		public bool AppU3
		{
			get
			{
				return m_fAppU3;
			}
		}

		String m_sAppDataPath;
		String m_sLocalAppDataPath;

		public String AppDataPath
		{
			get
			{
				// The first call builds <ApplicationData>/<publisher>/<base name> and creates that
				// directory. An exception from the lookup or from directory creation is swallowed.
				// The field is assigned before the directory step, so a failed creation still
				// leaves the path cached.
				if (m_sAppDataPath == null)
				{
					try
					{
						m_sAppDataPath = _GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData);
						// Logging reads AppDataPath when it is created. Because the empty value is
						// already stored when Message is reached, that nested read returns it at
						// once instead of recursing. Later calls return the cached empty string
						// rather than null.
						if (m_sAppDataPath == null || m_sAppDataPath == "")
						{
							this.Logging.Message("No AppDataPath!");
							return null;
						}

						if (!Directory.Exists(m_sAppDataPath))
						{
							Directory.CreateDirectory(m_sAppDataPath);
						}
					}
					catch (Exception)
					{
					}
				}

				return m_sAppDataPath;
			}
		}

		/// <summary>
		/// Same layout as AppDataPath under LocalApplicationData, but without a try block, so
		/// directory creation errors reach the caller.
		/// </summary>
		public String LocalAppDataPath
		{
			get
			{
				if (m_sLocalAppDataPath == null)
				{
					m_sLocalAppDataPath = _GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData);
					if (m_sLocalAppDataPath == null || m_sLocalAppDataPath == "")
					{
						this.Logging.Message("No LocalAppDataPath!");
						return null;
					}

					if (!Directory.Exists(m_sLocalAppDataPath))
					{
						Directory.CreateDirectory(m_sLocalAppDataPath);
					}
				}

				return m_sLocalAppDataPath;
			}
		}

		String m_sMyDocumentsPath;
        private Context m_aAndroidContext;

        public String MyDocumentsPath
		{
			get
			{
				// A null result is cached as an empty string, so the lookup runs once and callers
				// never receive null.
				if (m_sMyDocumentsPath == null)
				{
					m_sMyDocumentsPath = _GetMyDocumentsPath();
					if (m_sMyDocumentsPath == null)
					{
						m_sMyDocumentsPath = "";
					}
				}

				return m_sMyDocumentsPath;
			}
		}

        /// <summary>
        /// Any exception yields null, which LoadManifestXml and WalletSchemas test for; the caller
        /// owns the returned stream and must close it.
        /// </summary>
        public Stream OpenAsset(String sAssetName)
        {
            try
            {
                AssetManager assets = m_aAndroidContext.Assets;
                return assets.Open(sAssetName);
            }
            catch
            {
                return null;
            }
        }

		public AppManifest Manifest
		{
			get
			{
				return m_aManifest;
			}
		}

		public Icon AppIcon
		{
			get
			{
				// Resolves the manifest's AppIcon relative to m_sAppPath. Any failure, an unset
				// name or a missing file falls back to SystemIcons.Application, so once read the
				// property is non-null.
				if (m_aAppIcon == null)
				{
					try
					{
						String sAppIconPath = m_aManifest.AppIcon;
						if (sAppIconPath != null && sAppIconPath != "")
						{
							String sIconPath = Path.Combine(m_sAppPath, sAppIconPath);
							if (File.Exists(sIconPath))
							{
								m_aAppIcon = new Icon(sIconPath);
							}
						}
					}
					catch
					{
					}

					if (m_aAppIcon == null)
					{
						m_aAppIcon = SystemIcons.Application;
					}
				}

				return m_aAppIcon;
			}
		}

		public Bitmap AppLogo
		{
			get
			{
				// Unlike AppIcon there is no fallback: it stays null when the logo is unset,
				// missing or unreadable, and the load is retried on every access.
				if (m_aAppLogo == null)
				{
					try
					{
						String sAppLogoPath = m_aManifest.AppLogo;
						if (sAppLogoPath != null && sAppLogoPath != "")
						{
							String sLogoPath = Path.Combine(m_sAppPath, sAppLogoPath);
							if (File.Exists(sLogoPath))
							{
								m_aAppLogo = new Bitmap(sLogoPath);
							}
						}
					}
					catch
					{
					}
				}

				return m_aAppLogo;
			}
		}

		public AppSettings Settings
		{
			get
			{
				if (m_aSettings == null)
				{
					// CreateSettings uses only the Android Context, so the publisher, base name
					// and file name passed here do not affect where values are stored.
					m_aSettings = CreateSettings(m_aManifest.AppPublisher, m_aManifest.AppBaseName,
						"Settings.xml");
				}

				return m_aSettings;
			}
		}

		public AppSettings CreateSettings(String sPublisher, String sBaseName, String sFileName)
		{
			return new AppSettingsAndroid(m_aAndroidContext);
		}

		public void FlushSettings()
		{
			// Does nothing when Settings was never read.
			if (m_aSettings != null)
			{
				m_aSettings.Flush();
			}
		}

		public AppLogging Logging
		{
			get
			{
				if (m_aLogging == null)
				{
					// The log file is named after the manifest base name inside AppDataPath; this
					// first access may create that directory.
					m_aLogging = new AppLogging(AppDataPath, m_aManifest.AppBaseName);
				}

				return m_aLogging;
			}
		}

		// -------------------------------) APP LICENSE (-------------------------------

		public static string OwnerName
		{
			get
			{
			    return null;
            }
		}
		
		public static string OwnerEmail
		{
			get
			{
			    return null;
			}
		}

		// Language (for non-assembly resources)

		string m_sLanguage = "";

		public string Language
		{
			get
			{
				return m_sLanguage;
			}
			set
			{
				m_sLanguage = value;
			}
		}

		// Helpers

		private void _LoadManifest()
		{
			// Runs right after construction and throws ApplicationException when Manifest.xml
			// cannot be read or its hash check fails.
			m_aManifest = new AppManifest();
			if (!m_aManifest.LoadManifestXml(this))
			{
				throw new ApplicationException("Failed to load Manifest.xml!");
			}

			// Case-insensitive, so "myapp.dll" matches a manifest AppExeName of "MyApp.dll"; any
			// other difference aborts start-up.
			if (String.Compare(m_sAppExeName, m_aManifest.AppExeName, true) != 0)
			{
				throw new ApplicationException("Manifest.xml file does not match executable!");
			}

			m_sCaption = m_aManifest.AppFullName;
			m_fAppRoaming = m_aManifest.AppRoaming;
			m_fAppU3 = false;
		}


		/// <summary>
		/// Reads the manifest, so it must not run before _LoadManifest. For example, folder "X",
		/// publisher "P" and base name "B" give X/P/B.
		/// </summary>
		private string _GetSpecialFolderPath(Environment.SpecialFolder nSpecialFolder)
		{
			string sPath = null;

			sPath = Environment.GetFolderPath(nSpecialFolder);

			sPath = Path.Combine(sPath, m_aManifest.AppPublisher);
			sPath = Path.Combine(sPath, m_aManifest.AppBaseName);

			return sPath;
		}

		private String _GetMyDocumentsPath()
		{
			String sPath = null;

			sPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

			//External File system
			Java.IO.File files = m_aAndroidContext.GetExternalFilesDir(null);
			// Null when no external files directory is returned; MyDocumentsPath then caches an
			// empty string.
			sPath = files?.ToString();

			return sPath;
		}

        /// <summary>
        /// Linear search of _pinned. ConnectCloud, EditEntry, DeleteEntry and CreateEntry give
        /// true; every other Feature, for example CreateFolder, gives false.
        /// </summary>
        public static bool IsFeatureAllowed(Feature feature)
        {
            return Array.Exists(_pinned, item => item == feature);
        }

        private static readonly Feature[] _pinned = new[]
        {
            Feature.ConnectCloud,
            Feature.EditEntry,
            Feature.DeleteEntry,
            Feature.CreateEntry
        };
    } // end of App class
#pragma warning restore CA2211 // Non-constant fields should not be visible
} // end of Galvira.AppBase
