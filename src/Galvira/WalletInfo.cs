using System;
using System.IO;
using Galvira.Util;
using Galvira.SubFileSystem;
using Galvira.AppBase;

namespace Galvira
{
	/// <summary>
	/// An instance of this class represents one entry in the wallet list maintained
	/// by the app. A WalletInfo instance can represent a local or a remote (cloud) wallet
	/// or keychain.
	/// </summary>
	internal class WalletInfo : IComparable
	{
		/// <summary>
		/// Contains the reference to the wallet list manager, which handles the WalletInfo lifetime.
		/// </summary>
		protected WalletManager m_aManager;

		/// <summary>
		/// Contains the (local) file path to the file.
		/// </summary>
		protected string m_sFilePath;

		/// <summary>
		/// Contains the modified time of the file.
		/// </summary>
		protected DateTime m_tModifiedTime;

		/// <summary>
		/// Contains the <see cref="Galvira.Util.CloudFile"/> object, if
		/// this wallet list entry belongs to a cloud provider. If the wallet
		/// list entry is a local wallet, this member remains null.
		/// </summary>
		protected CloudFile m_aCloudFile;

		/// <summary>
		/// Contains the security flags of a currently open file.
		/// </summary>
		SubFileSecurityFlags m_nSecFlags;

		/// <summary>
		/// Contains the unique file GUID of a currently open file.
		/// </summary>
		Guid m_tFileGuid;

		/// <summary>
		/// Contains the <see cref="SubFileSystem.SubFile"/> instance opened by this WalletInfo.
		/// </summary>
		SubFileSystem.SubFile m_aSubFile;


		/// <summary>
		/// This constant determines the slack (in seconds) within which the local and remote modified times
		/// are considered to be entirely identical. Without this constant, we would randomly
		/// determine different sync states, since time stamps may differ by more than a second,
		/// where the transfer time of the file may be responsible for the time difference.
		/// </summary>
		public const int GLITCHSECONDS = 17;


		/// <summary>
		/// Constructor
		/// </summary>
		internal WalletInfo (WalletManager aManager, string sFilePath, DateTime? tModifiedTime = null)
			{
			m_aManager = aManager;
			m_sFilePath = sFilePath;
			if (tModifiedTime != null)
				{
				// Modified times are stored in the manager and keyed by file path, not in this
				// instance, so entries for the same path share one time.
				m_aManager.ModifiedTimes [m_sFilePath] = tModifiedTime.Value;
				}
			}


		/// <summary>
		/// Gets the file name, i.e. the path without the preceding directory path.
		/// </summary>
		public virtual string FileName
			{
			get {
				return System.IO.Path.GetFileName (m_sFilePath);
				}
			}


		/// <summary>
		/// Gets and sets the local file path.
		/// </summary>
		public string FilePath
			{
			get { 
				return m_sFilePath;
				}
			
			internal set 
				{ 
				m_sFilePath = value; 
				}
			}


		/// <summary>
		/// Gets the wallet name. This is the 
		/// file name without the extension, if it is .wlt, .spm or .esf, otherwise it's the
		/// file name with its extension.
		/// </summary>
		public string WalletName
			{
			get {
				if (m_sFilePath != null && m_sFilePath != "")
					{
					// The extension check here ignores case, unlike IsWallet, IsEsf and
					// IsKeychain, which compare it exactly. Example: "Home.WLT" gives the name
					// "Home", but IsWallet is false.
					string sExtension = System.IO.Path.GetExtension (m_sFilePath).ToLower();
					if (sExtension == ".wlt" || sExtension == ".spm" || sExtension == ".esf")
						{
						return System.IO.Path.GetFileNameWithoutExtension (m_sFilePath);
						}
					else
						{
						return System.IO.Path.GetFileName (m_sFilePath);
						}
					}

				return null;
				}
			}


		/// <summary>
		/// Gets or sets the last modified time. If the time is set to a new value,
		/// the manager is notified of the change.
		/// </summary>
		public DateTime ModifiedTime
			{
			get {
				// Throws if no time has been recorded in the manager for this path.
				return m_aManager.ModifiedTimes [m_sFilePath];
				}

			set {
				// Values are normalised to UTC before being stored, so local-time inputs compare
				// correctly against cloud timestamps in SyncState.
				DateTime tUTC = value.ToUniversalTime();
				// The comparison uses m_tModifiedTime, which is never assigned here, so a change
				// is reported whenever the new value differs from that field.
				if (tUTC != m_tModifiedTime)
					{
					m_aManager.ModifiedTimes [m_sFilePath] = tUTC;
					m_aManager.NotifyWalletInfoChanged (this);
					}
				}
			}


