/*
 * Provides a cloud client for the OneDrive app folder that lists, uploads, downloads and deletes
 * files through asynchronous web-client calls. Each public operation sets a state and runs the
 * base preparation, and the matching _AfterPrepare hook starts the first request. Every request
 * carries an action tag as its user state, and the completion handlers switch on that tag to send
 * the next request or raise the finished event. Shared fields such as m_vFindAllFiles and the file
 * name fields carry data from one step to the next. Exceptions caught in the string handlers go
 * through OnCancelledComplete, which raises the event for the operation that was running.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;

using Quatetec.Helper;

namespace Galvira.Util
{
	public class CloudMicrosoft : OAuth2CloudService
	{

		public const string SERVICENAME = "Microsoft";
		public const string SERVICEDISPLAYNAME = "OneDrive";

		/// <summary>
		/// Base prefix for every API path built below.
		/// </summary>
		string m_sRootUrl = "https://api.onedrive.com/v1.0";
		/// <summary>
		/// Special-folder segment that is appended after the res.folder URL.
		/// </summary>
		protected string m_sAppFolderId = "approot";

		/// <summary>
		/// Multipart boundary, seeded from the current tick count in hex.
		/// </summary>
		string _boundary = DateTime.Now.Ticks.ToString("x");

		public CloudMicrosoft(string sClientId, string sClientSecret) : base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, false, false)
		{
			// Asks for sign-in, offline access and access to the app folder only.
			m_sRequestedScope = "wl.signin wl.offline_access onedrive.appfolder";
			m_sDiscoveryUrl = "";
			m_bUseForwardUri = true;
			m_bUseWebView = true;
			m_bUseCodeVerifier = false;

			// The dictionary has to exist before SetUrls writes its entries.
			m_aUrls = new Dictionary<string, string>();
			SetUrls();
			SetRedirectUrl();
		}

		protected override void SetUrls()
		{
			m_aUrls["authnz.oauth2.authorize"] = "https://login.live.com/oauth20_authorize.srf";
			m_aUrls["authnz.oauth2.tokens"] = "https://login.live.com/oauth20_token.srf";
			m_aUrls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";

			// Both resource keys share one base, and callers append the folder segment and the
			// rest of the path.
			m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
			m_aUrls["res.upload"] = m_sRootUrl + "/drive/special/";

		}

		protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
		{
			postParameters["redirect_uri"] = m_sRedirectUrl; //the "redirect_uri" parameter is adopted merely for verification purpose
															 //it does not actually do any redirect
			postParameters["client_secret"] = m_sClientSecret;
			// The token refresh posts a form-encoded body, so the shared web client is given that
			// content type here.
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
		}
		protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
		{
			postParameters["client_secret"] = m_sClientSecret;
		}
		public override void Dispose()
		{
			base.Dispose();
		}
		protected override void SetupWebClientAuthHeaders()
		{
			// Called right before each API request, so the header carries whatever access token is
			// current at that moment.
			m_aWebClient.Headers[HttpRequestHeader.Authorization] = "bearer " + m_sAccessToken;
		}

		public override void FindAllFiles()
		{
			// The state is set before _Prepare because the after-prepare hook and the completion
			// handlers branch on it.
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
		}
		protected override void _FindAllFiles_AfterPrepare()
		{
			_FindAllFiles_FindAllFiles();
		}
		private void _FindAllFiles_FindAllFiles()
		{
			SetupWebClientAuthHeaders();

			string sUrl = m_aUrls["res.folder"] + m_sAppFolderId + ":/children";
			sUrl = m_sRootUrl + "/drive/special/approot/children";

			// The list is cleared here because the page handler appends to it across every page of
			// one listing.
			m_vFindAllFiles.Clear();
			_DownloadString(new Uri(sUrl), "FIND_ALL_FILES");
		}


		protected override void _PushFile_AfterPrepare()
		{
			_PushFile_PushFile();
		}
		private void _PushFile_PushFile()
		{
			_PushFile_PostSession();
		}
		private void _PushFile_PostSession()
		{
			// The same name goes into two syntaxes: it is percent-encoded for the URL path and
			// JSON-escaped for the request body.
			string sFilenameEncoded = UrlQueryParam.PercentEncode(m_sFileNameToPush);
			string sFilenameEscaped = WebHelper.JsonEscapeString(m_sFileNameToPush);

			// The path-addressed createSession call opens an upload session, and its JSON response
			// carries the uploadUrl used by _PushFile_Upload.
			string sUrl = m_sRootUrl + "/drive/special/approot:/" + sFilenameEncoded + ":/upload.createSession";

			string sLastModified = JsonParser.DateTimeToString(m_tFileToPushModified, true);

			// The replace conflict behavior overwrites a file of the same name, and
			// lastModifiedDateTime sends the local modification time.
			string sData = "{ \"item\": { \"name\" : \""
				+ sFilenameEscaped
				+ "\",\"@microsoft.graph.conflictBehavior\": \"replace\", \"fileSystemInfo\": {  \"lastModifiedDateTime\": \""
				+ sLastModified
				+ "\" } } }";

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(Encoding.UTF8.GetBytes(sData));


			SetupWebClientAuthHeaders();
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";

			// The tag makes OnUploadDataCompleted read the session response and continue with the
			// actual upload.
			_UploadData(new Uri(sUrl), "POST", ms.ToArray(), "UPLOAD_FILE_CREATE_SESSION");
		}
		/// <summary>
		/// Sends the whole file in one PUT to the session URL. The Content-Range covers every byte,
		/// so a 1000-byte file sends "bytes 0-999/1000".
		/// </summary>
		private void _PushFile_Upload(string sUploadUrl)
		{


			byte[] aFileContent = File.ReadAllBytes(m_sFileToPush);
			int nLen = aFileContent.Length;

			string sContentRange = "bytes 0-" + (nLen - 1).ToString() + "/" + nLen.ToString();

			m_aWebClient.Headers[HttpRequestHeader.ContentRange] = sContentRange;

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(aFileContent);

			_UploadData(new Uri(sUploadUrl), "PUT", ms.ToArray(), "UPLOAD_FILE");

		}
		private void _PushFile_PushFile(string sId)
		{
			byte[] aFileContent = File.ReadAllBytes(m_sFileToPush);

			SetupWebClientAuthHeaders();
			_boundary = "e5994346-7313-423b-8cfa-2272ae22dc6f";
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=\"" + _boundary + "\"";

			string sUrl = m_aUrls["res.upload"];
			sUrl = m_sRootUrl + "/drive/special/approot/children";
			sUrl = "https://api.onedrive.com/v1.0/drive/special/approot/children";

			m_tFileToPushModified = DateTime.Now.AddDays(-300);

			string sCRLF = "\r\n";
			StringBuilder sb = new StringBuilder();
			sb.Append("--e5994346-7313-423b-8cfa-2272ae22dc6f" + sCRLF);
			sb.Append("Content-ID: <metadata>" + sCRLF);
			sb.Append("Content-Type: application/json" + sCRLF);
			sb.Append(sCRLF);
			sb.Append("{ \"item\": { \"name\": \"test.txt\", \"@microsoft.graph.conflictBehavior\": \"rename\", \"fileSystemInfo\": {  \"lastModifiedDateTime\": \"2016-02-17T06:29:39.000Z\" } } }" + sCRLF);
			sb.Append(sCRLF);
			sb.Append("--e5994346-7313-423b-8cfa-2272ae22dc6f" + sCRLF);
			sb.Append("Content-ID: <content>" + sCRLF);
			sb.Append("Content-Type: text/plain" + sCRLF);
			sb.Append(sCRLF);
			sb.Append("test data" + sCRLF);
			sb.Append(sCRLF);
			sb.Append("--e5994346-7313-423b-8cfa-2272ae22dc6f--" + sCRLF);

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(Encoding.UTF8.GetBytes(sb.ToString()));

			_UploadData(new Uri(sUrl), "POST", ms.ToArray(), "UPLOAD_FILE");


		}


		protected override void _PullFile_AfterPrepare()
		{
			// A pull starts by looking up the item by name, because the lookup response supplies
			// the download address.
			_FindFileByName(m_sFileNameToPull);
		}
		public void _PullFile_PullFile(string sUri)
		{
			SetupWebClientAuthHeaders();
			// The download goes to a temporary file first, so the existing local file is replaced
			// only once OnDownloadFileCompleted runs.
			string sTempFile = Path.GetTempFileName();
			m_sCurrentAction = "DOWNLOAD_FILE";
			_DownloadFile(new Uri(sUri), sTempFile, new string[] { sTempFile, m_sFileToPull }); //use these as the UserState parameter so we know which local file to replace once download success
		}
		private void _FindFileByName(string sFilename)
		{
			SetupWebClientAuthHeaders();
			m_sFilenameToFind = sFilename;
			// Path-addressed lookup of the item's metadata; the response is handled under the
			// FIND_FILE tag.
			string sUrl = m_sRootUrl + "/drive/special/approot:/" + m_sFilenameToFind;
			m_sCurrentAction = "FIND_FILE";
			_DownloadString(new Uri(sUrl), "FIND_FILE");
		}
		private void _FindFileByName_Finish(string sId, string sDownloadUri)
		{
			// Only the pushing and pulling states act on the lookup; in any other state the result
			// is dropped.
			switch (State)
			{
				case CloudState.PushingFile:
					_PushFile_PushFile(sId);
					break;

				case CloudState.PullingFile:
					_PullFile_PullFile(sDownloadUri);
					break;
			}
		}


		protected override void _DeleteFile_AfterPrepare()
		{
			_DeleteFile_DeleteFile();
		}
		private void _DeleteFile_DeleteFile()
		{
			SetupWebClientAuthHeaders();
			string sUrl = m_sRootUrl + "/drive/special/approot:/" + m_sFileNameToDelete;
			// The DELETE is sent through the string upload with an empty body, and the DELETE_FILE
			// tag routes its completion.
			_UploadString(new Uri(sUrl), "DELETE", "", "DELETE_FILE");
		}

		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			AsyncCompletedEventArgs aArgs = null;
			// The user state is the action tag that was passed with the request.
			string sAction = e.UserState.ToString();
			try
			{
				switch (sAction)
				{
					case "DELETE_FILE":
						{
							CloudDeleteFileAsyncCompletedEventArgs aCompleteArgs = null;

							// The completion event reports the name of the deleted file together
							// with the outcome of the web call.
							aCompleteArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
							State = CloudState.Authorized;
							OnDeleteFileCompleted(aCompleteArgs);
							break;
						}
				}
			}
			catch (Exception exc)
			{
				Console.WriteLine(exc.Message);
				aArgs = new AsyncCompletedEventArgs(exc, false, e.UserState);
			}
			// aArgs is set only when an exception was caught, so the failure path runs only after
			// an error.
			if (null != aArgs) OnCancelledComplete(aArgs);
		}

		protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			AsyncCompletedEventArgs aArgs = null;
			string sAction = e.UserState.ToString();
			try
			{
				switch (sAction)
				{
					case "FIND_ALL_FILES":
						CloudFindAllFilesAsyncCompletedEventArgs aCompleteArgs = null;
						JsonParser aParser = new JsonParser(e.Result);
						JsonValue aParsedJson = aParser.Parse();

						// The response is an object whose "value" array holds the children of the
						// app folder.
						Dictionary<string, JsonValue> dict = aParsedJson.Value as Dictionary<string, JsonValue>;
						JsonValue aValues = dict["value"];
						JsonValue[] aList = aValues.ValueAsArray;

						foreach (JsonValue a in aList)
						{
							Dictionary<string, JsonValue> dict2 = a.Value as Dictionary<string, JsonValue>;
							// Only entries that have a "file" member are collected, so folders are
							// skipped, and entries that _GetFileInfo cannot read come back null
							// and are dropped.
							bool file = dict2.ContainsKey("file");
							if (file)
							{
								CloudFile f = _GetFileInfo(a);
								if (null != f) m_vFindAllFiles.Add(f);
							}

						}

						// While a page has "@odata.nextLink", the next page is fetched with the
						// same tag and no event is raised yet. With three pages, three requests
						// run and a single event reports the files from all of them.
						bool bContinue = dict.ContainsKey("@odata.nextLink");
						if (bContinue)
						{
							string sLink = dict["@odata.nextLink"].ValueAsString;
							_DownloadString(new Uri(sLink), "FIND_ALL_FILES");
							return;
						}

						aCompleteArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
						State = CloudState.Authorized;
						OnFindAllFilesCompleted(aCompleteArgs);
						break;

					case "FIND_FILE":
						JsonParser aParser2 = new JsonParser(e.Result);
						JsonValue aParsedJson2 = aParser2.Parse();

						Dictionary<string, JsonValue> dict3 = aParsedJson2.Value as Dictionary<string, JsonValue>;
						// A missing key throws here, and the catch below turns that into a failed
						// pull or push.
						string sDownloadUri = dict3["@content.downloadUrl"].ValueAsString;
						string sId = dict3["id"].ValueAsString;

						_FindFileByName_Finish(sId, sDownloadUri);
						break;
				}
			}
			catch (Exception exc)
			{
				Console.WriteLine(exc.Message);
				aArgs = new AsyncCompletedEventArgs(exc, false, e.UserState);
			}
			if (null != aArgs) OnCancelledComplete(aArgs);
		}


		protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
		{
			// The state is captured before GetAuthState resets it, because the switch needs the
			// operation that failed.
			CloudState st = State;
			State = GetAuthState();
			EventArgs cArgs = null;

			switch (st)
			{
				case CloudState.FindingAllFiles:
					cArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
					break;

				case CloudState.PullingFile:
					cArgs = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
					break;

				case CloudState.PushingFile:
					cArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
					break;

				case CloudState.DeletingFile:
					cArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs);
					break;
			}

			if (null != cArgs)
			{
				switch (st)
				{
					case CloudState.FindingAllFiles: OnFindAllFilesCompleted(cArgs as CloudFindAllFilesAsyncCompletedEventArgs); break;
					case CloudState.PullingFile: OnPullFileCompleted(cArgs as CloudPullFileAsyncCompletedEventArgs); break;
					case CloudState.PushingFile: OnPushFileCompleted(cArgs as CloudPushFileAsyncCompletedEventArgs); break;
					case CloudState.DeletingFile: OnDeleteFileCompleted(cArgs as CloudDeleteFileAsyncCompletedEventArgs); break;
					default: break;
				}
			}
			else
			{
				// A state with no matching event falls back to the base handling.
				base.OnCancelledComplete(aAsyncArgs);
			}
		}


		protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{

			CloudPushFileAsyncCompletedEventArgs aArgs = null;
			string sAction = e.UserState.ToString();
			string s = Encoding.UTF8.GetString(e.Result);

			// The create-session step only reads uploadUrl and starts the PUT, then returns so no
			// event fires while the push is still running.
			if (sAction == "UPLOAD_FILE_CREATE_SESSION")
			{
				string sJson = Encoding.UTF8.GetString(e.Result);
				JsonValue aJson = JsonValue.Parse(sJson);
				string sUploadUrl = aJson["uploadUrl"].ValueAsString;
				_PushFile_Upload(sUploadUrl);
				return;
			}
			else if (sAction == "UPLOAD_FILE")
			{
				CloudFile aFile = null;

				try
				{
					string sResult = Encoding.UTF8.GetString(e.Result);
					JsonValue aParsedJson = JsonValue.Parse(sResult);

					// The final PUT answers with the item's metadata, which becomes the reported
					// CloudFile. If parsing fails, the event carries the exception and a null
					// file.
					aFile = _GetFileInfo(aParsedJson);
					aArgs = new CloudPushFileAsyncCompletedEventArgs(aFile, e);
				}
				catch (Exception exc)
				{
					AsyncCompletedEventArgs cArgs = new AsyncCompletedEventArgs(exc, false, e.UserState);
					aArgs = new CloudPushFileAsyncCompletedEventArgs(null, cArgs);
				}
			}

			State = GetAuthState();
			OnPushFileCompleted(aArgs);
		}

		protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// The user state is the array built in _PullFile_PullFile, holding the temporary path
			// first and the target path second.
			string[] vsUserState = (string[])e.UserState;
			string sTempFile = vsUserState[0];
			string sFinalFile = vsUserState[1];

			// The target is deleted first because File.Move fails when the destination already
			// exists; File.Delete does not throw when the file is missing.
			File.Delete(sFinalFile);
			File.Move(sTempFile, sFinalFile);

			State = GetAuthState();
			OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
		}

		/// <summary>
		/// Returns null instead of throwing when any required key is missing or has the wrong type,
		/// and callers skip a null result. The size is narrowed to int.
		/// </summary>
		static CloudFile _GetFileInfo(JsonValue aFileObject)
		{
			try
			{
				CloudFile f = new CloudFile();

				f.FileName = aFileObject["name"].ValueAsString;
				f.FileSize = (int)aFileObject["size"].ValueAsNumber;

				JsonValue sub = aFileObject["fileSystemInfo"];
				string sLastModified = sub["lastModifiedDateTime"].ValueAsString;

				//https://tools.ietf.org/html/rfc3339#section-5.6
				try
				{
					// Expects a literal T and a trailing Z, with zero to three fractional digits.
					// A string in another shape sets Modified to DateTime.MinValue, while the
					// other fields are still filled.
					f.Modified = DateTime.ParseExact(sLastModified, "yyyy-MM-ddTHH:mm:ss.FFFZ", System.Globalization.CultureInfo.InvariantCulture);
					f.Modified = f.Modified.ToUniversalTime();
				}
				catch (FormatException)
				{
					f.Modified = DateTime.MinValue;
				}

				f.RevisionID = aFileObject["id"].ValueAsString;

				return f;
			}
			catch (Exception)
			{
				return null;
			}
		}


	}
}
