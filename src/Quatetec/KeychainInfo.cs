using System;
using System.Collections.Generic;
using System.IO;
using Galvira;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.SubFileSystem;

namespace Quatetec
{
  /// <summary>
  /// A keychain in the wallet list: the header "&lt;Name&gt;.spm" with its entry files
  /// "&lt;Name&gt;_&lt;guid&gt;.spe" (and attachments "&lt;Name&gt;_&lt;guid&gt;.bin") in one folder. It opens
  /// with the master password in two steps: StartOpen checks the password and reads the header
  /// (and has the cloud entries merged first when the cloud has some), then OpenModel loads the
  /// entries and builds the wallet model the screens show.
  /// </summary>
  internal class KeychainInfo : WalletInfo
  {
    private KeychainEx m_aKeychain;
    private List<string> m_vAttachmentEntries;

    internal KeychainInfo(WalletManager aManager, string sFilePath, DateTime? tModifiedTime = null)
      : base(aManager, sFilePath, tModifiedTime)
    {
      m_aKeychain = _NewKeychain(sFilePath);
    }

    /// <summary>
    /// The keychain. Its header can be prefetched at once (Select checks Is2FA); the entries are
    /// there once OpenModel has run.
    /// </summary>
    public KeychainEx Keychain
    {
      get { return m_aKeychain; }
    }

    /// <summary>
    /// The GUIDs of the entries that have an attachment, as the last attachment merge was given
    /// them (WalletManager.MergeKeychainAttachments).
    /// </summary>
    public List<string> AttachmentEntries
    {
      get { return m_vAttachmentEntries; }
      set { m_vAttachmentEntries = value; }
    }

    /// <summary>
    /// Checks the master password and reads the header with its list of deleted entries.
    /// Returns Ok when the keychain can be opened now (OpenModel), Busy when files must go to or
    /// come from the cloud first (online with the cloud's file list at hand: the manager's merge
    /// queues are filled; the caller starts the transfers and opens the keychain when
    /// KeychainEntriesMerged comes), EvilPassword for a wrong password, UnknownError when the
    /// header is missing or unreadable.
    /// </summary>
    public SubFileResult StartOpen(string sPassword, bool fOnline)
    {
      try
      {
        if (!File.Exists(FilePath))
          return SubFileResult.UnknownError;

        // A keychain still open from an earlier login is read afresh.
        m_aKeychain.Close();
        m_aKeychain.SetPassword(sPassword);
        if (!m_aKeychain.CheckPassword())
          return SubFileResult.EvilPassword;

        int nResult = m_aKeychain.Open(false, true);
        if (nResult == 3)
          return SubFileResult.EvilPassword;
        if (nResult != 0)
          return SubFileResult.UnknownError;

        if (fOnline && m_aManager.CloudAvailable && m_aManager.CloudAuthorized && m_aManager.CloudHaveFileInfos)
        {
          m_aManager.MergeKeychainFiles(this, null);
          if (m_aManager.NeedsCloudSync)
            return SubFileResult.Busy;
        }
        return SubFileResult.Ok;
      }
      catch (Exception aException)
      {
        App.Singleton.Logging.Exception(aException, "KeychainInfo.StartOpen " + FilePath, true);
        return SubFileResult.UnknownError;
      }
    }

    /// <summary>
    /// Loads the keychain's entries (after StartOpen, and after the cloud merge if there was one)
    /// and builds its wallet model: sets Main.KeychainInfo to this keychain and Main.MainState to
    /// the UI state on the model's root. Runs on a worker thread (StartActivity._FinishMerge), whose
    /// continuation sees a failure as the task's fault.
    /// </summary>
    public void OpenModel()
    {
      try
      {
        // The merge may have brought new entry files or a new header (deleted entries): read all.
        m_aKeychain.Close();
        int nResult = m_aKeychain.Open();
        if (nResult != 0)
          throw new IOException("KeychainInfo.OpenModel: open failed (" + nResult + ") " + FilePath);

        KeychainWallet aWallet = new KeychainWallet(Main.NewModel(), m_aKeychain);
        Main.KeychainInfo = this;
        Main.MainState = new MainState(aWallet);
      }
      catch (Exception aException)
      {
        App.Singleton.Logging.Exception(aException, "KeychainInfo.OpenModel " + FilePath, true);
        throw;
      }
    }

