/*
 * Keeps the in-memory list of wallets and keychains shown to the user, built from the files in the
 * documents folder plus the file list last fetched from the cloud service, and drives all cloud
 * transfers for them. Single-wallet transfers remember their target in m_aCloudWalletInfo, while
 * keychain merges fill three queues (pull, push, delete) that CloudStartMergeKeychainEntries
 * drains one operation at a time. The completion handlers run on the UI thread through the
 * supplied invoker, update the cloud file cache and the recorded modified times, pop the queue
 * head and start the next operation. KeychainEntriesMerged fires when a queue chain ends. Until
 * RefreshWalletList or a completed FindAllFiles creates the modified-times store, any method that
 * saves or reads those times cannot be used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Galvira.AppBase;
using Galvira.SubFileSystem;
using Galvira.Util;
using Quatetec;

namespace Galvira
{

    /// <summary>
    /// Exposes the wallet list through IList as a read-only view; only this class changes the list,
    /// mainly by rebuilding it in RefreshWalletList.
    /// </summary>
    internal class WalletManager : IList<WalletInfo>
    {
        //============================================================================

        public delegate void InvokeAction(Action fnAction);

        /// <summary>
        /// The instance registers itself in Main.WalletManager before doing anything else, because
        /// GetKeychainList reads the list through that back link rather than through this.
        /// fnInvoker must run the given action on the UI thread, since every cloud completion
        /// handler routes its work through it.
        /// </summary>
        public WalletManager(InvokeAction fnInvoker)
        {
            // Back link
            Main.WalletManager = this;

            // UI Invoker
            m_fnInvoker = fnInvoker;

            // Availible wallets
            m_vWalletList = new List<WalletInfo>();
            m_sWalletListFilePath = Path.Combine(App.Singleton.AppDataPath, "WalletManager.json");

            // Cloud service
            ICloudService aCloud = null;
            // A missing setting or the value "NONE" leaves the manager without a cloud; any other
            // stored value is handed to CloudFactory.Create, and a null result also means no
            // cloud.
            string sCloudJSON = AppBase.App.Singleton.Settings.GetValue("WalletManager_CloudService");
            if (sCloudJSON != null && sCloudJSON != "NONE")
            {
                aCloud = CloudFactory.Create(sCloudJSON);
            }
            if (aCloud != null)
            {
                // The same five handlers are attached here and in ConnectCloud, and ConnectCloud
                // detaches all five before switching services, so both places must list the same
                // events.
                m_aCloud = aCloud;
                m_aCloud.StateChanged += Cloud_StateChanged;
                m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
                m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
                m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
                m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
            }

            // Availible cloud wallets
            m_aModifiedTimes = null; // No wallets until RefreshWalletList, which loads Info from file
        }

        //============================================================================

        public WalletInfo FindWallet(string sFileName)
        {
            // Linear scan that matches the file name without regard to case, so "Home.spm" and
            // "home.SPM" find the same entry; returns null when nothing matches.
            foreach (WalletInfo aWalletInfo in m_vWalletList)
            {
                if (String.Compare(sFileName, aWalletInfo.FileName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return aWalletInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike FindWallet this compares the wallet name with an exact, case-sensitive ==, and
        /// with fOnlyKeychains set it skips every entry that is not a KeychainInfo; the first match
        /// in list order wins.
        /// </summary>
        public WalletInfo FindWalletByName(string sName, bool fOnlyKeychains = false)
        {
            foreach (WalletInfo aWalletInfo in m_vWalletList)
            {
                if (fOnlyKeychains && !(aWalletInfo is KeychainInfo))
                {
                    continue;
                }
                if (aWalletInfo.WalletName == sName)
                {
                    return aWalletInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Renames a plain wallet file inside the documents folder and rebuilds the list. Keychains
        /// return at once without any change, because they consist of several files. Any failure,
        /// for example an existing target name, is logged and leaves the list as it was.
        /// </summary>
        public void RenameWallet(WalletInfo aWalletInfo, string sNewFileName)
        {
            try
            {
                if (aWalletInfo is KeychainInfo)
                {
                    return;
                }

                // Rename the wallet
                string sDocumentsPath = App.Singleton.MyDocumentsPath;
                string sOldFilePath = aWalletInfo.FilePath;
                string sNewFilePath = Path.Combine(sDocumentsPath, sNewFileName);
                // File.Move runs first so that the stored path and the list only change after the
                // file really moved; if it throws, the catch logs and nothing else is touched.
                File.Move(sOldFilePath, sNewFilePath);
                aWalletInfo.FilePath = sNewFilePath;
                // The recorded modification time is reset to DateTime.MinValue for the new path.
                aWalletInfo.ModifiedTime = DateTime.MinValue;
                // The refresh clears the list and builds fresh WalletInfo objects, so aWalletInfo
                // is no longer an element of the list afterwards and callers should look the
                // wallet up again.
                RefreshWalletList();
            }
            catch (Exception aException)
            {
                App.Singleton.Logging.Exception(aException, "Rename wallet", true);
            }
        }

        /// <summary>
        /// A wallet can be deleted from the cloud only when the service is authorized, supports
        /// deletion, and the wallet's sync state says a remote copy exists (in sync, either side
        /// outdated, or remote only); LocalOnly and any other state give false.
        /// </summary>
        public bool CanDeleteWalletFromCloud(WalletInfo aWalletInfo)
        {
            bool fCanDeleteWalletFromCloud = false;
            if (CloudAuthorized && m_aCloud.SupportsDeleteFile)
            {
                WalletSyncState aSyncState = aWalletInfo.SyncState;
                if (aSyncState == WalletSyncState.LocalAndRemoteInSync ||
                    aSyncState == WalletSyncState.LocalOutdated ||
                    aSyncState == WalletSyncState.RemoteOutdated ||
                    aSyncState == WalletSyncState.RemoteOnly)
                {
                    fCanDeleteWalletFromCloud = true;
                }
            }
            return fCanDeleteWalletFromCloud;
        }

        /// <summary>
        /// Removes the local copy first and then, if requested and allowed, the cloud copy.
        /// Keychains delete their local files and leave a deleted-marker file so that other devices
        /// drop the keychain; plain wallets just lose their file. The cloud part is asynchronous
        /// and finishes in the completion handlers. m_aModifiedTimes must already exist, since it
        /// is saved before the list is rebuilt.
        /// </summary>
        public void DeleteWallet(WalletInfo aWalletInfo, bool fDeleteAlsoFromCloud)
        {
            string sFilePath = aWalletInfo.FilePath;

            try
            {
                // Keychains are checked with the is operator, so any subclass of KeychainInfo also
                // takes this path.
                if (aWalletInfo is KeychainInfo)
                {
                    (aWalletInfo as KeychainInfo).DeleteLocalFiles();
                    if (fDeleteAlsoFromCloud)
                    {
                        WalletInfo.CreateDeletedMarkerFile(aWalletInfo.FileName);
                    }
                }
                else
                {
                    //
                    // For non-keychains, always delete the local wallet file because that
                    // is our main goal of DeleteWallet(). We can still delete the cloud later if requested.
                    //
                    if (File.Exists(sFilePath))
                    {
                        File.Delete(sFilePath);
                    }
                }

                // The cloud check happens after the local deletion, so the local copy is gone even
                // when the cloud part is not allowed or later fails.
                if (fDeleteAlsoFromCloud && CanDeleteWalletFromCloud(aWalletInfo))
                {
                    if (aWalletInfo is KeychainInfo)
                    {
                        // For keychains the deletions are queued and the queue chain is started
                        // right away; the keychain's cloud files are removed one per completion
                        // callback.
                        DeleteKeychainFromCloud(aWalletInfo as KeychainInfo);
                        CloudStartMergeKeychainEntries();
                    }
                    else
                    {
                        // Setting m_aCloudWalletInfo marks this as a single-wallet operation, so
                        // Cloud_DeleteFileCompleted updates this wallet instead of treating the
                        // result as part of a keychain merge queue.
                        m_aCloudWalletInfo = aWalletInfo;
                        m_aCloud.DeleteFile(aWalletInfo.FileName);
                    }
                }

                // Rebuilding the list replaces all WalletInfo objects, so the deleted entry
                // disappears from the view unless its file still appears in the cached cloud file
                // list.
                m_aModifiedTimes.Save(save: true);
                RefreshWalletList();
            }
            catch (Exception aException)
            {
                App.Singleton.Logging.Exception(aException, "Delete Wallet/Keychain", true);
            }
        }

        /// <summary>
        /// Creates a new wallet or keychain file in the documents folder, protected by sPassword,
        /// and returns its info object, or null when SubFileResult reports anything other than
        /// Success. The list is not rebuilt; the new entry is merged into the current list and
        /// listeners are told the list changed.
        /// </summary>
        public WalletInfo CreateWallet(
            string sFileName,
            string sPassword,
            bool bIsKeychain = false)
        {
            string sDocumentsPath = App.Singleton.MyDocumentsPath;
            string sFilePath = Path.Combine(sDocumentsPath, sFileName);

            WalletInfo aWalletInfo = bIsKeychain ?
                                     new KeychainInfo(this, sFilePath, NTPServerRequest.Get()) :
                                     new WalletInfo(this, sFilePath, NTPServerRequest.Get());
            // Both constructors take the current NTP time.
            SubFileResult aResult = aWalletInfo.Create(sPassword);
            // On failure nothing is added to the list and nothing is saved.
            if (aResult == SubFileResult.Success)
            {
                // BinarySearch uses WalletInfo's default comparison and relies on the list being
                // sorted in that same order; a hit means an entry for the same wallet is already
                // listed.
                int nIndex = m_vWalletList.BinarySearch(aWalletInfo);
                // The existing entry keeps its identity and cloud data and only takes over the new
                // local path and time, so references held by the UI stay valid; otherwise the new
                // object is inserted at its sorted position.
                if (nIndex >= 0)
                {
                    // Looks in the available wallet list as being in the cloud, update the local file info
                    WalletInfo aFoundWallet = m_vWalletList[nIndex];
                    // Take on the newly create wallet file path and time
                    aFoundWallet.FilePath = aWalletInfo.FilePath;
                    aFoundWallet.ModifiedTime = aWalletInfo.ModifiedTime;
                    // Return the found wallet
                    aWalletInfo = aFoundWallet;
                }
                else
                {
                    // Totally new wallet, insert into the available wallet list
                    _Insert(aWalletInfo);
                }

                // m_aModifiedTimes must exist here, which is only the case after RefreshWalletList
                // or a completed FindAllFiles.
                m_aModifiedTimes.Save(save: true);
                OnWalletListChanged(new WalletListChangedEventArgs(false));
                return aWalletInfo;
            }
            return null;
        }

        /* static */
        public static string GetAttachmentGuidFromFilename(string sFileName, string sKeychainName)
        {
            // Parses attachment names of the form keychain name, underscore, 36-character GUID,
            // ".bin", returning the GUID or an empty string when any part does not fit. The suffix
            // and prefix are checked before the exact length.
            if (!sFileName.EndsWith(".bin"))
            {
                return "";
            }

            if (!sFileName.StartsWith(sKeychainName + "_"))
            {
                return "";
            }

            int nGUIDSize = 36; // 32 hex + 4 "-"
            // For keychain "Home" the required length is 4 + 1 + 36 + 1 + 3 = 45, which is exactly
            // "Home_" plus a 36-character GUID plus ".bin"; a name one character longer or shorter
            // is rejected.
            int nMinLength = sKeychainName.Length + 1 + nGUIDSize + 1 + "bin".Length;
            if (sFileName.Length != nMinLength)
            {
                return "";
            }

            // The GUID starts right after the underscore, at index sKeychainName.Length + 1; the
            // content of those 36 characters is not validated.
            return sFileName.Substring(sKeychainName.Length + 1, nGUIDSize);
        }

        /* static */
        public static bool IsKeychainAttachmentFile(string sFileName, string sKeychainName)
        {
            // True for any name that GetAttachmentGuidFromFilename can parse, so the same length
            // and suffix rules apply.
            return GetAttachmentGuidFromFilename(sFileName, sKeychainName) != "";
        }

        /* static */
        public static string GetEntryGuidFromFilename(string sFileName, string sKeychainName)
        {
            // The last underscore must sit right after the keychain name, so a name with a further
            // underscore after it, such as "Home_a_b.spe", is rejected even when the lengths would
            // match.
            if (sFileName.LastIndexOf('_') != sKeychainName.Length) // not the first _
            {
                return "";
            }
            if (!sFileName.StartsWith(sKeychainName + "_"))
            {
                return "";
            }
            if (!sFileName.EndsWith(".spe"))
            {
                return "";
            }
            int nGUIDSize = 36; // 32 hex + 4 "-"
            // For keychain "Home" this gives 4 + 2 + 36 + 3 = 45, the length of "Home_" + GUID +
            // ".spe"; the 2 counts the underscore and the dot.
            int nMinLength = sKeychainName.Length + 2 + nGUIDSize + "spe".Length;

            if (!sFileName.EndsWith(".spe"))
            {
                return "";
            }
            if (sFileName.Length != nMinLength)
            {
                return "";
            }

            // Returns the 36 characters after "Name_", the same slice position as for attachments;
            // only the extension and the underscore rule tell the two kinds apart.
            return sFileName.Substring(sKeychainName.Length + 1, nGUIDSize);
        }

        /* static */
        protected bool IsKeychainEntryFile(string sFileName, string sKeychainName)
        {
            // Any entry file name yields a non-empty GUID, so this is true exactly when
            // GetEntryGuidFromFilename accepts the name.
            return GetEntryGuidFromFilename(sFileName, sKeychainName) != "";
        }

        /// <summary>
        /// Selects the cached cloud files of one keychain by kind: entry files, the header file
        /// (keychain name plus ".spm") and container files, each included only when its flag is
        /// set. With no cached cloud listing it returns an empty list, so callers cannot tell "no
        /// cloud files" from "not fetched yet".
        /// </summary>
        protected List<CloudFile> GetKeychainCloudFiles(
            KeychainInfo aInfo,
            bool bAddEntryFiles = false,
            bool bAddHeaderFile = false,
            bool bAddContainerFile = false)
        {
            List<CloudFile> listCloudFiles = new List<CloudFile>();
            if (m_vCloudFiles == null)
            {
                return listCloudFiles;
            }
            foreach (CloudFile aFile in m_vCloudFiles.Values)
            {
                string sFileName = aFile.FileName;
                bool bEntryFile = IsKeychainEntryFile(sFileName, aInfo.WalletName);
                // The header match is exact and case-sensitive, so a differently cased cloud name
                // is not treated as this keychain's header.
                bool bHeaderFile = sFileName == aInfo.WalletName + ".spm";
                bool bContainerFile = KeychainContainerFile.IsContainerFile(sFileName, aInfo);
                if ((bAddEntryFiles && bEntryFile) ||
                    (bAddHeaderFile && bHeaderFile) ||
                    (bAddContainerFile && bContainerFile))
                {
                    listCloudFiles.Add(aFile);
                }
            }
            return listCloudFiles;
        }

        /// <summary>
        /// Returns the keychain's cloud attachment files keyed by file name. A null
        /// listAttachmentEntries means every attachment is returned; otherwise only attachments
        /// whose GUID is in that list are included.
        /// </summary>
        protected Dictionary<string, CloudFile> GetKeychainAttachmentCloudFiles(
            KeychainInfo aInfo,
            List<string> listAttachmentEntries = null)
        {
            Dictionary<string, CloudFile> dictCloudFiles = new Dictionary<string, CloudFile>();
            if (m_vCloudFiles == null)
            {
                return dictCloudFiles;
            }
            foreach (CloudFile aFile in m_vCloudFiles.Values)
            {
                string sFileName = aFile.FileName;
                string sAttachmentGuid = GetAttachmentGuidFromFilename(sFileName, aInfo.WalletName);
                bool bAttachmentFile = sAttachmentGuid != "";
                if (bAttachmentFile)
                {
                    // An empty list is not the same as null here: it filters out every attachment.
                    if (listAttachmentEntries == null ||
                        listAttachmentEntries.Contains(sAttachmentGuid))
                    {
                        dictCloudFiles[sFileName] = m_vCloudFiles[sFileName];
                    }
                }
            }
            return dictCloudFiles;
        }

        /* Make sure the local and remote versions of the specified wallet match */
        public bool SyncKeychainHeader(WalletInfo aWalletInfo, bool bPullOnly = false)
        {
            // The repair runs only over the keychain's header file (the flags passed to
            // GetLocalFiles), so its missing time is filled from the file system before SyncState
            // compares local and remote times.
            if (aWalletInfo.IsKeychain)
            {
                // needed for WalletSyncState to see LocalOutdated vs.LocalAndRemoteInSync
                RepairMissingModifiedTimes(
                    (aWalletInfo as KeychainInfo).GetLocalFiles(false, true, false, false));
            }
            WalletSyncState aSyncState = aWalletInfo.SyncState;
            // Local-only or remote-outdated means the local copy wins and is pushed, unless
            // bPullOnly blocks pushing; in that case the method falls through and returns false.
            if (aSyncState == WalletSyncState.LocalOnly ||
                aSyncState == WalletSyncState.RemoteOutdated)
            {
                if (!bPullOnly)
                {
                    CloudStartPushFile(aWalletInfo);
                    return true;
                }
            }
            else
            if (aSyncState == WalletSyncState.LocalOutdated ||
                     aSyncState == WalletSyncState.RemoteOnly)
            {
                // Local-outdated or remote-only pulls the cloud copy over the local file; true
                // means a transfer was requested, not that it started, because the start methods
                // can return false.
                CloudStartPullFile(aWalletInfo);
                return true;
            }
            // Reached when both sides are in sync, in any other state, or when a push was blocked
            // by bPullOnly.
            return false;
        }

        /// <summary>
        /// Queues deletion of all of a keychain's cloud files (entries, header, containers and
        /// attachments) plus an upload of a local deleted-marker file, but starts nothing; the
        /// caller must run CloudStartMergeKeychainEntries. The queues are appended to rather than
        /// cleared, and nothing happens without an authorized cloud and a cached cloud listing.
        /// </summary>
        public void DeleteKeychainFromCloud(KeychainInfo aInfo)
        {
            if (!CloudAvailable || !CloudAuthorized)
            {
                return;
            }
            if (m_vCloudFiles == null)
            {
                return;
            }
            // The completion handlers look at this field to find the keychain whose queue is being
            // processed, so it must be set before the chain starts.
            m_aCloudMergeKeychainInfo = aInfo;

            List<CloudFile> listCloud = GetKeychainCloudFiles(aInfo, true, true, true);
            foreach (CloudFile aFile in listCloud)
            {
                m_vFilesToDelete.Add(aFile.FileName);
            }
            Dictionary<string, CloudFile> dictAttachments = GetKeychainAttachmentCloudFiles(aInfo);
            // Attachment file names are queued as they appear in the cloud listing; the delete
            // handler later removes each from the cache by file name.
            m_vFilesToDelete.AddRange(dictAttachments.Keys);

            // The marker path is pushed like any local file; RefreshWalletList on other devices
            // finds its name through WalletInfo.GetDeletedMarkerFilename and deletes their local
            // copy.
            string sMarkerFile = WalletInfo.CreateDeletedMarkerFile(aInfo.FileName);
            m_vFilesToPush.Add(sMarkerFile);
        }

        /* static */
        private void RepairMissingModifiedTimes(List<string> vLocals)
        {
            // For each given local path whose recorded time is DateTime.MinValue and whose file
            // exists, the file system's last write time in UTC is stored instead. Paths that are
            // missing on disk keep MinValue, so the merge treats them as older than any cloud
            // copy.
            foreach (string sFilePath in vLocals)
            {
                // Reads ModifiedTimes, which is null until RefreshWalletList or a completed
                // FindAllFiles has run, so this must not be called earlier.
                if (ModifiedTimes[sFilePath] == DateTime.MinValue && File.Exists(sFilePath))
                {
                    ModifiedTimes[sFilePath] = File.GetLastWriteTimeUtc(sFilePath);
                }
            }
            ModifiedTimes.Save(false);
        }

        /// <summary>
        /// Compares a keychain's local entry and header files with the cached cloud listing and
        /// fills the pull, push and delete queues, but starts no transfer; the caller runs
        /// CloudStartMergeKeychainEntries. A newer cloud container is fetched first and the rest of
        /// the merge is redone in Cloud_PullFileCompleted after it arrives. Called without a
        /// keychain, it reuses the one from the previous merge, which must not be null.
        /// </summary>
        public void MergeKeychainFiles(
            KeychainInfo aInfo = null,
            List<string> vDeletedEntries = null)
        {
            App.Singleton.Logging.Log("Merge: Start");
            if (m_aCloud != null)
            {
                App.Singleton.Logging.Log("CloudState " + m_aCloud.State);
            }
            if (!CloudAvailable || !CloudAuthorized || m_vCloudFiles == null)
            {
                App.Singleton.Logging.Log("Merge: Skip CloudAvailable " + CloudAvailable
                                         + " CloudAuthorized " + CloudAuthorized
                                         + " m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()));
                return;
            }

            // All three queues are cleared, so calling this while a queue chain is running
            // discards the remaining work and the completion handler of the running transfer finds
            // the head changed.
            m_vFilesToPull.Clear();
            m_vFilesToPush.Clear();
            m_vFilesToDelete.Clear();

            // Remembering the keychain lets the pull handler call this method again without
            // arguments after a container has been fetched.
            if (aInfo != null)
            {
                m_aCloudMergeKeychainInfo = aInfo;
            }
            else
            {
                aInfo = m_aCloudMergeKeychainInfo;
            }

            // A non-empty list passed in replaces the keychain's stored deleted entries; a null or
            // empty argument keeps the stored list, so an empty parameter cannot clear it.
            bool bHaveDeletedEntriesFromParameter = vDeletedEntries != null && vDeletedEntries.Count > 0;
            if (bHaveDeletedEntriesFromParameter)
            {
                // trust this source
                aInfo.Keychain.DeletedEntries = vDeletedEntries;
            }
            else
            {
                vDeletedEntries = aInfo.Keychain.DeletedEntries;
            }
            // The local cleanup of deleted entries runs before any file is compared, so removed
            // entries are not queued for a push.
            aInfo.CleanupLocalDeletedEntries();
            if (vDeletedEntries == null)
            {
                vDeletedEntries = new List<string>();
            }
            App.Singleton.Logging.Log("Merge: DeletedEntries count: " + (vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString()));

            // Missing times of local entry and header files are filled from the file system first,
            // so a file that was never recorded is not treated as infinitely old.
            RepairMissingModifiedTimes(aInfo.GetLocalFiles(true, true, false, false));

            // The newest container timestamp on each side decides the container path. With local
            // 100 and cloud 120 the cloud container is pulled and the method returns; with local
            // 120 and cloud 100, or no cloud container, the local container is pushed; with both
            // 100 entries are only extracted locally.
            long? nLatestLocalTimestamp = KeychainContainerFile.GetLatestLocalTimestamp(aInfo);
            long? nLatestCloudTimestamp = KeychainContainerFile.GetLatestCloudTimeStamp(aInfo, m_vCloudFiles);
            App.Singleton.Logging.Log("Merge: Latest Local  " + nLatestLocalTimestamp);
            App.Singleton.Logging.Log("Merge: Latest Cloud  " + nLatestCloudTimestamp);

            if (nLatestLocalTimestamp != null)
            {
                if (nLatestCloudTimestamp != null &&
                    nLatestCloudTimestamp > nLatestLocalTimestamp)
                {
                    // Returning right after queueing the pull skips the per-file comparison, which
                    // only makes sense once the container's entries are local; the pull handler
                    // extracts them and merges again.
                    m_containerfile = new KeychainContainerFile(
                        aInfo,
                        m_aModifiedTimes,
                        vDeletedEntries,
                        (long)nLatestCloudTimestamp);
                    m_vFilesToPull.Add(m_containerfile.FilePath);
                    return;
                }
                else
                {
                    m_containerfile = new KeychainContainerFile(
                        aInfo,
                        m_aModifiedTimes,
                        vDeletedEntries,
                        (long)nLatestLocalTimestamp);
                    // Unpacking the local container first lets IsNewerThanContainerEntryVersion
                    // below compare each entry file against the container's version of it.
                    m_containerfile.ExtractEntries();
                    // The push is queued only when the local container is strictly newer or the
                    // cloud has none; equal timestamps mean both sides hold the same container.
                    if (nLatestCloudTimestamp == null ||
                        nLatestLocalTimestamp > nLatestCloudTimestamp)
                    {
                        m_vFilesToPush.Add(m_containerfile.FilePath);
                    }
                }
            }
            else
            {
                // With no local container but one in the cloud, the cloud container is pulled
                // before anything else, exactly as in the cloud-newer case above.
                if (nLatestCloudTimestamp != null)
                {
                    m_containerfile = new KeychainContainerFile(
                        aInfo,
                        m_aModifiedTimes,
                        vDeletedEntries,
                        (long)nLatestCloudTimestamp);
                    m_vFilesToPull.Add(m_containerfile.FilePath);
                    return;
                }
                else
                {
                    // With no container on either side a container object with timestamp 0 is
                    // still created, because the code below always calls it.
                    m_containerfile = new KeychainContainerFile(
                        aInfo,
                        m_aModifiedTimes,
                        vDeletedEntries,
                        0);
                    // no need to delete in the cloud as there is none - we won't set
                    // the bool to turn off
                }
            }
            // Gives the container object the cloud listing so it can switch container handling off
            // when the cloud holds no container files.
            m_containerfile.DeactivateContainerOnLackOfCloudContainerfiles(m_vCloudFiles);

            string sLocalKeychainFolder = Path.GetDirectoryName(aInfo.FilePath);
            // Both lists cover only entry and header files; containers are handled above and
            // attachments by MergeKeychainAttachments.
            List<string> vLocals = aInfo.GetLocalFiles(true, true, false, false);
            List<CloudFile> vCloud = GetKeychainCloudFiles(
                aInfo, true, true, false /* with container processing*/);

            foreach (CloudFile aCloud in vCloud)
            {
                string sEntryGuid = GetEntryGuidFromFilename(aCloud.FileName, aInfo.WalletName);
                bool bIsEntryNotContainer = (sEntryGuid != "");
                // An entry GUID in the deleted list is queued for deletion in the cloud and never
                // pulled, so a deleted entry does not come back from another device.
                if (bIsEntryNotContainer && vDeletedEntries.Contains(sEntryGuid))
                {
                    m_vFilesToDelete.Add(aCloud.FileName);
                    continue;
                }

                string sLocalPath = Path.Combine(sLocalKeychainFolder, aCloud.FileName);
                // If the recorded time is DateTime.MinValue, as happens for a cloud file that is
                // not known locally, the cloud copy is newer and the file is pulled.
                DateTime aLocalModified = m_aModifiedTimes[sLocalPath];
                double dSecondsDiff = (aCloud.Modified - aLocalModified).TotalSeconds;
                // Differences within GLITCHSECONDS count as equal, so a local time of 10:00:05 and
                // a cloud time of 10:00:04 cause no transfer when that second lies inside the
                // window. The exception is a local file that is newer and was written by a quick
                // save: it always goes on to the newer-local branch.
                if (Math.Abs(dSecondsDiff) <= WalletInfo.GLITCHSECONDS && // rounding issues, last run only 1-2 seconds before is the problem
                    !( // a newer local file after a quick save is always compared
                    aLocalModified > aCloud.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalPath)
                    )
                )
                {
                    // no operation necessary (no conflict detection or merging needed in such cases)
                }
                else if (aLocalModified > aCloud.Modified)
                {
                    // A locally newer file is pushed only when the container does not already hold
                    // this version of it, which avoids re-uploading entries the container carries.
                    if (m_containerfile.IsNewerThanContainerEntryVersion(sLocalPath))
                    {
                        m_vFilesToPush.Add(sLocalPath);
                    }
                    else
                    {
                        // no push operation required due to the file already being available 
                        // in the remote container
                    }
                }
                else if (aLocalModified < aCloud.Modified)
                {
                    // The pull target is the local path; the cloud name is derived from it again
                    // by file name when the pull starts.
                    m_vFilesToPull.Add(sLocalPath);
                }
            }
            // Find Local Wallets not in the Cloud
            foreach (string sLocalPath in vLocals)
            {
                string sFileName = Path.GetFileName(sLocalPath);
                string sLocalEntryGuid = GetEntryGuidFromFilename(sFileName, aInfo.WalletName);
                // Local files without a cloud copy are pushed unless they belong to a deleted
                // entry or the container already holds them. For the header file the entry GUID is
                // empty, so the deleted check concerns only entry files.
                if (!m_vCloudFiles.ContainsKey(sFileName) &&
                    !vDeletedEntries.Contains(sLocalEntryGuid) &&
                    m_containerfile.IsNewerThanContainerEntryVersion(sLocalPath))
                {
                    m_vFilesToPush.Add(sLocalPath);
                }
            }

            // When nothing needs pulling and the container's threshold is exceeded, the local
            // files are packed into one container and the push queue is replaced by that single
            // upload; after it succeeds the push handler queues the older cloud files for
            // deletion.
            if (m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded())
            {
                m_containerfile.CreateFile(); // Copies the local files into the container
                m_vFilesToPush.Clear();
                m_vFilesToPush.Add(m_containerfile.FilePath);
            }
        }

        /// <summary>
        /// Builds the queues for a keychain's attachment files in the same way as
        /// MergeKeychainFiles but without containers: attachments listed in vAttachmentEntries are
        /// synced by time, while deleted or unlisted ones are queued for cloud deletion.
        /// vAttachmentEntries is used with Contains without a null check, so callers must pass a
        /// list. Like the entry merge it clears all three queues and starts nothing.
        /// </summary>
        public void MergeKeychainAttachments(
            KeychainInfo aInfo = null,
            List<string> vDeletedEntries = null,
            List<string> vAttachmentEntries = null)
        {
            App.Singleton.Logging.Log("Merge: Start");
            if (m_aCloud != null)
            {
                App.Singleton.Logging.Log("CloudState " + m_aCloud.State);
            }
            if (!CloudAvailable || !CloudAuthorized || m_vCloudFiles == null)
            {
                App.Singleton.Logging.Log("MergeAttachments: Skip CloudAvailable " + CloudAvailable
                                         + " CloudAuthorized " + CloudAuthorized
                                         + " m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()));
                return;
            }

            m_vFilesToPull.Clear();
            m_vFilesToPush.Clear();
            m_vFilesToDelete.Clear();

            if (aInfo != null)
            {
                m_aCloudMergeKeychainInfo = aInfo;
            }
            else
            {
                aInfo = m_aCloudMergeKeychainInfo;
            }

            bool bHaveDeletedEntriesFromParameter = vDeletedEntries != null && vDeletedEntries.Count > 0;
            if (bHaveDeletedEntriesFromParameter)
            {
                // trust this source
                aInfo.Keychain.DeletedEntries = vDeletedEntries;
            }
            else
            {
                vDeletedEntries = aInfo.Keychain.DeletedEntries;
            }
            // The attachment list passed in is stored on the keychain as given, including null.
            aInfo.AttachmentEntries = vAttachmentEntries;

            aInfo.CleanupLocalDeletedEntries();
            if (vDeletedEntries == null)
            {
                vDeletedEntries = new List<string>();
            }
            App.Singleton.Logging.Log("MergeAttachments: DeletedEntries count: " + (vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString()));

            string sLocalKeychainFolder = Path.GetDirectoryName(aInfo.FilePath);
            // Only attachment files get their missing times repaired here (the last GetLocalFiles
            // flag), because only attachments are compared below.
            RepairMissingModifiedTimes(aInfo.GetLocalFiles(false, true, false, true));

            // Passing null fetches every cloud attachment of the keychain, so unlisted ones can be
            // found and queued for deletion.
            Dictionary<string, CloudFile> vCloud = GetKeychainAttachmentCloudFiles(aInfo, null);
            foreach (KeyValuePair<string, CloudFile> kvp in vCloud)
            {
                CloudFile aCloud = kvp.Value;
                string sAttachmentGuid = GetAttachmentGuidFromFilename(aCloud.FileName, aInfo.WalletName);
                // An attachment whose GUID is deleted or no longer listed is removed from the
                // cloud instead of being transferred, so an attachment removed on one device also
                // leaves the cloud.
                if (vDeletedEntries.Contains(sAttachmentGuid) ||
                    !vAttachmentEntries.Contains(sAttachmentGuid))
                {
                    // Do not transfer or uselessly queue up the file
                    m_vFilesToDelete.Add(aCloud.FileName);
                    continue;
                }

                string sLocalPath = Path.Combine(sLocalKeychainFolder, aCloud.FileName);
                DateTime aLocalModified = m_aModifiedTimes[sLocalPath];
                double dSecondsDiff = (aCloud.Modified - aLocalModified).TotalSeconds;
                if (Math.Abs(dSecondsDiff) <= WalletInfo.GLITCHSECONDS && // rounding issues, last run only 1-2 seconds before is the problem
                    !( // a newer local file after a quick save is always compared
                    aLocalModified > aCloud.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalPath)
                    )
                )
                {
                    // no operation necessary (no conflict detection or merging needed in such cases)
                }
                else if (aLocalModified > aCloud.Modified)
                {
                    // For attachments, we always push (which is different for entries)
                    m_vFilesToPush.Add(sLocalPath);
                }
                else if (aLocalModified < aCloud.Modified)
                {
                    // A cloud attachment with no recorded local time falls here too, because
                    // DateTime.MinValue is older than any cloud time.
                    m_vFilesToPull.Add(sLocalPath);
                }
            }
            // Find Local Wallets not in the Cloud
            List<string> vLocals = aInfo.GetLocalFiles(false, false, false, true);
            // Local attachments missing from the cloud are pushed only if their GUID is listed; a
            // local file of a deleted or unlisted attachment stays in place and is not uploaded.
            foreach (string sLocalPath in vLocals)
            {
                string sFileName = Path.GetFileName(sLocalPath);
                string sAttachmentGuid = GetAttachmentGuidFromFilename(sFileName, aInfo.WalletName);
                // An unparsable name yields an empty GUID, which is pushed only if the list itself
                // contains an empty string.
                if (!m_vCloudFiles.ContainsKey(sFileName) &&
                    vAttachmentEntries.Contains(sAttachmentGuid))
                {
                    m_vFilesToPush.Add(sLocalPath);
                }
            }
            // No container handling for attachment files
        }

        /// <summary>
        /// Total queued operations of the current merge; it drops by one as each completion handler
        /// removes the head of its queue.
        /// </summary>
        public int NumEntriesToSync
        {
            get
            {
                return m_vFilesToPull.Count + m_vFilesToPush.Count + m_vFilesToDelete.Count;
            }
        }
        public int NumEntriesToPull
        {
            get
            {
                return m_vFilesToPull.Count;
            }
        }
        public int NumEntriesToPush
        {
            get
            {
                return m_vFilesToPush.Count;
            }
        }
        public int NumEntriesToDelete
        {
            get
            {
                return m_vFilesToDelete.Count;
            }
        }
        /// <summary>
        /// True while any queue still holds work; KeychainEntryCloudOperationActive reports the
        /// same value.
        /// </summary>
        public bool NeedsCloudSync
        {
            get
            {
                return NumEntriesToSync > 0;
            }
        }

        /// <summary>
        /// Starts the next queued operation: pulls first, then pushes, then deletions, always
        /// taking the head of the queue. The completion handlers remove that head and call this
        /// again, so the queues are drained one transfer at a time. False means nothing was
        /// started, either because the cloud is not usable, nothing is queued, or no keychain merge
        /// is set; the handlers then end the chain by raising KeychainEntriesMerged.
        /// </summary>
        public bool CloudStartMergeKeychainEntries()
        {
            if (!CloudAuthorized ||
                IsOnline() == false ||
                m_vCloudFiles == null)
            {
                return false;
            }
            if (!NeedsCloudSync)
            {
                return false;
            }
            if (m_aCloudMergeKeychainInfo == null)
            {
                return false;
            }

            string sLocalKeychainFolder = Path.GetDirectoryName(m_aCloudMergeKeychainInfo.FilePath);
            // The head of each queue must remain the item in flight, because the handlers remove
            // index 0 on completion without checking which file finished.
            if (m_vFilesToPull.Count > 0)
            {
                string sLocalPath = m_vFilesToPull[0];
                string sFileName = Path.GetFileName(sLocalPath);
                // The cloud name is the local file name, so a local path such as
                // documents/Home_x.spe is pulled from the cloud name "Home_x.spe".
                m_aCloud.PullFile(Path.GetFileName(sLocalPath), sLocalPath);
            }
            else
            if (m_vFilesToPush.Count > 0)
            {
                App.Singleton.Logging.Log("CloudStartMergeKeychainEntries " + m_aCloud.State);
                string sLocalPath = m_vFilesToPush[0];
                // The push passes the recorded local modified time along, and the push handler
                // stores the cloud's returned time for the same path afterwards.
                m_aCloud.PushFile(sLocalPath, Path.GetFileName(sLocalPath),
                                               m_aModifiedTimes[sLocalPath]);
            }
            else
            if (m_vFilesToDelete.Count > 0)
            {
                // Delete entries are plain cloud file names, not local paths.
                m_aCloud.DeleteFile(m_vFilesToDelete[0]);
            }
            // True only means one operation was requested; its result arrives through a completion
            // handler.
            return true;
        }

        /// <summary>
        /// Adds a file name to the combined list only when its extension is ".spm", so each
        /// keychain header appears once whether it is found locally, in the cloud, or in both.
        /// Names ending in ".esf" or ".wlt", names already listed, and any other names are skipped.
        /// </summary>
        private void ProcessAddToCombinedList(string sFileName, List<string> listCombinedFilenames)
        {
            string sFileNameWithoutExt = Path.GetFileNameWithoutExtension(sFileName);
            string sKeychainFileName = sFileNameWithoutExt + ".spm";
            string sWalletFileName = sFileNameWithoutExt + ".wlt";
            string sEsfFileName = sFileNameWithoutExt + ".esf";

            // Comparing the name with its own base name plus an extension is a case-sensitive
            // extension check: "Home.SPM" does not match ".spm" and is not listed.
            if (sFileName == sEsfFileName || sFileName == sWalletFileName)
            {
                return;
            }
            if (listCombinedFilenames.Contains(sFileName))
            {
                return;
            }
            // With both the local and the cloud pass calling this, a keychain present on both
            // sides yields one name, thanks to the duplicate check above.
            if (sFileName == sKeychainFileName)
            {
                listCombinedFilenames.Add(sFileName);
            }
        }

        //----------------------------------------------------------
        // Local wallet management
        //----------------------------------------------------------

        static private readonly object _locker_refresh_list = new object();
        /// <summary>
        /// The flag and the lock object are static, so two WalletManager instances would also wait
        /// for each other.
        /// </summary>
        static private bool m_bRefreshingList = false;

        /// <summary>
        /// Rebuilds the whole wallet list from the documents folder and the cached cloud listing,
        /// removes keychains that another device marked as deleted, sorts by wallet name and raises
        /// WalletListChanged. Existing WalletInfo objects are discarded and new ones created. Any
        /// exception during the rebuild is swallowed, and the list may then be partly filled.
        /// </summary>
        public void RefreshWalletList(bool fAfterFindAllFiles = false)
        {
            bool bShouldWait = false;
            // A second caller sleeps 500 ms while holding the lock, then retries, because continue
            // in a do-while jumps to the loop condition. The running refresh can only clear the
            // flag after the sleeper releases the lock, so callers take turns until the flag is
            // free.
            do {
                lock (_locker_refresh_list)
                {
                    if (m_bRefreshingList)
                    {
                        bShouldWait = true;
                        System.Threading.Thread.Sleep(500);
                        App.Singleton.Logging.Message("*** Already in RefreshWalletList!");
                        continue; // hard lock: wait until the other one completes
                    }

                    m_bRefreshingList = true;
                    App.Singleton.Logging.Info("*** RefreshWalletList locked.");
                    bShouldWait = false;
                }
            } while (bShouldWait);

            App.Singleton.Logging.Message("*** Clear and RefreshWalletList!");
            // The list is cleared before the rebuild, so enumerating the manager from another
            // thread during a refresh sees a partly built list.
            m_vWalletList.Clear();
            try
            {
                string sDocumentsPath = App.Singleton.MyDocumentsPath;

                // Run the modified times
                if (m_aModifiedTimes == null)
                {
                    // This is where the modified-times store is first created when no FindAllFiles
                    // has completed yet; many other methods depend on it existing.
                    m_aModifiedTimes = new FileModifiedTimes();
                }

                List<string> listCombinedFilenames = new List<string>();

                // Add Local wallets
                string[] vFilenames = Directory.GetFiles(sDocumentsPath);
                // Local names are added before cloud names, but the combined list holds only
                // ".spm" names, so plain wallet files are not listed.
                if (vFilenames != null)
                {
                    foreach (string sFilePath in vFilenames)
                    {
                        // Check if file name only is present, but no full wallet info
                        string sFileName = Path.GetFileName(sFilePath);
                        ProcessAddToCombinedList(sFileName, listCombinedFilenames);
                    }
                }
                // Add Cloud wallets
                if (m_vCloudFiles != null)
                {
                    // Only names present in the cached cloud listing are considered; with no
                    // listing fetched yet the list holds local keychains only.
                    foreach (CloudFile aCloudFile in m_vCloudFiles.Values)
                    {
                        string sFileName = aCloudFile.FileName;
                        if (Path.GetExtension(sFileName) == ".esf")
                        {
                            continue; // don't display SDR containers etc.
                        }
                        ProcessAddToCombinedList(sFileName, listCombinedFilenames);
                    }
                }

                // Sort the wallets and display them
                foreach (string sFileName in listCombinedFilenames)
                {
                    // Construct the path and the wallet info
                    string sPath = "";
                    // The path is the local file's full path when the file exists locally;
                    // otherwise the documents folder is combined with the cloud name, giving the
                    // path a later pull would write to.
                    if (sPath == "")
                    {
                        foreach (string sFilePath in vFilenames)
                        {
                            if (Path.GetFileName(sFilePath) == sFileName)
                            {
                                sPath = sFilePath;
                                break;
                            }
                        }
                    }
                    if (sPath == "")
                    {
                        sPath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
                    }
                    WalletInfo aWalletInfo = null;
                    string sFileExt = Path.GetExtension(sFileName);
                    // A keychain whose deleted marker is present in the cloud is removed locally
                    // and not listed; otherwise a KeychainInfo is built for it.
                    if (sFileExt == ".spm")
                    {
                        string sKeychainName = Path.GetFileNameWithoutExtension(sFileName);
                        string sKeychainRemoteDeletedMarker = WalletInfo.GetDeletedMarkerFilename(sFileName);
                        // The marker name is derived from the header name by
                        // WalletInfo.GetDeletedMarkerFilename, the same file that
                        // DeleteKeychainFromCloud uploads.
                        bool bRemoteDeleted = m_vCloudFiles != null && m_vCloudFiles.ContainsKey(sKeychainRemoteDeletedMarker);
                        // Local removal writes a local marker, deletes every entry file of that
                        // keychain found in the folder, then the header; File.Delete does not
                        // throw for a file that does not exist, so a cloud-only keychain passes
                        // this step too.
                        if (bRemoteDeleted && vFilenames!=null)
                        {
                            // Delete local files

                            // Walk through the keychain file list and find the entries
                            WalletInfo.CreateDeletedMarkerFile(sFileName);
                            foreach (string sFilePath in vFilenames)
                            {
                                if (IsKeychainEntryFile(Path.GetFileName(sFilePath), sKeychainName))
                                {
                                    File.Delete(sFilePath);
                                }
                            }
                            File.Delete(sPath);
                        }
                        else
                        {
                            // The two-argument KeychainInfo constructor is used here, unlike
                            // CreateWallet, which also passes the current NTP time.
                            aWalletInfo = new KeychainInfo(this, sPath);
                        }
                    }
                    else
                    {
                        aWalletInfo = new WalletInfo(this, sPath);
                    }

                    // Add the wallet info to list of available wallets
                    if (aWalletInfo != null)
                    {
                        // Assign the cloud file, if any
                        if (m_vCloudFiles != null && m_vCloudFiles.ContainsKey(sFileName))
                        {
                            // The cloud file is looked up by exact name, so sync state is only
                            // available for names that match the cloud listing character for
                            // character.
                            aWalletInfo.CloudFile = m_vCloudFiles[sFileName];
                        }
                        m_vWalletList.Add(aWalletInfo);
                    }
                }

                // comparison delegates
                m_vWalletList.Sort(delegate (WalletInfo x, WalletInfo y) {
                    // Null entries sort first, though only non-null infos are added above.
                    if (x == null && y == null)
                    {
                        return 0;
                    }
                    else if (x == null)
                    {
                        return -1;
                    }
                    else if (y == null)
                    {
                        return 1;
                    }
                    else
                    {
                        // string.CompareTo compares by the current culture, so the order can
                        // differ between cultures; _Insert and CreateWallet use WalletInfo's own
                        // comparison through BinarySearch on this sorted list.
                        return x.WalletName.CompareTo(y.WalletName);
                    }
                });
                // Passes whether this refresh follows a completed cloud listing, so listeners can
                // tell a cloud-driven refresh from a local one.
                OnWalletListChanged(new WalletListChangedEventArgs(fAfterFindAllFiles));
            }
            catch (Exception)
            {
            }

            // The flag is released outside the try, so even a refresh that threw lets waiting
            // callers proceed.
            lock (_locker_refresh_list)
            {
                m_bRefreshingList = false;
                App.Singleton.Logging.Info("*** RefreshWalletList unlocked.");
            }
        }

        /// <summary>
        /// Reads the list through Main.WalletManager, which the constructor points at this
        /// instance. With fAddESF set, entries whose file name ends in ".esf" are included along
        /// with the keychains.
        /// </summary>
        public List<WalletInfo> GetKeychainList(bool fAddESF)
        {
            List<WalletInfo> listAll = Main.WalletManager.WalletList;
            List<WalletInfo> listKeychain = new List<WalletInfo>();
            foreach (WalletInfo aWalletInfo in listAll)
            {
                if (aWalletInfo is KeychainInfo || 
                    (fAddESF && Path.GetExtension(aWalletInfo.FileName) == ".esf"))
                {
                    listKeychain.Add(aWalletInfo);
                }
            }
            return listKeychain;
        }

        //----------------------------------------------------------
        // Cloud wallet management
        //----------------------------------------------------------

        public void ConnectCloud(ICloudService aCloud)
        {
            // Cloud disconnect
            if (aCloud == null && m_aCloud != null)
            {
                // DON'T DELETE!
                App.Singleton.Logging.Message("WalletManager.ConnectCloud Disconnect");

                // Cloud disconnect requires deleting of credentials
                m_aCloud.DeleteCredentials();

                // Delete local cloud wallets
                string[] vFilePaths = Directory.GetFiles(App.Singleton.MyDocumentsPath);
                // ConnectCloud with null while a cloud is set disconnects: the service deletes its
                // stored credentials and every ".wlt" file in the documents folder is deleted.
                // Passing a different service then swaps the event handlers, drops the cached
                // cloud listing and stores the service name, or "NONE", in the settings; the list
                // is always rebuilt at the end.
                foreach (string sFilePath in vFilePaths)
                {
                    if (sFilePath.EndsWith(".wlt"))
                    {
                        File.Delete(sFilePath);
                    }
                }
            }
            // Different cloud change
            if (aCloud != m_aCloud)
            {
                // Outgoing cloud
                if (m_aCloud != null)
                {
                    // Any running authorization, listing or transfer is cancelled before the
                    // handlers are detached, so no completion of the old service touches the new
                    // state.
                    CloudCancel();
                    m_aCloud.StateChanged -= Cloud_StateChanged;
                    m_aCloud.FindAllFilesCompleted -= Cloud_FindAllFilesCompleted;
                    m_aCloud.PullFileCompleted -= Cloud_PullFileCompleted;
                    m_aCloud.PushFileCompleted -= Cloud_PushFileCompleted;
                    m_aCloud.DeleteFileCompleted -= Cloud_DeleteFileCompleted;
                    m_aCloud = null;
                }
                // Incoming cloud
                m_aCloud = aCloud;
                // The cached listing belongs to the old service; until the new one finishes
                // FindAllFiles, merges and keychain file lookups see no cloud files.
                m_vCloudFiles = null;
                if (m_aCloud != null)
                {
                    m_aCloud.StateChanged += Cloud_StateChanged;
                    m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
                    m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
                    m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
                    m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
                }
                // Change notification
                if (m_aCloud != null)
                {
                    // Listeners are notified only when a new service is connected; switching to no
                    // cloud raises no authorization change here.
                    OnCloudAuthorizedChanged(EventArgs.Empty);
                    App.Singleton.Logging.Message("WalletManager.ConnectCloud Setting Cloud Service " + m_aCloud.Name);
                }
                else
                {
                    App.Singleton.Logging.Message("WalletManager.ConnectCloud Setting Cloud Service NONE");
                }
                // The constructor reads this value back on the next start and hands it to
                // CloudFactory.Create unless it is "NONE".
                AppBase.App.Singleton.Settings.SetValue("WalletManager_CloudService", m_aCloud != null ? m_aCloud.Name : "NONE");
            }
            // Always refresh after connect or disconnect
            RefreshWalletList();
        }

        public ICloudService Cloud
        {
            get { return m_aCloud; }
        }

        /// <summary>
        /// Available means a service exists and is neither in the Unknown state nor disposed; it
        /// may still be authorizing.
        /// </summary>
        public bool CloudAvailable
        {
            get
            {
                return m_aCloud != null &&
                       m_aCloud.State != CloudState.Unknown &&
                       m_aCloud.State != CloudState.Disposed;
            }
        }

        /// <summary>
        /// Authorized is Available minus the Authorizing state, so it is the stricter of the two
        /// checks and the one used before every transfer.
        /// </summary>
        public bool CloudAuthorized
        {
            get
            {
                return m_aCloud != null &&
                       m_aCloud.State != CloudState.Authorizing &&
                       m_aCloud.State != CloudState.Disposed &&
                       m_aCloud.State != CloudState.Unknown;
            }
        }

        /// <summary>
        /// True once a FindAllFiles has completed with a file list since the last cloud change or
        /// disconnect.
        /// </summary>
        public bool CloudHaveFileInfos
        {
            get
            {
                return m_vCloudFiles != null;
            }
        }

        public bool CloudStartFindAllFiles()
        {
            // The listing is only requested when authorized and online; exceptions from the
            // service turn into false instead of propagating.
            if (!CloudAuthorized || !IsOnline())
            {
                return false;
            }
            try
            {
                // Cloud Service begins authorizing immediately
                m_aCloud.FindAllFiles();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a single-wallet pull into the wallet's local path, taking the cloud name from
        /// that path. The wallet is remembered in m_aCloudWalletInfo for the completion handler and
        /// forgotten again if starting throws.
        /// </summary>
        public bool CloudStartPullFile(WalletInfo aWalletInfo)
        {
            if (!CloudAuthorized || !IsOnline())
            {
                return false;
            }
            try
            {
                m_aCloudWalletInfo = aWalletInfo;
                m_aCloud.PullFile(Path.GetFileName(aWalletInfo.FilePath), aWalletInfo.FilePath);
                return true;
            }
            catch (Exception)
            {
                m_aCloudWalletInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Starts a single-wallet push of the local file under its file name, with the recorded
        /// modified time; like the pull, the target is remembered for the handler and cleared if
        /// starting fails.
        /// </summary>
        public bool CloudStartPushFile(WalletInfo aWalletInfo)
        {
            if (!CloudAuthorized || !IsOnline())
            {
                return false;
            }
            try
            {
                m_aCloudWalletInfo = aWalletInfo;
                // The recorded time is read from m_aModifiedTimes, so this needs the
                // modified-times store to exist.
                m_aCloud.PushFile(aWalletInfo.FilePath, Path.GetFileName(aWalletInfo.FilePath),
                                               m_aModifiedTimes[aWalletInfo.FilePath]);
                return true;
            }
            catch (Exception)
            {
                m_aCloudWalletInfo = null;
                return false;
            }
        }

        public void CloudCancel()
        {
            if (m_aCloud != null)
            {
                CloudState aCloudState = m_aCloud.State;
                // Cancel is only called in busy states, so an idle or disposed service is never
                // asked to cancel.
                if (aCloudState == CloudState.Authorizing ||
                    aCloudState == CloudState.FindingAllFiles ||
                    aCloudState == CloudState.PushingFile ||
                    aCloudState == CloudState.PullingFile ||
                    aCloudState == CloudState.FileOperationInProgress)
                {
                    m_aCloud.Cancel();
                }
            }
        }

        private void Cloud_StateChanged(object sender, EventArgs e)
        {
            // Service events may arrive on any thread, so all work runs through the invoker on the
            // UI thread.
            m_fnInvoker(() =>
            {
                // Cloud service disconnected
                if (m_aCloud.State == CloudState.Unknown)
                {
                    // A service that fell back to Unknown has disconnected: the listing is
                    // dropped, the list rebuilt from local files only and listeners told that
                    // authorization changed.
                    m_vCloudFiles = null;
                    RefreshWalletList();
                    OnCloudAuthorizedChanged(EventArgs.Empty);
                }
                // Cloud service connected
                if (m_aCloud.State != CloudState.Unknown)
                {
                    CloudState aCloudState = m_aCloud.State;
                }
            });
        }

        private void Cloud_FindAllFilesCompleted(object sender, CloudFindAllFilesAsyncCompletedEventArgs e)
        {
            m_fnInvoker(() =>
            {
                // A completion without a file list, for example after an error, keeps the previous
                // cached listing.
                if (e.Files != null)
                {
                    // The cache is keyed by exact file name; if the service reports the same name
                    // twice, the later entry replaces the earlier one.
                    m_vCloudFiles = new Dictionary<string, CloudFile>();
                    foreach (CloudFile aFile in e.Files)
                    {
                        m_vCloudFiles[aFile.FileName] = aFile;
                    }
                    // Update modified times
                    if (m_aModifiedTimes == null)
                    {
                        m_aModifiedTimes = new FileModifiedTimes();
                    }
                    // The modified-times store is given the same dictionary instance, so later
                    // changes to the cache are visible to it.
                    m_aModifiedTimes.CloudFiles = m_vCloudFiles;
                }

                // The rebuild is flagged as following a cloud listing, and AsyncCompleted fires
                // after it, so listeners see the refreshed list.
                RefreshWalletList(true);
                OnAsyncCompleted(e);
            });
        }

        private void Cloud_PullFileCompleted(object sender, CloudPullFileAsyncCompletedEventArgs e)
        {
            m_fnInvoker(() =>
            {
                // The single-wallet target is taken and cleared first; a null value means this
                // pull belongs to the keychain merge queue.
                WalletInfo aWalletInfo = m_aCloudWalletInfo;
                m_aCloudWalletInfo = null;
                // A successful single-wallet pull copies the cloud time into the wallet info; a
                // successful merge pull records the cloud time for the local path and removes the
                // queue head.
                if (!e.Cancelled && e.Error == null)
                {
                    if (aWalletInfo != null)
                    {
                        // From WalletInfo UI
                        // Update wallet info
                        if (m_vCloudFiles.ContainsKey(aWalletInfo.FileName))
                        {
                            aWalletInfo.CloudFile = m_vCloudFiles[aWalletInfo.FileName];
                            aWalletInfo.ModifiedTime = aWalletInfo.CloudFile.Modified;
                            m_aModifiedTimes.Save(save: false);
                        }
                        OnWalletListChanged(new WalletListChangedEventArgs(false));
                    }
                    else
                    {
                        // From MergeKeychainFiles
                        string sPath = e.FileName;
                        // The cloud listing must contain the pulled file's name here, otherwise
                        // the dictionary lookup throws.
                        m_aModifiedTimes[sPath] = m_vCloudFiles[Path.GetFileName(sPath)].Modified;
                        if (m_vFilesToPull.Count > 0)
                        {
                            m_vFilesToPull.RemoveAt(0);
                        }

                        // A pulled container is unpacked and the merge is rebuilt from scratch,
                        // which clears and refills the queues with what is still needed now that
                        // its entries are local.
                        if (KeychainContainerFile.IsContainerFile(sPath, m_containerfile.KeychainInfo))
                        {
                            // process containerfile after pulling
                            m_containerfile.ExtractEntries();
                            MergeKeychainFiles();
                        }
                        // After the pulls are done, an exceeded threshold packs the local files
                        // into a new container and the merge is rebuilt so that container gets
                        // pushed.
                        if (m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded())
                        {
                            m_containerfile.CreateFile(); // Copies the local files into the container
                            MergeKeychainFiles();
                        }

                        // If nothing else remains, the recorded times are saved and
                        // KeychainEntriesMerged ends the chain.
                        if (!CloudStartMergeKeychainEntries())
                        {
                            m_aModifiedTimes.Save(save: false);
                            OnKeychainEntriesMerged(System.EventArgs.Empty);
                        }
                    }
                }
                else
                {
                    App.Singleton.Logging.Message("Error pulling file " + e.FileName + ": " +
                        (e.Cancelled ? "Cancelled" : e.Error.ToString()));
                    // A failed or cancelled merge pull is dropped from the queue and the chain
                    // continues, so one bad file does not stop the rest; a failed single-wallet
                    // pull only logs.
                    if (aWalletInfo == null)
                    {
                        if (m_vFilesToPull.Count > 0)
                        {
                            m_vFilesToPull.RemoveAt(0);
                        }

                        if (!CloudStartMergeKeychainEntries())
                        {
                            m_aModifiedTimes.Save(save: false);
                            OnKeychainEntriesMerged(System.EventArgs.Empty);
                        }
                    }
                }
                OnAsyncCompleted(e);
            });
        }

        /// <summary>
        /// Stamps a locally saved keychain entry with the current NTP time, so the next merge sees
        /// the local file as newer than its cloud copy and pushes it.
        /// </summary>
        public void OnKeychainEntrySaved(string sFilePath)
        {
            DateTime aTimestamp = NTPServerRequest.Get();
            m_aModifiedTimes[sFilePath] = aTimestamp; // Setting after local modify before Merge
            m_aModifiedTimes.Save(false);
        }

        //
        // Search procedures
        //

        protected int _GetCloudFileIndex(string sFileName)
        {
            // Returns the position of the name in the enumeration order of the cached listing's
            // values, or -1 when the name is missing or no listing is cached; the match is exact
            // and case-sensitive.
            if (m_vCloudFiles == null)
            {
                return -1;
            }
            int nIndex = 0;
            foreach (CloudFile aFile in m_vCloudFiles.Values)
            {
                if (aFile.FileName == sFileName)
                {
                    return nIndex;
                }
                nIndex++;
            }
            return -1;
        }

        /// <summary>
        /// Unlike FindWallet this matches the file name case-sensitively and returns the list
        /// position, or -1.
        /// </summary>
        protected int _GetWalletFileIndex(string sFileName)
        {
            int nIndex = 0;
            foreach (WalletInfo aWalletInfo in m_vWalletList)
            {
                if (aWalletInfo.FileName == sFileName)
                {
                    return nIndex;
                }
                nIndex++;
            }
            return -1;
        }

        private void Cloud_PushFileCompleted(object sender, CloudPushFileAsyncCompletedEventArgs e)
        {
            m_fnInvoker(() =>
            {
                // As in the pull handler, a null single-wallet target marks a push from the
                // keychain merge queue.
                WalletInfo aWalletInfo = m_aCloudWalletInfo;
                m_aCloudWalletInfo = null;
                if (!e.Cancelled && e.Error == null)
                {
                    if (aWalletInfo != null)
                    {
                        // From WalletInfoActivity
                        // Update wallet info
                        if (e.CloudFile != null)
                        {
                            // A successful single-wallet push takes the cloud's returned file data
                            // as the wallet's cloud state and time, and also updates the cached
                            // listing when one exists.
                            aWalletInfo.CloudFile = e.CloudFile;
                            aWalletInfo.ModifiedTime = e.CloudFile.Modified;
                            m_aModifiedTimes.Save(save: false);

                            if (m_vCloudFiles != null)
                                m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
                        }
                        OnWalletListChanged(new WalletListChangedEventArgs(false));
                    }
                    else
                    {
                        // From MergeKeychainFiles
                        m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
                        // update also the displayed wallets/keychains
                        int nIndexWL = _GetWalletFileIndex(e.CloudFile.FileName);
                        // The pushed file may be a listed keychain header, whose displayed entry
                        // then gets the new cloud file data too.
                        if (nIndexWL >= 0)
                        {
                            WalletInfo aFoundWalletInfo = m_vWalletList[nIndexWL];
                            aFoundWalletInfo.CloudFile = e.CloudFile;
                        }


                        // The cloud's modified time is stored for the queue head's local path, so
                        // the next merge finds both sides equal and does not push it again.
                        if (m_vFilesToPush.Count > 0)
                        {
                            string sPath = m_vFilesToPush[0];
                            // sFilePath is local and in m_vFilesToPush
                            m_aModifiedTimes[sPath] = e.CloudFile.Modified;

                            m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
                            m_vFilesToPush.RemoveAt(0);
                        }
                        else
                        {
                            App.Singleton.Logging.Message("Cloud_PushFileCompleted " + e.CloudFile.FileName + " but list is empty");
                        }

                        // After a container push the keychain's other cloud files are queued for
                        // deletion. Both entry files and container files are selected by the
                        // flags, so every such cloud file except the container just pushed is
                        // removed.
                        if (KeychainContainerFile.IsContainerFile(
                            e.CloudFile.FileName, m_aCloudMergeKeychainInfo))
                        {
                            List<CloudFile> listFiles =
                                GetKeychainCloudFiles(m_aCloudMergeKeychainInfo, true, false, true);
                            // Previously existing containerfiles must be deleted after a successfull push
                            //  This happens in a post processing pass of merges in OnPushFileCompleted
                            //  as it would be inefficient to check before uploading a new containerfile
                            //  for possibly deleting it right after.
                            foreach (CloudFile aFile in listFiles)
                            {
                                if (aFile.FileName != e.CloudFile.FileName)
                                {
                                    m_vFilesToDelete.Add(aFile.FileName);
                                    App.Singleton.Logging.Log("Container pushed: Delete " + aFile.FileName);
                                }
                            }
                        }

                        // As with pulls, an empty queue saves the times and ends the chain with
                        // KeychainEntriesMerged.
                        if (!CloudStartMergeKeychainEntries())
                        {
                            m_aModifiedTimes.Save(save: false);
                            OnKeychainEntriesMerged(System.EventArgs.Empty);
                        }
                    }
                }
                else
                {
                    App.Singleton.Logging.Message("Error pushing file " + ((e.CloudFile==null) ? "null" : e.CloudFile.FileName)
                                    + ": " + (e.Cancelled ? "Cancelled" : e.Error.ToString()));
                    // A failed merge push is removed from the queue head and the chain continues;
                    // a failed single-wallet push is only logged.
                    if (aWalletInfo == null)
                    {
                        if (m_vFilesToPush.Count > 0)
                        {
                            m_vFilesToPush.RemoveAt(0);
                        }
                        else
                        {
                            App.Singleton.Logging.Message("Cloud_PushFileCompleted_OnErrorOrCancel " + ((e.CloudFile==null) ? "null" : e.CloudFile.FileName) + " but list is empty");
                        }

                        if (!CloudStartMergeKeychainEntries())
                        {
                            m_aModifiedTimes.Save(save: false);
                            OnKeychainEntriesMerged(System.EventArgs.Empty);
                        }
                    }
                }
                OnAsyncCompleted(e);
            });
        }

        private void Cloud_DeleteFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            m_fnInvoker(() =>
            {
                // A null target means the deletion came from the merge queue; a single-wallet
                // deletion drops the wallet's cloud file from the cache and clears its cloud link.
                WalletInfo aWalletInfo = m_aCloudWalletInfo;
                m_aCloudWalletInfo = null;
                if (!e.Cancelled && e.Error == null)
                {
                    if (aWalletInfo != null)
                    {
                        // From WalletInfoActivity
                        // Update wallet info
                        if (m_vCloudFiles.ContainsKey(aWalletInfo.FileName))
                        {
                            m_vCloudFiles.Remove(aWalletInfo.FileName);
                            aWalletInfo.CloudFile = null;
                        }
                        OnWalletListChanged(new WalletListChangedEventArgs(false));
                    }
                    else
                    {
                        // From MergeKeychainFiles
                        if (m_vFilesToDelete.Count > 0)
                        {
                            // Queue entries may be names or paths; Path.GetFileName reduces either
                            // to the cache key before it is removed.
                            string sFilename = Path.GetFileName(m_vFilesToDelete[0]);
                            if (m_vCloudFiles.ContainsKey(sFilename))
                            {
                                m_vCloudFiles.Remove(sFilename);
                            }
                            m_vFilesToDelete.RemoveAt(0);
                        }

                        // Unlike the pull and push handlers, the end of the chain here raises
                        // KeychainEntriesMerged without saving the modified times.
                        if (!CloudStartMergeKeychainEntries())
                        {
                            OnKeychainEntriesMerged(System.EventArgs.Empty);
                        }
                    }
                }
                else
                {
                    // A failed merge deletion is still removed from the queue, so the file stays
                    // in the cloud and is queued again by the next merge.
                    if (aWalletInfo == null)
                    {
                        if (m_vFilesToDelete.Count > 0)
                        {
                            m_vFilesToDelete.RemoveAt(0);
                        }

                        if (!CloudStartMergeKeychainEntries())
                        {
                            OnKeychainEntriesMerged(System.EventArgs.Empty);
                        }
                    }
                }
                OnAsyncCompleted(e);
            });
        }

        //----------------------------------------------------------
        // Events
        //----------------------------------------------------------

        public event EventHandler<AsyncCompletedEventArgs> AsyncCompleted;
        /// <summary>
        /// WalletListChanged carries whether the change followed a cloud listing;
        /// KeychainEntriesMerged fires once per finished queue chain.
        /// </summary>
        public event EventHandler<WalletListChangedEventArgs> WalletListChanged;
        public event EventHandler KeychainEntriesMerged;
        public event EventHandler CloudAuthorizedChanged;

        /// <summary>
        /// The raise helpers call the handlers only when at least one is subscribed, on the thread
        /// that calls them.
        /// </summary>
        protected virtual void OnAsyncCompleted(AsyncCompletedEventArgs e)
        {
            if (AsyncCompleted != null)
            {
                AsyncCompleted(this, e);
            }
        }

        protected virtual void OnWalletListChanged(WalletListChangedEventArgs e)
        {
            if (WalletListChanged != null)
            {
                WalletListChanged(this, e);
            }
        }

        protected virtual void OnKeychainEntriesMerged(EventArgs e)
        {
            if (KeychainEntriesMerged != null)
            {
                KeychainEntriesMerged(this, e);
            }
        }

        protected virtual void OnCloudAuthorizedChanged(EventArgs e)
        {
            if (CloudAuthorizedChanged != null)
            {
                CloudAuthorizedChanged(this, e);
            }
        }

        /// <summary>
        /// The wallet argument is not used; any change notification saves all recorded times.
        /// </summary>
        internal void NotifyWalletInfoChanged(WalletInfo aWallet)
        {
            m_aModifiedTimes.Save(save: true);
        }

        /// <summary>
        /// BinarySearch returns the bitwise complement of the insertion point when no match exists,
        /// so ~nIndex keeps the list sorted: with entries A and C, inserting B gives -2, and ~(-2)
        /// = 1. An equal entry already present means nothing is inserted.
        /// </summary>
        private void _Insert(WalletInfo aWalletInfo)
        {
            int nIndex = m_vWalletList.BinarySearch(aWalletInfo);
            if (nIndex < 0)
            {
                m_vWalletList.Insert(~nIndex, aWalletInfo);
            }
        }

        //---------------------------------------------------------------------------
        // _FindCloudFile
        //-------------------------------------------------------------------------**

        private CloudFile _FindCloudFile(WalletInfo aWallet)
        {
            // Matches names without regard to case, unlike the dictionary lookups elsewhere, so
            // "Home.spm" finds a cloud file named "HOME.SPM".
            if (m_vCloudFiles != null)
            {
                foreach (CloudFile aFile in m_vCloudFiles.Values)
                {
                    if (String.Compare(aWallet.FileName, aFile.FileName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        return aFile;
                    }
                }
            }
            return null;
        }

        //============================================================================
        // IList FACADE
        // Implement the IList interface purely as a facade for a wallet info vector
        //============================================================================

        public int IndexOf(WalletInfo aItem)
        {
            // Reads pass straight to the inner list; every method that would change it throws
            // NotSupportedException.
            return m_vWalletList.IndexOf(aItem);
        }

        /// <summary>
        /// The list can only change through this class's own methods, so outside callers cannot
        /// break its sort order.
        /// </summary>
        public void Insert(int nIndex, WalletInfo aItem)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int nIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The indexer reads the current list; an index taken before a RefreshWalletList may point
        /// at a different wallet afterwards.
        /// </summary>
        public WalletInfo this[int nIndex]
        {
            get { return m_vWalletList[nIndex]; }
            set { throw new NotSupportedException(); }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return m_vWalletList.GetEnumerator();
        }

        public void Add(WalletInfo aItem)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(WalletInfo aItem)
        {
            return m_vWalletList.Contains(aItem);
        }

        public void CopyTo(WalletInfo[] vArray, int nArrayIndex)
        {
            m_vWalletList.CopyTo(vArray, nArrayIndex);
        }

        public int Count
        {
            get { return m_vWalletList.Count; }
        }

        /// <summary>
        /// Always true, matching the mutators that throw.
        /// </summary>
        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool KeychainEntryCloudOperationActive
        {
            get { return NeedsCloudSync; }
        }

        //=============================================
        // MEMBERS
        //=============================================

        protected InvokeAction m_fnInvoker;

        /// <summary>
        /// Sorted by wallet name after each refresh; rebuilt from scratch by RefreshWalletList.
        /// </summary>
        private List<WalletInfo> m_vWalletList;
        private string m_sWalletListFilePath;
        /// <summary>
        /// Null until RefreshWalletList or a completed FindAllFiles creates it; stores per-path
        /// modified times used by all sync decisions.
        /// </summary>
        private FileModifiedTimes m_aModifiedTimes;

        private ICloudService m_aCloud;
        /// <summary>
        /// Cached cloud listing keyed by file name; null until a listing arrives and again after a
        /// disconnect or service change.
        /// </summary>
        private Dictionary<string, CloudFile> m_vCloudFiles;
        /// <summary>
        /// Target of the single running non-merge transfer; each completion handler reads and
        /// clears it before anything else.
        /// </summary>
        private WalletInfo m_aCloudWalletInfo;

        /// <summary>
        /// Container of the keychain being merged, created anew by each MergeKeychainFiles call and
        /// used by the pull handler afterwards.
        /// </summary>
        private KeychainContainerFile m_containerfile;
        private KeychainInfo m_aCloudMergeKeychainInfo;

        /// <summary>
        /// The merge queues hold local paths for pulls and pushes and cloud names for deletions;
        /// index 0 is always the operation in flight.
        /// </summary>
        private List<string> m_vFilesToPull = new List<string>();
        private List<string> m_vFilesToPush = new List<string>();
        private List<string> m_vFilesToDelete = new List<string>();

        private bool m_bMergeAttachments = true;

        internal List<WalletInfo> WalletList { get { return m_vWalletList; } }
        /// <summary>
        /// Exposes the same store instance the merge code uses, so it is null until the first
        /// refresh or listing.
        /// </summary>
        public FileModifiedTimes ModifiedTimes { get { return m_aModifiedTimes; } }

        /// <summary>
        /// Enable/disable the transfer of attachments for the merge routines.
        /// </summary>
        public bool MergeAttachments
        { 
            get
            {
                return m_bMergeAttachments;
            }

            set
            {
                m_bMergeAttachments = value;
            }
        }

        /// <summary>
        /// Removing through the list interface is not supported; DeleteWallet is the way to remove
        /// a wallet.
        /// </summary>
        public bool Remove(WalletInfo aItem)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The generic enumerator walks the inner list directly, so a refresh during enumeration
        /// makes it throw.
        /// </summary>
        IEnumerator<WalletInfo> IEnumerable<WalletInfo>.GetEnumerator()
        {
            return ((IEnumerable<WalletInfo>)m_vWalletList).GetEnumerator();
        }

        private DateTime m_dtLastOnlineCheck = DateTime.MinValue;
        private bool m_fIsOnline = false;
        /// <summary>
        /// The online check is cached for 5 seconds: with an offline result at t = 0, a call at t =
        /// 3 returns false from the cache without checking again and without showing a message even
        /// when fShowErrorMessage is set; the first call always checks because the last check time
        /// starts at DateTime.MinValue.
        /// </summary>
        public bool IsOnline(bool fShowErrorMessage = false)
        {
            if ((DateTime.UtcNow - m_dtLastOnlineCheck).TotalSeconds < 5)
            {
                return m_fIsOnline;
            }

            string sServer = "";
            m_fIsOnline = Galvira.Util.OnlineStatus.IsOnline(sServer);
            m_dtLastOnlineCheck = DateTime.UtcNow;

            // The error message is shown only by a call that actually ran the check and found the
            // network unavailable.
            if (!m_fIsOnline)
            {
                if (fShowErrorMessage)
                {
                    MsgBox.ShowError(Text.GetStringByName("startactivity_networknotavailable"));
                }
            }
            return m_fIsOnline;
        }
    }
}
