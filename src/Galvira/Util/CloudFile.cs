using System;

namespace Galvira.Util
{
    /// <summary>
    /// One file in the cloud account's app folder, as a service's listing or upload reports it.
    /// </summary>
    public class CloudFile
    {
        public string FileName { get; set; }

        /// <summary>
        /// Last modification time in UTC.
        /// </summary>
        public DateTime Modified { get; set; }

        public int FileSize { get; set; }

        /// <summary>
        /// The service's id or revision tag of the file (Dropbox/OneDrive/Google item id,
        /// WebDAV ETag).
        /// </summary>
        public string RevisionID { get; set; }
    }
}