		/// <summary>
		/// Returns true if the file is still available, or false if not.
		/// </summary>
		public bool IsAvailable
			{
			get {
				// File.Exists can throw for malformed paths; any failure counts as not available.
				try {
					return (m_sFilePath != null && m_sFilePath != "" && System.IO.File.Exists(m_sFilePath));
					}
				catch
					{
					return false;
					}
				}
			}


		/// <summary>
		/// Returns true if the wallet is either a keychain or a wallet, otherwise false
		/// </summary>
		public bool IsWalletOrKeychain
			{
			get {
				return IsWallet || IsKeychain;
				}
			}


		/// <summary>
		///  Returns true if the wallet is a wallet, otherwise false
		/// </summary>
		public bool IsWallet
			{
			get {
				if (m_sFilePath != null && m_sFilePath != "")
					{
					string sExtension = System.IO.Path.GetExtension (m_sFilePath);
					return (sExtension == ".wlt");
					}

				return false;
				}
			}

		/// <summary>
		///  Returns true if the wallet is an encrypted secure file, otherwise false
		/// </summary>
		public bool IsEsf
			{
			get {
				if (m_sFilePath != null && m_sFilePath != "")
					{
					string sExtension = System.IO.Path.GetExtension (m_sFilePath);
					return (sExtension == ".esf");
					}

				return false;
				}
			}

		/// <summary>
		///  Returns true if the wallet is a keychain, otherwise false
		/// </summary>
		public bool IsKeychain
			{
			get {
				if (m_sFilePath != null && m_sFilePath != "")
					{
					string sExtension = System.IO.Path.GetExtension (m_sFilePath);
					return (sExtension == ".spm");
					}

				return false;
				}
			}


		/// <summary>
		/// Example: "Home.wlt" gives "Home.deleted". Files with the same base name but different
		/// extensions share one marker.
		/// </summary>
		public static string GetDeletedMarkerFilename (string sFileName)
			{
			string sFileBaseName = Path.GetFileNameWithoutExtension (sFileName);
			return sFileBaseName + ".deleted";
			}


		public static string CreateDeletedMarkerTempFile (string sFileName)
			{
			// We create it under the final filename, in the Temp folder.

			string sDeletedMarkerFilename = GetDeletedMarkerFilename (sFileName);
			// The timestamp comes from the NTP request rather than the device clock.
			string sNow = Util.JsonParser.DateTimeToString (Quatetec.NTPServerRequest.Get(), true);
			string sContent = "{ \"deleted_at\" : \"" + sNow + "\" }";
			string sDeletedMarkerTempFilePath = Path.Combine (Path.GetTempPath(), sDeletedMarkerFilename);
			File.WriteAllText (sDeletedMarkerTempFilePath, sContent);
			return sDeletedMarkerTempFilePath;
			}


		public static string CreateDeletedMarkerFile (string sFileName)
			{
			// We create it under the final filename.
			string sDeletedMarkerFilename = GetDeletedMarkerFilename (sFileName);
			string sNow = Quatetec.NTPServerRequest.Get().ToString ("yyyy-MM-ddTHH:mm:ssZ");
			string sContent = "{ \"deleted_at\" : \"" + sNow + "\" }";
			string sDeletedMarkerFilePath = Path.Combine (App.Singleton.MyDocumentsPath, sDeletedMarkerFilename);
			// An existing marker is never overwritten, so the first deletion time is kept.
			if (!File.Exists (sDeletedMarkerFilePath))	// ===> not already present
				{
				File.WriteAllText (sDeletedMarkerFilePath, sContent);
				}
			return sDeletedMarkerFilePath;
			}


		/// <summary>
		/// If the current WalletListEntry is an open wallet or keychain, this
		/// getter return the security flags retrieved from the opened wallet file.
		/// </summary>
		public SubFileSecurityFlags FileSecurityFlags
			{
			get {
				return m_nSecFlags;
				}
			}


		/// <summary>
		/// If the current WalletListEntry is an open wallet or keychain, this
		/// getter returns the file GUID retrieved from the opened wallet file.
		/// </summary>
		public Guid FileGuid
			{
			get {
				return m_tFileGuid;
				}
			}