    /// <summary>
    /// Closes the keychain: drops its model and UI state when they are the ones shown, and
    /// drops the decrypted entries and the keys (a fresh, unopened keychain takes the place of
    /// the open one). Main.KeychainInfo stays set (see Main).
    /// </summary>
    public override void Close(bool fExpunge)
    {
      MainState aMainState = Main.MainState;
      KeychainWallet aWallet = aMainState == null ? null : aMainState.CurrentWallet as KeychainWallet;
      if (aWallet != null && aWallet.Keychain == m_aKeychain)
      {
        Main.MainState = null;
        aMainState.Dispose();
        aWallet.Model.Dispose();
      }

      m_aKeychain.Close();
      m_aKeychain = _NewKeychain(FilePath);

      if (fExpunge)
      {
        GC.Collect();
        GC.WaitForPendingFinalizers();
      }
      base.Close(fExpunge);
    }

    /// <summary>
    /// The keychain's local files (full paths) in its folder: entry files, the header, the cloud
    /// container files and the attachment files, as asked.
    /// </summary>
    public List<string> GetLocalFiles(bool fEntries, bool fHeader, bool fContainer, bool fAttachments)
    {
      List<string> vFiles = new List<string>();
      string sFolder = Path.GetDirectoryName(FilePath);
      if (!Directory.Exists(sFolder))
        return vFiles;

      string sName = m_aKeychain.Name;
      foreach (string sPath in Directory.GetFiles(sFolder, sName + "*"))
      {
        string sFileName = Path.GetFileName(sPath);
        if ((fEntries && WalletManager.GetEntryGuidFromFilename(sFileName, sName) != "") ||
            (fHeader && sFileName == sName + "." + KeychainEx.KEYCHAIN_EXTENSION) ||
            (fContainer && KeychainContainerFile.IsContainerFile(sFileName, this)) ||
            (fAttachments && WalletManager.IsKeychainAttachmentFile(sFileName, sName)))
        {
          vFiles.Add(sPath);
        }
      }
      vFiles.Sort(StringComparer.Ordinal);
      return vFiles;
    }

    /// <summary>
    /// Removes the local entry files (and their attachments) of the entries the keychain lists as
    /// deleted, and drops them from the loaded entries.
    /// </summary>
    public void CleanupLocalDeletedEntries()
    {
      List<string> vDeleted = m_aKeychain.DeletedEntries;
      if (vDeleted == null)
        return;

      string sFolder = Path.GetDirectoryName(FilePath);
      string sName = m_aKeychain.Name;
      foreach (string sGuid in vDeleted)
      {
        if (string.IsNullOrEmpty(sGuid))
          continue;
        _DeleteFile(Path.Combine(sFolder, sName + "_" + sGuid + "." + KeychainEx.ENTRY_EXTENSION));
        _DeleteFile(Path.Combine(sFolder, sName + "_" + sGuid + "." + KeychainEx.ATTACHMENT_EXTENSION));
        _DeleteFile(Path.Combine(sFolder, sGuid + "." + KeychainEx.ATTACHMENT_EXTENSION));
        m_aKeychain.Entries.Remove(sGuid);
      }
    }

    /// <summary>
    /// Deletes every local file of the keychain: entries, their attachments (both names,
    /// "&lt;Name&gt;_&lt;guid&gt;.bin" and "&lt;guid&gt;.bin"), container files, the info cache and the
    /// header, and forgets their recorded times.
    /// </summary>
    public void DeleteLocalFiles()
    {
      m_aKeychain.Close();

      string sFolder = Path.GetDirectoryName(FilePath);
      string sName = m_aKeychain.Name;
      List<string> vFiles = GetLocalFiles(true, false, true, true);
      foreach (string sPath in vFiles)
      {
        string sGuid = WalletManager.GetEntryGuidFromFilename(Path.GetFileName(sPath), sName);
        if (sGuid != "")
          _DeleteFile(Path.Combine(sFolder, sGuid + "." + KeychainEx.ATTACHMENT_EXTENSION));
      }
      vFiles.Add(Path.Combine(sFolder, sName + "_info.cache"));
      vFiles.Add(FilePath);
      foreach (string sPath in vFiles)
      {
        _DeleteFile(sPath);
        if (m_aManager.ModifiedTimes != null)
          m_aManager.ModifiedTimes[sPath] = DateTime.MinValue;
      }
    }

    private static KeychainEx _NewKeychain(string sFilePath)
    {
      KeychainEx aKeychain = new KeychainEx();
      aKeychain.Create();
      // Sets the name, then the folder: the header and info cache paths are built from both.
      aKeychain.FullPath = sFilePath;
      return aKeychain;
    }

    private static void _DeleteFile(string sPath)
    {
      if (File.Exists(sPath))
        File.Delete(sPath);
    }
  }
}
