using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;

using Quatetec.Helper;
using Galvira.BotWallet;

using Microsoft.AppCenter.Crashes;

namespace Galvira.Util
{
    public class CloudDropbox2 : OAuth2CloudService
    {
        /// <summary>
        /// Identifies the service in the factory. It is also combined with a prefix to form the app
        /// manifest key.
        /// </summary>
        public const string SERVICENAME = "Dropbox2";        // Do not change, used to find entry in App Manifest.
        public const string SERVICEDISPLAYNAME = "Dropbox";

        private string m_sRootUrl = "https://api.dropboxapi.com/";
        protected string m_sApiKey = "YOUR_DROPBOX_API_KEY";
        /// <summary>
        /// A multipart boundary taken from the tick count at construction time.
        /// </summary>
        private string _boundary = DateTime.Now.Ticks.ToString("x");

        public CloudDropbox2(string sClientId, string sClientSecret)
            : base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, true, false)
        {
            // Managed externally as of v1 API, but need to be set here.
            m_sRequestedScope = "";
            m_sDiscoveryUrl = "";
            SetUrls();
            m_bUseCodeVerifier = false;
            // After sign-in the browser returns through this custom scheme to CloudActivity.
            SetRedirectUrl("quatetec.mobileprivacy://CloudActivity", "", "");
        }

        protected override void SetUrls()
        {
            m_aUrls["authnz.oauth2.authorize"] = "https://www.dropbox.com/oauth2/authorize";
            m_aUrls["authnz.oauth2.tokens"] = m_sRootUrl + "oauth2/token";
            m_aUrls["authnz.signout"] = "";

            m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
            m_aUrls["res.upload"] = "https://content.dropboxapi.com/2/files/upload";
        }

        public override string BuildAuthorizationUrl()
        {
            string sUrl = base.BuildAuthorizationUrl();
            // Offline access makes Dropbox issue a refresh token.
            sUrl += "&token_access_type=offline";

            // we need the Proof Key for Code Exchange to prevent some attack, but we do not have a secure transaction.
            // Therefore, we create a simple code verifier that then sends a hash to Dropbox that we verify when we
            // ask dropbox for the access tokens.
            m_sCodeVerifier = CreateCodeVerifier();
            // A new verifier is made for each authorization URL. It must be the same one that is
            // later sent by ExtendCheckForAccessTokenParams.
            string sCodeHash = GetCodeVerifierHash(m_sCodeVerifier);

            // add the code challenge
            sUrl += "&code_challenge=" + sCodeHash;
            sUrl += "&code_challenge_method=S256";

            return sUrl;
        }

        protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
        {
            // dropbox uses the Basic auth with ClientID + Empty Secret
            // https://www.dropbox.com/developers/reference/oauth-guide
            // see: 2.2. Refreshing access tokens
            string sAuthValue = Convert.ToBase64String(Encoding.ASCII.GetBytes(m_sClientId + ":" + m_sClientSecret));
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Basic " + sAuthValue;
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // The client id is already sent in the Basic header, so it is removed from the form
            // body.
            postParameters.Remove("client_id");
        }

        protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
        {
            // dropbox needs the code verifier sent, see: BuildAuthorizationUrl
            postParameters["code_verifier"] = m_sCodeVerifier;
        }

        protected override string GetAccessTokenFromUri(string sUri)
        {
            // just extract the access token from the return url
            string sTokenString = sUri.Substring(sUri.IndexOf('#') + 1);
            Dictionary<string, string> d = WebHelper.ParseQueryStringDictionary(sTokenString);
            if (d.ContainsKey("access_token"))
            {
                return d["access_token"];
            }
            return "";
        }

        protected override CloudState GetAuthState()
        {           
            // The state is Authorized whenever any token is present. Its expiry is not checked
            // here.
            if (m_sAccessToken != "")
            {
                return CloudState.Authorized;
            }
            else
            {
                return CloudState.Null;
            }
        }
        
        public override void Dispose()
        {
            base.Dispose();
        }

        protected override void SetupWebClientAuthHeaders()
        {
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
        }


        //=========================================================================================
        // FindAllFiles

        protected override void _FindAllFiles_AfterPrepare()
        {
            _FindAllFiles_FindAllFiles();
        }