		/// <summary>
		/// Retrieves the file header information from the file and sets both FileSecurityFlags
		/// and FileGuid.
		/// </summary>
		/// <returns>The result code. This is zero if successful</returns>
		public SubFileResult Check ()
			{
			// A missing path or missing file both give UnknownError, and the previous flags and
			// GUID are kept, because they are reset only after these checks.
			if (m_sFilePath == null || m_sFilePath == "")
				{
				return SubFileResult.UnknownError;
				}

			if (!System.IO.File.Exists (m_sFilePath))
				{
				return SubFileResult.UnknownError;
				}

			m_nSecFlags = SubFileSecurityFlags.None;
			m_tFileGuid = Guid.Empty;
			var aSubFile = new SubFileSystem.SubFile ();
			Exception xResult;
			SubFileResult eResult = aSubFile.Select (m_sFilePath, out xResult);
			if(xResult != null)
				{
				App.Singleton.Logging.Exception (xResult, "Select " + m_sFilePath, true);
				}
			if (eResult == SubFileResult.Ok)
				{
				m_nSecFlags = aSubFile.SecurityFlags;
				m_tFileGuid = aSubFile.FileGuid;
				// Check only reads the header. The file is closed again right away and is not kept
				// in m_aSubFile.
				aSubFile.Close ();
				}

			return eResult;
			}


		/// <summary>
		/// Creates a wallet in the file. This is a SubFileSystem wallet.
		/// </summary>
		/// <returns>The result code</returns>
		public virtual SubFileResult Create (string sPassword)
			{
			SubFileSystem.SubFile aSubFile = new SubFileSystem.SubFile ();
			SubFileResult eResult = aSubFile.Create
				(
				m_sFilePath,
				512,		// Block size (fixed 512 bytes per block)
				sPassword,	// password
				0,			// PW Security level
				Main.WALLETTYPEGUID,	// File type GUID
				SubFileSecurityFlags.None,		// Other flags
				SubFileCipher.Serpent20		// Algorithm to use
				);
			if(eResult == SubFileResult.Ok)
				{
				m_nSecFlags = aSubFile.SecurityFlags;
				m_tFileGuid = aSubFile.FileGuid;
				m_aSubFile = aSubFile;
				// On success the SubFile stays open and is owned by this entry until Close; on
				// failure it is closed here.
				Main.CreateModel (aSubFile);
				}
			else
				{
				aSubFile.Close ();
				}

			return eResult;
			}


		/// <summary>
		/// Opens an existing wallet with the given password.
		/// </summary>
		/// <returns>The result code. This is zero if successful</returns>
		public virtual SubFileResult Open (string sPassword, out Exception xResult)
			{
			xResult = null;
			SubFileSystem.SubFile aSubFile = new SubFileSystem.SubFile ();
			var eResult = aSubFile.Select (m_sFilePath, out xResult);
			if (xResult != null)
				{
				App.Singleton.Logging.Exception (xResult, "Select " + m_sFilePath, true);
				}
			// If Select fails, the method returns before Open, and the SubFile is not closed.
			if(eResult != SubFileResult.Ok)
				{
				return eResult;
				}

			eResult = aSubFile.Open (sPassword, out xResult);
			if(eResult == SubFileResult.Ok)
				{
				m_nSecFlags = aSubFile.SecurityFlags;
				m_tFileGuid = aSubFile.FileGuid;
				m_aSubFile = aSubFile;
				// A wallet whose folder table cannot be read is reported and not opened.
				try
					{
					Main.OpenModel (aSubFile);
					}
				catch (Exception x)
					{
					xResult = x;
					Close (false);
					eResult = SubFileResult.PackageCorrupt;
					}
				}
			else
				{
				aSubFile.Close ();
				}

			return eResult;
			}


		/// <summary>
		/// Closes an open wallet (if open).
		/// </summary>
		public virtual void Close (bool fExpunge)
			{
			if (m_aSubFile != null)
				{
				// The model is closed before the file. A dirty close means the contents changed,
				// so the modified time is updated, which also notifies the manager.
				Main.CloseModel (m_aSubFile, fExpunge);
				var eCloseResult = m_aSubFile.Close ();
				if(eCloseResult == SubFileCloseResult.DirtyClose)
					{
					this.ModifiedTime = Quatetec.NTPServerRequest.Get();
					}
				m_aSubFile = null;
				}

			m_nSecFlags = SubFileSecurityFlags.None;
			m_tFileGuid = Guid.Empty;
			}


