using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

using Quatetec.Helper;

namespace Galvira.Util
{
    /// <summary>
    /// Google Drive connector (REST API v3). The files live in the app's hidden appDataFolder.
    /// Drive addresses files by id, so pull, push and delete first look the name up (FIND_FILE)
    /// and then continue by the current state, as CloudMicrosoft does.
    /// </summary>
    public class CloudGoogle : OAuth2CloudService
    {
        public const string SERVICENAME = "Google";        // Do not change, used to find entry in App Manifest.
        public const string SERVICEDISPLAYNAME = "Google Drive";

        private const string FILE_FIELDS = "id,name,size,modifiedTime";

        private string m_sFilesUrl = "https://www.googleapis.com/drive/v3/files";
        private string m_sUploadUrl = "https://www.googleapis.com/upload/drive/v3/files";

        public CloudGoogle(string sClientId, string sClientSecret)
            : base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, false, false)
        {
            m_sRequestedScope = "https://www.googleapis.com/auth/drive.appdata";
            m_sDiscoveryUrl = "";
            // Google refuses sign-in inside embedded web views, so the external browser is used.
            m_bUseWebView = false;
            m_bUseCodeVerifier = true;
            SetUrls();

            // Installed apps get the code back through the scheme of their reversed client id:
            // "123-abc.apps.googleusercontent.com" returns to "com.googleusercontent.apps.123-abc:/oauth2redirect".
            string sIdPrefix = sClientId;
            const string sIdSuffix = ".apps.googleusercontent.com";
            if (sIdPrefix.EndsWith(sIdSuffix))
                sIdPrefix = sIdPrefix.Substring(0, sIdPrefix.Length - sIdSuffix.Length);
            SetRedirectUrl("com.googleusercontent.apps." + sIdPrefix + ":/oauth2redirect", "", "");
        }

        protected override void SetUrls()
        {
            m_aUrls["authnz.oauth2.authorize"] = "https://accounts.google.com/o/oauth2/v2/auth";
            m_aUrls["authnz.oauth2.tokens"] = "https://oauth2.googleapis.com/token";
            m_aUrls["authnz.signout"] = "https://oauth2.googleapis.com/revoke";
        }

        public override string BuildAuthorizationUrl()
        {
            // Offline access with the consent prompt makes Google issue a refresh token.
            string sUrl = base.BuildAuthorizationUrl() + "&access_type=offline&prompt=consent";

            // PKCE: the verifier made here is sent with the token request.
            m_sCodeVerifier = CreateCodeVerifier();
            sUrl += "&code_challenge=" + GetCodeVerifierHash(m_sCodeVerifier);
            sUrl += "&code_challenge_method=S256";
            return sUrl;
        }

        protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
        {
            postParameters["code_verifier"] = m_sCodeVerifier;
            if (m_sClientSecret != "")
                postParameters["client_secret"] = m_sClientSecret;
        }

        protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
        {
            if (m_sClientSecret != "")
                postParameters["client_secret"] = m_sClientSecret;
            // The token endpoint takes no bearer token; drop the one left by the last file request.
            m_aWebClient.Headers.Remove(HttpRequestHeader.Authorization);
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
        }

        protected override void SetupWebClientAuthHeaders()
        {
            // Headers stay on the web client between requests; each file request starts afresh.
            m_aWebClient.Headers.Clear();
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
        }

        //=========================================================================================
        // FindAllFiles

        protected override void _FindAllFiles_AfterPrepare()
        {
            m_vFindAllFiles.Clear();
            _FindAllFiles_FindAllFiles(null);
        }

        private void _FindAllFiles_FindAllFiles(string sPageToken)
        {
            SetupWebClientAuthHeaders();
            string sUrl = m_sFilesUrl + "?spaces=appDataFolder&pageSize=1000&fields="
                + UrlQueryParam.PercentEncode("nextPageToken,files(" + FILE_FIELDS + ")");
            if (sPageToken != null)
                sUrl += "&pageToken=" + UrlQueryParam.PercentEncode(sPageToken);

            _DownloadString(new Uri(sUrl), "FIND_ALL_FILES");
        }

