using System;

namespace Galvira
{
    /// <summary>Information about an account as saved in the wallets being synchronized.</summary>
    internal sealed class WalletSyncInfo
    {
        /// <summary>
        /// The sync type is fixed at construction and only readable afterwards; the remote name and
        /// time are set separately and stay null and DateTime.MinValue until then.
        /// </summary>
        private WalletSyncType      m_nSyncType;
        private string              m_sRemoteFileName;
        private DateTime            m_tRemoteModifiedTime;

        #region Construction

        /// <summary>Initializes the WalletSyncInfo.</summary>
        public WalletSyncInfo(WalletSyncType nSyncType)
        {
            m_nSyncType = nSyncType;
        }

        #endregion

        #region Properties

        /// <summary>Gets the type of sync that was recorded.</summary>
        internal WalletSyncType SyncType
        {
            get {return m_nSyncType;}
        }

        /// <summary>Gets or sets the remote file name.</summary>
        internal string RemoteFileName
        {
            get {return m_sRemoteFileName;}
            set {m_sRemoteFileName = value;}
        }

        /// <summary>Gets or sets the remote file modified time.</summary>
        internal DateTime RemoteModifiedTime
        {
            get {return m_tRemoteModifiedTime;}
            set {m_tRemoteModifiedTime = value;}
        }

        #endregion
    }
}
