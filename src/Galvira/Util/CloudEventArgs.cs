using System;
using System.ComponentModel;

namespace Galvira.Util
{
    // Completion arguments of the ICloudService jobs. Each takes Error, Cancelled and UserState
    // from the AsyncCompletedEventArgs of the request that ended the job; without one the job
    // succeeded.

    public class CloudFindAllFilesAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        private CloudFile[] m_vFiles;

        public CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles)
            : this(vFiles, null)
        {
        }

        public CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles, AsyncCompletedEventArgs e)
            : base(e?.Error, e != null && e.Cancelled, e?.UserState)
        {
            m_vFiles = vFiles;
        }

        /// <summary>
        /// The files of the app folder; null when the listing failed.
        /// </summary>
        public CloudFile[] Files { get { return m_vFiles; } }
    }

    public class CloudPullFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        private string m_sFileName;

        public CloudPullFileAsyncCompletedEventArgs(string sFileName)
            : this(sFileName, null)
        {
        }

        public CloudPullFileAsyncCompletedEventArgs(string sFileName, AsyncCompletedEventArgs e)
            : base(e?.Error, e != null && e.Cancelled, e?.UserState)
        {
            m_sFileName = sFileName;
        }

        /// <summary>
        /// The local path the file was pulled to.
        /// </summary>
        public string FileName { get { return m_sFileName; } }
    }

    public class CloudPushFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        private CloudFile m_aCloudFile;

        public CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile)
            : this(aCloudFile, null)
        {
        }

        public CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile, AsyncCompletedEventArgs e)
            : base(e?.Error, e != null && e.Cancelled, e?.UserState)
        {
            m_aCloudFile = aCloudFile;
        }

        /// <summary>
        /// The file as the cloud now holds it; null when the push failed.
        /// </summary>
        public CloudFile CloudFile { get { return m_aCloudFile; } }
    }

    public class CloudDeleteFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        private string m_sFileName;

        public CloudDeleteFileAsyncCompletedEventArgs(string sFileName, AsyncCompletedEventArgs e)
            : base(e?.Error, e != null && e.Cancelled, e?.UserState)
        {
            m_sFileName = sFileName;
        }

        public string FileName { get { return m_sFileName; } }
    }
}