        //=========================================================================================
        // Pull, push and delete look the file up by name first.

        protected override void _PullFile_AfterPrepare()
        {
            _FindFileByName(m_sFileNameToPull);
        }

        protected override void _PushFile_AfterPrepare()
        {
            _FindFileByName(m_sFileNameToPush);
        }

        protected override void _DeleteFile_AfterPrepare()
        {
            _FindFileByName(m_sFileNameToDelete);
        }

        private void _FindFileByName(string sFileName)
        {
            SetupWebClientAuthHeaders();
            m_sFilenameToFind = sFileName;

            // Drive query strings quote with ' and escape \ and ' with a backslash.
            string sQuery = "name = '" + sFileName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            string sUrl = m_sFilesUrl + "?spaces=appDataFolder&q=" + UrlQueryParam.PercentEncode(sQuery)
                + "&fields=" + UrlQueryParam.PercentEncode("files(" + FILE_FIELDS + ")");

            _DownloadString(new Uri(sUrl), "FIND_FILE");
        }

        /// <summary>
        /// sFileId is null when the app folder has no file of that name: a push then creates it,
        /// a pull or delete fails with FILE_NOT_FOUND.
        /// </summary>
        private void _FindFileByName_Finish(string sFileId)
        {
            if (sFileId == null && State != CloudState.PushingFile)
            {
                OnCancelledComplete(new AsyncCompletedEventArgs(new FileNotFoundException("File not found", m_sFilenameToFind), false, "FILE_NOT_FOUND"));
                return;
            }

            switch (State)
            {
                case CloudState.PullingFile:
                    _PullFile_PullFile(sFileId);
                    break;

                case CloudState.PushingFile:
                    _PushFile_PushFile(sFileId);
                    break;

                case CloudState.DeletingFile:
                    _DeleteFile_DeleteFile(sFileId);
                    break;
            }
        }

        private void _PullFile_PullFile(string sFileId)
        {
            SetupWebClientAuthHeaders();
            // The download goes to a temporary file; the local file is replaced only on success.
            string sTempFile = Path.GetTempFileName();
            string sUrl = m_sFilesUrl + "/" + UrlQueryParam.PercentEncode(sFileId) + "?alt=media";
            _DownloadFile(new Uri(sUrl), sTempFile, new string[] { sTempFile, m_sFileToPull });
        }

        /// <summary>
        /// One multipart request carries the metadata and the content: POST creates the file in
        /// the app folder, PATCH replaces the content of the existing one.
        /// </summary>
        private void _PushFile_PushFile(string sFileId)
        {
            string sModified = JsonParser.DateTimeToString(m_tFileToPushModified, true);
            string sMetadata = (sFileId == null)
                ? "{ \"name\": \"" + WebHelper.JsonEscapeString(m_sFileNameToPush) + "\", \"parents\": [ \"appDataFolder\" ], \"modifiedTime\": \"" + sModified + "\" }"
                : "{ \"modifiedTime\": \"" + sModified + "\" }";

            string sBoundary = "galvira_" + DateTime.Now.Ticks.ToString("x");
            MemoryStream ms = new MemoryStream();
            byte[] vbHead = Encoding.UTF8.GetBytes(
                "--" + sBoundary + "\r\n" +
                "Content-Type: application/json; charset=UTF-8\r\n\r\n" +
                sMetadata + "\r\n" +
                "--" + sBoundary + "\r\n" +
                "Content-Type: application/octet-stream\r\n\r\n");
            byte[] vbFile = File.ReadAllBytes(m_sFileToPush);
            byte[] vbTail = Encoding.UTF8.GetBytes("\r\n--" + sBoundary + "--\r\n");
            ms.Write(vbHead, 0, vbHead.Length);
            ms.Write(vbFile, 0, vbFile.Length);
            ms.Write(vbTail, 0, vbTail.Length);

            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=" + sBoundary;

            string sUrl = m_sUploadUrl + (sFileId == null ? "" : "/" + UrlQueryParam.PercentEncode(sFileId))
                + "?uploadType=multipart&fields=" + UrlQueryParam.PercentEncode(FILE_FIELDS);
            _UploadData(new Uri(sUrl), sFileId == null ? "POST" : "PATCH", ms.ToArray(), "UPLOAD_FILE");
        }