		/// <summary>
		/// Changes the password of an open wallet
		/// </summary>
		/// <returns>True if successful, otherwise false.</returns>
		public virtual bool ChangePassword (string sNewPassword)
			{
			if (m_aSubFile != null)
				{
				// Security flags are refreshed even when the change fails, and false is returned
				// when no file is open.
				var eResult = m_aSubFile.ChangePassword (sNewPassword, 0, SubFileSecurityFlags.None);
				m_nSecFlags = m_aSubFile.SecurityFlags;
				return eResult == SubFileResult.Ok;
				}

			return false;
			}


		/// <summary>
		/// Gets and sets the <see cref="Galvira.Util.CloudFile"/> object for this entry
		/// at a cloud provider. The value remains unset if the file is not present at a
		/// cloud provider.
		/// </summary>
		public CloudFile CloudFile
			{
			get { 
				return m_aCloudFile;
				}

			set {
				m_aCloudFile = value;
				}
			}


		/// <summary>
		/// Gets the sync state between local and remote (cloud) stored wallet.
		/// </summary>
		public WalletSyncState SyncState
			{
			get
				{
				// initially set to unknown
				WalletSyncState eSyncState = WalletSyncState.Unknown;

				// The order matters: without a connected cloud the result is NoCloud, and before
				// the cloud file list arrives it is Unknown.
				if(!m_aManager.CloudAvailable)	// ===> provider not connected
					{
					return WalletSyncState.NoCloud;
					}
				else if(!m_aManager.CloudHaveFileInfos)	// ===> wallet info - not yet retrieved
					{
					return WalletSyncState.Unknown;
					}

				// Local and remote modified times within GLITCHSECONDS of each other
				// are considered to be in sync.

				bool bAvailable = IsAvailable;
				if (m_aCloudFile != null)	// ===> Exists in user's account
					{
					if (bAvailable)	// ===> Exists also on device
						{
						// Calculate if the local time and the remote timestamps differ.
						DateTime dtLocalModified = ModifiedTime;
						DateTime dtRemoteModified = m_aCloudFile.Modified;
						// Example: local 10:00:00 and remote 10:00:15 are 15 s apart, which is
						// within 17, so the result is InSync; at 20 s it would be LocalOutdated.
						double fAbsoluteTimeSpan = Math.Abs (dtLocalModified.Subtract (dtRemoteModified).TotalSeconds);

						if (fAbsoluteTimeSpan <= GLITCHSECONDS)     // ===> in sync within the glitch seconds
							{
							eSyncState = WalletSyncState.InSync;    // absolutely in sync!
							}
						else if (dtLocalModified < dtRemoteModified)	// ===> Remote wallet is newer, so local is not in sync any more
							{
							eSyncState = WalletSyncState.LocalOutdated;
							}
						else if (dtLocalModified > dtRemoteModified)	// ===> Local wallet is newer, so the remote is outdated
							{
							eSyncState = WalletSyncState.RemoteOutdated;
							}
						}
					else	// ===> file is not available non-local
						{
						eSyncState = WalletSyncState.RemoteOnly;	// wallet is only available remote
						}
					}
				else // ===> Not exists in user's account
					{
					// If the file is neither local nor in the cloud, the state stays Unknown.
					if (bAvailable)	// ===> Local wallet exists on device
						{
						eSyncState = WalletSyncState.LocalOnly;	// the wallet is only available on device
						}
					}

				return eSyncState;
				}
			}
			

		/// <summary>
		/// Converts the WalletInfo into a string, which is WalletName.
		/// </summary>
		public override string ToString ()
			{
			return WalletName == null ? "" : WalletName;
			}


		/// <summary>
		/// Implements IComparable: wallets and keychains come first, then entries are
		/// ordered by wallet name.
		/// </summary>
		/// <returns>-1: this object precedes the parameter<br/>
		/// 0: they are equal or can't be sorted<br/>
		/// 1: the parameter proceds this object.</returns>
		public virtual int CompareTo (object aObject)
			{
			// Throws if the argument is not a WalletInfo. A null name sorts before any other name.
			WalletInfo aWallet = (WalletInfo)aObject;
			if (IsWalletOrKeychain && !aWallet.IsWalletOrKeychain)
				{
				return -1;
				}
			else if (!IsWalletOrKeychain && aWallet.IsWalletOrKeychain)
				{
				return 1;
				}
			return String.Compare (WalletName, aWallet.WalletName, StringComparison.InvariantCultureIgnoreCase);
			}

		}
	}