        // Needed to allow for other calls to repeat the code with different information.
        private void _FindAllFiles_FindAllFiles(string sCursor = null)
        {
            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";

            string sListFolderUrl = m_sRootUrl + (sCursor == null ? "2/files/list_folder" : "2/files/list_folder/continue");
            
            string sBodyData;
            if(sCursor == null) 
            {
                sBodyData = "{ \"path\": \"\", \"recursive\": false, \"include_media_info\": false, \"include_deleted\": false, \"include_has_explicit_shared_members\": false }";
                m_vFindAllFiles.Clear();
            }
            else 
            {
                sBodyData = "{ \"cursor\": \"" + sCursor + "\" }";
            }

            _UploadString(new Uri(sListFolderUrl), "POST", sBodyData, "FIND_ALL_FILES");
        }

        //=========================================================================================
        // PushFile

        protected override void _PushFile_AfterPrepare()
        {
            _PushFile_PushFile();
        }

        private void _PushFile_PushFile()
        {
            Galvira.AppBase.App.Singleton.Logging.Message(String.Format("Dropbox2._PushFile File:'{0}'", m_sFileToPush));

            string sFileName = WebHelper.JsonEscapeString(m_sFileNameToPush);
            string sDateTime = JsonParser.DateTimeToString(m_tFileToPushModified, false);
            string sOptions = "{ \"path\": \"/" + sFileName + "\", \"client_modified\": \"" + sDateTime + "\", \"mode\": \"overwrite\", \"autorename\": false, \"mute\": true }";

            // Send just the file, we do not need anything else since we will upload it to a specific file.
            string sSecuredUrl = m_aUrls["res.upload"];

            byte[] aFileData = File.ReadAllBytes(m_sFileToPush);
            MemoryStream memStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memStream);
            writer.Write(aFileData);
            // This ASCII string is never sent. The body is memStream.ToArray(), which holds the
            // exact file length, whereas GetBuffer may include unused capacity.
            string sDataString = Encoding.ASCII.GetString(memStream.GetBuffer());

            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            m_aWebClient.Headers["Dropbox-API-Arg"] = sOptions;
            byte[] buffer = memStream.ToArray();
            // DropBox needs just the file data in the body, nothing else, file name and options are sent in header.
            _UploadData(new Uri(sSecuredUrl), "POST", memStream.ToArray(), "UPLOAD_FILE");
        }

        protected override string FormatDateTime(DateTime date)
        {
            // Client sends ISO 8601 format date: "client_modified": "2012-07-11T12:00:00Z"
            // UTC mod time is already set from CloudModifiedToDateTime, this is sending pre-formated string back
            // to the cloud. However, we need to use UTC to avoid the timezone having been appended. As said just above,
            // we already have it formatted as UTC.
            return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z";
        }

        //=========================================================================================
        // PullFile

        protected override void _PullFile_AfterPrepare()
        {
            _PullFile_PullFile();
        }

        public void _PullFile_PullFile()
        {
            // An empty name or path is reported as FILE_NOT_FOUND through the completion event,
            // without making a request.
            if (m_sFileNameToPull == "" || m_sFileToPull == "")
            {
                Exception aFileNotFoundException = new Exception("File not found ");
                OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, new AsyncCompletedEventArgs(aFileNotFoundException, false, "FILE_NOT_FOUND")));
                return;
            }

            // Note: U+002F in URI is ok; in a header it must be escaped as a unicode string in the JSON format
            // for the path (e.g. \uNNNN).
            // See: https://www.dropbox.com/developers/core/docs#error-handling-headers
            string sJsonPath = "{ \"path\": \"" + WebHelper.JsonEscapeString("/" + m_sFileNameToPull) + "\" }";
            SetupWebClientAuthHeaders();
            m_aWebClient.Headers["Dropbox-API-Arg"] = sJsonPath;

            // The download goes to a temporary file first. The target is replaced only after a
            // successful download, so a failed pull leaves the old file in place.
            string sDestinationFileName = Path.GetTempFileName();
            m_sCurrentAction = "DOWNLOAD_FILE";
            string sDownloadUrl = "https://content.dropboxapi.com/2/files/download";
            _DownloadFile(new Uri(sDownloadUrl), sDestinationFileName, new string[] { sDestinationFileName, m_sFileToPull });
        }

        //=========================================================================================
        // DeleteFile

        protected override void _DeleteFile_AfterPrepare()
        {
            _DeleteFile_DeleteFile(m_sFileNameToDelete);
        }

        private void _DeleteFile_DeleteFile(string sFilename)
        {
            if (sFilename == "")
            {
                Exception aFileNotFoundException = new Exception("File not found");
                OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, new AsyncCompletedEventArgs(aFileNotFoundException, false, "FILE_NOT_FOUND")));
                return;
            }

            // Note: U+002F in URI is ok; in a header it must be escaped as a unicode string in the JSON format
            // for the path (e.g. \uNNNN).
            // See: https://www.dropbox.com/developers/core/docs#error-handling-headers
            string sPath = "{ \"path\": \"" + WebHelper.JsonEscapeString("/" + sFilename) + "\" }";
            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";

            m_sCurrentAction = "DELETE_FILE";
            string sDeleteUrlWithRoot = "https://api.dropboxapi.com/2/files/delete_v2";
            _UploadString(new Uri(sDeleteUrlWithRoot), "POST", sPath, m_sCurrentAction);
        }

        //=========================================================================================
        // OnXXXCompleted Methods

        protected override void OnUploadStringCompleted(Object sender, UploadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs aException = null; // Cancelled exception on OAuth login

            // UserState is the action tag passed to _UploadString, and it selects the branch
            // below.
            string sUserState = e.UserState.ToString();

            try
            {
                if (sUserState == "FIND_ALL_FILES")
                {
                    CloudFindAllFilesAsyncCompletedEventArgs aFindAllFiles = null;

                    JsonParser aParser = new JsonParser(e.Result);
                    JsonValue aParsedData = aParser.Parse();
                    Dictionary<string, JsonValue> jv_dict = aParsedData.Value as Dictionary<string, JsonValue>;

                    // Get Dictionary object for entries array.
                    JsonValue aEntries = jv_dict["entries"];
                    JsonValue[] aList = aEntries.ValueAsArray;
                    foreach (JsonValue aFileObject in aList)
                    {
                        // DropBox allows for subfolders, but we do not use them currently, might in the future for multiple wallets.
                        Dictionary<string, JsonValue> d = aFileObject.Value as Dictionary<string, JsonValue>;
                        bool isFile = d["name"].ValueAsString.EndsWith(".wlt");
                        bool isArchive = d["name"].ValueAsString.EndsWith(".spm");

                        CloudFile aFile = _GetFileInfo(aFileObject);
                        if (aFile != null) m_vFindAllFiles.Add(aFile);
                    }

                    // Continuation for recursive calls to list all files (250 file limit).
                    // If the result contains the has_more property true. This is a better method than just checking the number of results, because often
                    // the server may return less results than the max for internal reasons, so not reliable to determine if we need to call again if
                    // there were less results than masResults. 
                    bool bHasMore = jv_dict.ContainsKey("has_more") && jv_dict["has_more"].ValueAsBoolean;
                    if (bHasMore)
                    {
                        // Get the cursor to be used to read further results.
                        string sCursor = jv_dict["cursor"].ValueAsString;
                        // Each page starts another request. The completion event fires only after
                        // the last page, with every page collected.
                        _FindAllFiles_FindAllFiles(sCursor);
                    }
                    else
                    {
                        aFindAllFiles = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
                        // Leaving the Authorized state releases whatever is waiting for the
                        // operation to end.
                        State = CloudState.Authorized; // Finally allow this thread to end
                        OnFindAllFilesCompleted(aFindAllFiles);
                    }

                }
                else if (sUserState == "DELETE_FILE")
                {         
                    CloudDeleteFileAsyncCompletedEventArgs aDeleteFile = null;
                    aDeleteFile = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);

                    State = CloudState.Authorized; // Finally allow this thread to end.
                    OnDeleteFileCompleted(aDeleteFile);
                }
            }

            catch (Exception e2)
            {
                Galvira.AppBase.App.Singleton.Logging.Exception(e2, "OnUploadStringComplete", true);
                // On failure the state is reset from the token, and the error is reported as a
                // cancellation.
                State = GetAuthState();
                aException = new AsyncCompletedEventArgs(e2, false, e.UserState);
            }

            if (aException != null)
            {
                OnCancelledComplete(aException);
            }
        }

        private string GetIdFromUri(string uri)
        {
            int index = uri.LastIndexOf("/");
            return uri.Substring(index + 1);
        }

        protected override void OnDownloadStringCompleted(Object sender, DownloadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs aException = null; // Cancelled exception on OAuth login
            string sUserState = e.UserState.ToString();

            if (aException != null)
            {
                OnCancelledComplete(aException);
            }
        }

        protected override void OnUploadDataCompleted(Object sender, UploadDataCompletedEventArgs e)
        {
            CloudPushFileAsyncCompletedEventArgs aPushCompletedArgs = null;
            // Cancelled, failed and empty uploads all complete with a null file.
            if (e.Cancelled || e.Error != null || e.Result == null)
            {
                if (e.Error != null)
                {
                    string sContent = "";
                    HttpStatusCode aHttpCode = GetContentFromErrorException(ref sContent, e.Error);
                    System.Console.WriteLine("Error on UploadData: [" + aHttpCode.ToString() + "] " + sContent + " | " + e.UserState?.ToString());
                    Galvira.AppBase.App.Singleton.Logging.Message(String.Format("Error on UploadData: [" + aHttpCode.ToString() + "] " + sContent + " | " + e.UserState?.ToString()));
                }
                else
                {
                    Galvira.AppBase.App.Singleton.Logging.Message("OnUploadData Cancelled");
                }
                aPushCompletedArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
            }
            else
            {
                string sUserState = e.UserState.ToString();
                if (sUserState == "UPLOAD_FILE")
                {
                    // Remove the send parameters from the request headers to permit the webclient to be reused later (after login).
                    m_aWebClient.Headers.Remove("Dropbox-API-Arg");
                    CloudFile aPushedFile = null;
                    try
                    {
                        string strResult = System.Text.Encoding.UTF8.GetString(e.Result);
                        JsonValue aParsedData = JsonValue.Parse(strResult);
                        Dictionary<string, JsonValue> jv_dict = aParsedData.Value as Dictionary<string, JsonValue>;
                        aPushedFile = _GetFileInfo(aParsedData);
                        aPushCompletedArgs = new CloudPushFileAsyncCompletedEventArgs(aPushedFile, e);
                    }
                    catch (Exception e2)
                    {
                        AsyncCompletedEventArgs aException = new AsyncCompletedEventArgs(e2, false, e.UserState);
                        aPushCompletedArgs = new CloudPushFileAsyncCompletedEventArgs(null, aException);
                    }
                }
            }
            Galvira.AppBase.App.Singleton.Logging.Log("Dropbox: Upload complete, set state");

            // Finally allow other operations like login across the threads to continue.
            State = GetAuthState();
            Galvira.AppBase.App.Singleton.Logging.Log("Dropbox: Set State donw" + m_nState.ToString());

            OnPushFileCompleted(aPushCompletedArgs);
        }

        protected override void OnDownloadFileCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // Remove the send parameters from the request headers to permit the webclient to be reused later (after login).
            m_aWebClient.Headers.Remove("Dropbox-API-Arg");

            string[] vFileNames = (string[])e.UserState;
            string sTmpFile = vFileNames[0];
            string sOutputFile = vFileNames[1];
            if (!e.Cancelled && e.Error == null)
            {
                // The target is deleted before the move, because File.Move does not overwrite an
                // existing file.
                File.Delete(sOutputFile);
                File.Move(sTmpFile, sOutputFile);
            }

            State = GetAuthState();
            OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
        }

        /// <summary>
        /// Returns null for any entry that cannot be read, such as a folder with no size field. The
        /// caller skips nulls.
        /// </summary>
        private static CloudFile _GetFileInfo(JsonValue aFileObject)
        {
            try
            {
                CloudFile tempFile = new CloudFile();
                Dictionary<string, JsonValue> d = aFileObject.Value as Dictionary<string, JsonValue>;
                tempFile.FileName = aFileObject["name"].ValueAsString;

                // allow for ints to be too big, so some as string.
                string sSize = "" + aFileObject["size"].ValueAsString;
                tempFile.FileSize = int.Parse(sSize);

                // Client sends ISO 8601 format date: "client_modified": "2012-07-11T12:00:00Z". Since we requested UTC
                // times, there is no timezone information included, and the server always gives us UTC (see API specs).
                string s = aFileObject["client_modified"].ValueAsString;
                try
                {
                    // A date that cannot be parsed becomes DateTime.MinValue instead of dropping
                    // the file.
                    tempFile.Modified = DateTime.ParseExact(s, "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
                    tempFile.Modified = tempFile.Modified.ToUniversalTime();
                }
                catch(FormatException)
                {
                    tempFile.Modified = DateTime.MinValue;
                }
                tempFile.RevisionID = aFileObject["id"].ValueAsString;
                return tempFile;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Different timezones (even when all in UTC)
        public override bool SupportsModifiedTimeMilliseconds { get { return false; } }
    }
}
