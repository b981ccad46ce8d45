namespace Galvira.Util
{
    public enum OAuthState
    {
        // do not reorder, enum values are serialized into preferences string

        Null = 0,
        /// <summary>
        /// Implicit numbering runs from RequestingTemporaryCredentials = 1 to Disposed = 5.
        /// </summary>
        RequestingTemporaryCredentials,
        TemporaryCredentials,
        RequestingToken,
        Authorized,
        Disposed
    }

    public enum OAuthSignatureMethod
    {
        // do not reorder, enum values are serialized into preferences string

        PlainText = 0,
        /// <summary>
        /// HMacSha1 is 1 and RsaSha1 is 2.
        /// </summary>
        HMacSha1,
        RsaSha1
    }
}
