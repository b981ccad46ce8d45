namespace Galvira
{
    /// <summary>
    /// None is 0, so a default WalletSyncType means no sync.
    /// </summary>
    internal enum WalletSyncType { None, Dropbox };
    
    internal enum WalletSyncState
    {
        NoCloud,			// can't find Dropbox, or no connection to web
        LocalOnly,          // no Dropbox content for this file
        InSync,    		    // local file and Dropbox file with same etag
        RemoteOutdated,     // Dropbox file with different etag than local 
        LocalOutdated,      // local file with different etag than Dropbox  
        RemoteOnly,         // Dropbox file but no local file
        /// <summary>
        /// Unknown is last (6), not zero; the default state is NoCloud.
        /// </summary>
        Unknown,
        LocalAndRemoteInSync = InSync
    }
}