        private void _DeleteFile_DeleteFile(string sFileId)
        {
            SetupWebClientAuthHeaders();
            string sUrl = m_sFilesUrl + "/" + UrlQueryParam.PercentEncode(sFileId);
            _UploadString(new Uri(sUrl), "DELETE", "", "DELETE_FILE");
        }

        //=========================================================================================
        // OnXXXCompleted Methods. Failed requests and exceptions thrown here reach
        // OnCancelledComplete through the base class, which reports them for the current job.

        protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            string sAction = e.UserState.ToString();
            JsonValue aRoot = JsonValue.Parse(e.Result);

            if (sAction == "FIND_ALL_FILES")
            {
                foreach (JsonValue aFileObject in aRoot["files"].ValueAsArray)
                {
                    CloudFile aFile = _GetFileInfo(aFileObject);
                    if (aFile != null)
                        m_vFindAllFiles.Add(aFile);
                }

                // Further pages are requested under the same action; the event fires after the last.
                if (aRoot.ValueAsObject.ContainsKey("nextPageToken"))
                {
                    _FindAllFiles_FindAllFiles(aRoot["nextPageToken"].ValueAsString);
                    return;
                }

                CloudFindAllFilesAsyncCompletedEventArgs aArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
                State = CloudState.Authorized;
                OnFindAllFilesCompleted(aArgs);
            }
            else if (sAction == "FIND_FILE")
            {
                JsonValue[] vFiles = aRoot["files"].ValueAsArray;
                _FindFileByName_Finish(vFiles.Length > 0 ? vFiles[0]["id"].ValueAsString : null);
            }
        }

        protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            if (e.UserState.ToString() == "DELETE_FILE")
            {
                CloudDeleteFileAsyncCompletedEventArgs aArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
                State = CloudState.Authorized;
                OnDeleteFileCompleted(aArgs);
            }
        }

        protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            CloudPushFileAsyncCompletedEventArgs aArgs;
            try
            {
                CloudFile aFile = _GetFileInfo(JsonValue.Parse(Encoding.UTF8.GetString(e.Result)));
                if (aFile == null)
                    throw new InvalidDataException("Unreadable upload result");
                aArgs = new CloudPushFileAsyncCompletedEventArgs(aFile, e);
            }
            catch (Exception ex)
            {
                aArgs = new CloudPushFileAsyncCompletedEventArgs(null, new AsyncCompletedEventArgs(ex, false, e.UserState));
            }

            State = GetAuthState();
            OnPushFileCompleted(aArgs);
        }

        protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string[] vsFiles = (string[])e.UserState;
            File.Delete(vsFiles[1]);
            File.Move(vsFiles[0], vsFiles[1]);

            State = GetAuthState();
            OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
        }

        /// <summary>
        /// Reads a Drive file resource; null when a field is missing. Drive sends the size as a
        /// string (int64) and modifiedTime in RFC 3339, UTC.
        /// </summary>
        private static CloudFile _GetFileInfo(JsonValue aFileObject)
        {
            try
            {
                CloudFile aFile = new CloudFile();
                aFile.FileName = aFileObject["name"].ValueAsString;
                aFile.FileSize = int.Parse(aFileObject["size"].ValueAsString);
                aFile.Modified = JsonParser.StringToDateTime(aFileObject["modifiedTime"].ValueAsString);
                aFile.RevisionID = aFileObject["id"].ValueAsString;
                return aFile;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
