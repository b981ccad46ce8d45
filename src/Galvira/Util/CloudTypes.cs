/*
 * Defines the contract for a cloud file store and the states it reports. Each file operation
 * (FindAllFiles, PushFile, PullFile, DeleteFile) returns void and has a matching Completed event
 * whose argument type carries its outcome. StateChanged is the separate event paired with the
 * CloudState value exposed by State.
 */
using System;

namespace Galvira.Util
{
    public interface ICloudService : IDisposable
    {
        event EventHandler StateChanged;
        event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
        event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;
        event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
        event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

        string Name { get; }
        string DisplayName { get; }

        void DeleteCredentials();

        CloudState State { get; }

        bool SupportsDeleteFile { get; }
        bool SupportsModifiedTimeMilliseconds { get; }

        void FindAllFiles();
        void PushFile(string sLocalFilePath, string sCloudFileName, DateTime tModified);
        void PullFile(string sCloudFileName, string sLocalFilePath);
        void DeleteFile(string sFileName);

        void Cancel();
    }

    public enum CloudState
    {
        // do not reorder, enum values are serialized into preferences string

        Null = 0,
        Disposed,
        Authorized,
        Authorizing,
        FindingAllFiles,
        PushingFile,
        PullingFile,
        DeletingFile,
        /// <summary>
        /// Unknown shares the value 0 with Null, so the two cannot be told apart once stored or
        /// compared.
        /// </summary>
        Unknown = Null,                             // not connected: no tokens
        /// <summary>
        /// This alias is equal to DeletingFile, so a comparison against it matches DeletingFile
        /// only, not PushingFile or PullingFile.
        /// </summary>
        FileOperationInProgress = DeletingFile      // the file operation CloudCancel does not list by name
    }
}
