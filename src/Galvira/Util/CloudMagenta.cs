/*
 * Lists, uploads, downloads and deletes files in one app folder of a WebDAV file store that sits
 * behind an OAuth2 sign-in. A file operation sets the pending state and calls the inherited
 * _Prepare. The token step, _Prepare_RefreshToken, then refreshes the access token, fetches the
 * account id and e-mail, fetches an app password, or goes to _Prepare_Finish, whose override
 * OnPrepare_Finish starts the HttpWebRequest for that state. Requests sign in with a
 * NetworkCredential built from the e-mail and app password, and only one request is held at a
 * time, in m_aHttpRequest. The callbacks release it through _FinishHttpRequest before they raise
 * their completion events. The account data is kept encrypted in the settings.
 */
using System;
using System.Net;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Immutable;

using System.Xml;
using System.IO;
using System.Runtime.CompilerServices;

using Newtonsoft.Json.Linq;

using Galvira.AppBase;
using Quatetec.Helper;

namespace Galvira.Util
{
	/// <summary>
	/// Content access through Deutsche Telekom's Magenta Cloud service
	/// </summary>
	public class CloudMagenta : OAuth2CloudService
	{
		/// <summary>
		/// Service key and display name, both passed to the base constructor.
		/// </summary>
		public const string SERVICENAME					= "Magenta";
		public const string SERVICEDISPLAYNAME			= "MagentaCLOUD";

		/// <summary>
		/// Base of the OCS endpoints for user info and the app password; SetUrls appends paths to
		/// it.
		/// </summary>
		private string m_sOCSUrl						= @"https://magentacloud.de/ocs/v1.php/";
		/// <summary>
		/// WebDAV base. File URLs are built as this + "files/" + account id + app folder + file
		/// name, e.g. ".../dav/files/&lt;id&gt;/&lt;folder&gt;/&lt;name&gt;".
		/// </summary>
		private string m_sRootUrl						= @"https://magentacloud.de/remote.php/dav/";
		private string m_sClientIdRes;
		/// <summary>
		/// Folder under the account root that holds the app's files. It begins with a slash so it
		/// can be appended directly after the account id.
		/// </summary>
		protected string m_sAppFolderName				= "/Quatetec";
		/// <summary>
		/// First refresh token seen in the userinfo scope. _StoreTokens writes it as the third
		/// '&amp;' part and LoadCredential reads it back. An empty value means none has been
		/// captured yet, and only then does HandleCheckForAccessToken set it.
		/// </summary>
		private string m_sInitialRefreshToken			= "";

		/// <summary>
		/// Account id, e-mail and app password. Null or empty means not yet known, and
		/// _Prepare_RefreshToken picks the next request from these. The id is also a path segment
		/// of every file URL built here.
		/// </summary>
		protected string m_sANID						= "";
		protected string m_sEMail						= "";
		protected string m_sAppPassword					= "";

		/// <summary>
		/// Built from e-mail and app password by _MakeCredentials. It stays null until both are
		/// non-empty, and _BeginHttpRequest assigns it to each request it creates.
		/// </summary>
		private NetworkCredential m_aCredential;
		/// <summary>
		/// The one request in flight. The callbacks read it back in EndGetResponse and
		/// EndGetRequestStream, so a second operation started before _FinishHttpRequest would
		/// replace it under the first one's callback.
		/// </summary>
		private HttpWebRequest m_aHttpRequest;
		/// <summary>
		/// Passed as the cancelled flag into the failure args of the HttpWebRequest callbacks;
		/// _FinishHttpRequest sets it back to false.
		/// </summary>
		private bool m_fCancelled						= false;
		private string _boundary						= DateTime.Now.Ticks.ToString("x");

		/// <summary>
		/// Initializes a native OAuth2CloudService instance
		/// </summary>
		/// <param name="sClientIdAuth">OAuth2 client ID for authentication</param>
		/// <param name="sClientIdRes">OAuth2 client ID for resource access</param>
		/// <param name="sClientSecret">OAuth2 client secret</param>
		///
		public CloudMagenta( string sClientIdAuth, string sClientIdRes, string sClientSecret )
			: base( CloudMagenta.SERVICENAME, CloudMagenta.SERVICEDISPLAYNAME, sClientIdAuth, sClientSecret, false, false )
		{
			m_sClientIdRes = sClientIdRes;

			// Scopes requested at sign-in; offline_access is the OpenID Connect scope that asks
			// for a refresh token. SetClaims asks for the listed claim in both the id token and
			// userinfo.
			m_sRequestedScope = @"openid magentacloud offline_access profile email";
			SetClaims(@"{""id_token"":{""urn:telekom.com:all"":null},""userinfo"":{""urn:telekom.com:all"":null}}");
			// The discovery URL is left empty, and the endpoints are set explicitly by SetUrls
			// below.
			m_sDiscoveryUrl = "";

			m_bUseWebView = true;
			// The dictionary has to exist before SetUrls, which only assigns keys into it.
			m_aUrls = new Dictionary<string, string>();
			SetUrls();

			// The lower-cased product id becomes a path segment of the redirect relay URL.
			String sAppProdId			= App.Singleton.Manifest.AppProdId.ToLower();

			// Telekom redirect server machine
			String sRedirectUrl			= @"https://quatetec.com/scripts/products/" + sAppProdId + @"/extauth/TelekomCloud.php";

			// registered URN scheme that is used to call the app into the foreground when authorized
			String sAppSchemeUrl		= @"smptelekom://TelekomActivity";

			// rough guarding against man-in-the middle when using authentication relay
			SetState(App.Singleton.Manifest.AppInstallationGUID);

			// Stored account data is read in two forms. The preferred form is the encrypted pair
			// Magenta_AccessAuth (id&e-mail) and Magenta_AccessApp (app password); the three plain
			// keys are the fallback.
			String sEncryptedAuth = m_aSettings.GetValue( "Magenta_AccessAuth" );
			String sEncryptedApp = m_aSettings.GetValue( "Magenta_AccessApp" );

			m_sANID	= m_aSettings.GetValue( "Magenta_ANID" );
			m_sEMail = m_aSettings.GetValue( "Magenta_EMailAddress" );
			m_sAppPassword = m_aSettings.GetValue( "Magenta_AppPassword" );

			if (sEncryptedAuth != null && sEncryptedApp != null)
			{
				// Split on '&' restores the pair written in the else branch, e.g. "a1&x@y" gives
				// id "a1" and e-mail "x@y".
				String[] sAuthKeys = m_aCrypt.Decrypt(sEncryptedAuth).Split('&');
				m_sANID = sAuthKeys[0];
				m_sEMail = sAuthKeys[1];

				m_sAppPassword = m_aCrypt.Decrypt(sEncryptedApp);
			}
			else
			{
				// Reached unless both encrypted keys exist. Plain values that were found are
				// encrypted into the new keys and the plain keys are deleted, so once both
				// encrypted keys are written, later starts take the decrypt branch.
				if (m_sANID != null && m_sEMail != null) {
					m_aSettings.SetValue("Magenta_AccessAuth", m_aCrypt.Encrypt(m_sANID + "&" + m_sEMail));
					m_aSettings.DeleteValue("Magenta_ANID");
					m_aSettings.DeleteValue("Magenta_EMailAddress");
				}

				if (m_sAppPassword != null) {
					m_aSettings.SetValue("Magenta_AccessApp", m_aCrypt.Encrypt(m_sAppPassword));
					m_aSettings.DeleteValue("Magenta_AppPassword");
				}
			}

			// The credential needs both values; _MakeCredentials still returns null if either one
			// is empty.
			if (m_sEMail != null && m_sAppPassword != null)
			{
				m_aCredential = _MakeCredentials(m_sEMail, m_sAppPassword, "");
			}

			// The app scheme URL brings the app to the foreground. The relay URL gets a get action
			// and a reset action, each tagged with the installation GUID and the language id.
			SetRedirectUrl( sAppSchemeUrl, sRedirectUrl + @"?action=get" + @"&guid=" + App.Singleton.Manifest.AppInstallationGUID + "&lang=" + App.Singleton.Manifest.LanguageId, sRedirectUrl + @"?action=reset" + @"&guid=" + App.Singleton.Manifest.AppInstallationGUID + "&lang=" + App.Singleton.Manifest.LanguageId );
		}

		/// <summary>
		/// Initializes URLs
		/// </summary>
		protected override void SetUrls()
		{
			// These keys are the names the rest of the class looks up. res.folder, res.upload and
			// res.file share one WebDAV base.
			m_aUrls[ "authnz.oauth2.authorize" ]        = @"https://accounts.login.idm.telekom.com/oauth2/auth";
			m_aUrls[ "authnz.oauth2.tokens" ]           = @"https://accounts.login.idm.telekom.com/oauth2/tokens";
			m_aUrls[ "authnz.oauth2.res.tokens" ]       	= @"https://www.magentacloud.de/oauth2/token";
			m_aUrls[ "authnz.signout" ]                 = @"https://not-implemented-yet";
			m_aUrls[ "res.folder" ]                     = m_sRootUrl + @"files/";
			m_aUrls[ "res.upload" ]                     = m_sRootUrl + @"files/";
			m_aUrls[ "res.file" ]                       = m_sRootUrl + @"files/";
			m_aUrls[ "res.userinfo" ]                   = m_sOCSUrl + @"cloud/user";
			m_aUrls[ "res.getapppassword" ]             = m_sOCSUrl + @"core/getapppassword";
		}

		protected override void ExtendRefreshTokenParams(Dictionary<String, String> postParameters)
		{
		}

		protected override void ExtendCheckForAccessTokenParams(Dictionary<String, String> postParameters)
		{
			// Replaces the scope sent when checking for an access token. It is narrower than
			// m_sRequestedScope, having no profile.
			postParameters["scope"] = @"openid magentacloud email offline_access";
			App.Singleton.Logging.Message("*** extending check for access token scope: " + postParameters["scope"]);
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		protected override void SetupWebClientAuthHeaders()
		{
			// Sets the bearer header on the shared WebClient, which the _DownloadString calls use.
			// The HttpWebRequests from _BeginHttpRequest use m_aCredential instead.
			m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
		}

		/// <summary>
		/// Picks the next step from token expiry, state and stored account data. With an unexpired
		/// token, or while Authorizing: a missing id leads to a user-info fetch through the
		/// magentacloud_userinfo scope, a missing app password to an OCS fetch, and otherwise the
		/// pending operation starts. Otherwise the token is refreshed under scope magentacloud;
		/// that branch reads only the refresh token, so the empty access token and DateTime.Now
		/// passed with it are ignored.
		/// </summary>
		protected override void _Prepare_RefreshToken()
		{
			// do not force refreshing of access token if finding userinfo
			if (m_dtAccessTokenExpires > DateTime.Now || State == CloudState.Authorizing)
			{
				// Null and empty are both treated as a missing id.
				if (m_sANID == null || (m_sANID != null && m_sANID.Length == 0))
				{
					HandleCheckForAccessToken(m_sAccessToken, m_sRefreshToken, m_dtAccessTokenExpires, "magentacloud_userinfo");
				}
				else if (m_sAppPassword == null || (m_sAppPassword != null && m_sAppPassword.Length == 0))
				{
					// Headers for the OCS call. OCS-APIRequest: true goes along with the bearer
					// token, and the JSON reply is handled under MAGENTACLOUD_GETAPPPASSWORD in
					// OnDownloadStringCompleted.
					m_aWebClient.Headers[ HttpRequestHeader.UserAgent ]		= "Quatetec Password Manager/22.3";
					m_aWebClient.Headers[ HttpRequestHeader.Accept ]		= "application/json";
					m_aWebClient.Headers[ HttpRequestHeader.Authorization ]	= "Bearer " + m_sAccessToken;
					m_aWebClient.Headers.Add( "OCS-APIRequest: true" );

					_DownloadString( new Uri( m_aUrls[ "res.getapppassword" ] ), "MAGENTACLOUD_GETAPPPASSWORD" );
				}
				else
				{
					_Prepare_Finish();
				}
			}
			else
			{
				HandleCheckForAccessToken("", m_sRefreshToken, DateTime.Now, "magentacloud" );
			}
		}

		/// <summary>
		/// Called when the OAuth2 knows that a valid access token is about to be available.
		/// Starts the pending operation of the current state.
		/// </summary>
		protected override void OnPrepare_Finish()
		{
			// Starts the request for the operation recorded in State; any other state does
			// nothing.
			switch (State)
			{
				case (CloudState.FindingAllFiles):
					{
						// PROPFIND with Depth 1 on the app folder returns the folder itself and
						// its direct children only.
						string sFolderUrl = m_aUrls["res.folder"] + m_sANID + m_sAppFolderName;

						m_aHttpRequest = _BeginHttpRequest(sFolderUrl, "PROPFIND");
						m_aHttpRequest.Headers.Set("Depth", "1");
						m_aHttpRequest.BeginGetResponse(new AsyncCallback(_FindAllFilesCallback), null);
						return;
					}
				case (CloudState.PullingFile):
					_PullFile_AfterPrepare();
					return;
				case (CloudState.PushingFile):
					_PushFile_AfterPrepare();
					return;
				case (CloudState.DeletingFile):
					_DeleteFile_AfterPrepare();
					return;
				default:
					return;
			}
		}


		/// <summary>
		/// Turns the PROPFIND multistatus XML into CloudFile entries in m_vFindAllFiles, then
		/// raises FindAllFilesCompleted. On a 404 the folder is taken as absent: the failure is
		/// still reported, and an MKCOL is started after the event.
		/// </summary>
		private void _FindAllFilesCallback(IAsyncResult aResult)
		{
			XmlDocument aDoc = new XmlDocument();
			CloudFindAllFilesAsyncCompletedEventArgs aEventArgs = null;
			bool fCreateAppFolder = false;

			try
			{
				HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);

				if (aHttpResponse != null)
				{
					using (Stream aStream = aHttpResponse.GetResponseStream())
						aDoc.Load(aStream);

					// The list is cleared only once a response has arrived, so a failed listing
					// leaves the previous entries in place.
					m_vFindAllFiles.Clear();
					List<CloudFile> aRetList = new List<CloudFile>();

					XmlElement aRoot = aDoc.DocumentElement;

					// Each DAV:response element describes one resource; the loop moves on with
					// XmlUtil.NextSibling.
					for (XmlElement aResponse = aRoot[ "response", "DAV:" ]; aResponse != null; aResponse = XmlUtil.NextSibling( aResponse ) )
					{
						XmlElement aHref = aResponse[ "href", "DAV:" ];

						if (aHref != null)
						{
							// The href is percent-encoded. It is unescaped and then cut after the
							// last slash, so ".../files/<id>/<folder>/a%20b.txt" gives "a b.txt".
							String sName = Uri.UnescapeDataString(aHref.InnerText);

							if (sName != null && sName != "")
							{
								int iSlash = sName.LastIndexOf('/');

								// An href that ends in '/' is a collection, such as the folder
								// itself in a Depth 1 reply, and is skipped.
								if (iSlash != sName.Length - 1)
								{
									if (iSlash >= 0)
										sName = sName.Substring(iSlash + 1);

									XmlElement aPropStat = aResponse[ "propstat", "DAV:" ];
									XmlElement aProp = aPropStat[ "prop", "DAV:" ];

									if (aProp != null)
									{
										XmlElement aEtag = aProp[ "getetag", "DAV:" ];
										XmlElement aLastModified = aProp[ "getlastmodified", "DAV:" ];
										XmlElement aContentLength = aProp[ "getcontentlength", "DAV:" ];

										// Entries without getlastmodified are skipped. An
										// unparsable date stays DateTime.MinValue after TryParse,
										// and the size goes through Txt.TryParseInt32 with 0 as
										// the given default.
										if (aLastModified != null)
										{
											string sLastModified = aLastModified.InnerText;
											DateTime dtLastModified;
											DateTime.TryParse(sLastModified, out dtLastModified);

											string sSize = aContentLength != null ? aContentLength.InnerText : null;
											int nSize = Txt.TryParseInt32(sSize, 0);

											CloudFile aFile = new CloudFile();

											aFile.FileName = sName;
											// The ETag serves as the revision id.
											aFile.RevisionID = aEtag != null ? aEtag.InnerText : null;
											// DateTime.TryParse turns an RFC 1123 "GMT" date into
											// local time, so ToUniversalTime brings it back to
											// UTC.
											aFile.Modified = dtLastModified.ToUniversalTime();
											aFile.FileSize = nSize;
											aRetList.Add(aFile);
											m_vFindAllFiles.Add(aFile);
										}
									}
								}
							}
						}
					}

					aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray());
				}
				else
				{
					AsyncCompletedEventArgs aAsyncArgs = new AsyncCompletedEventArgs(new Exception("An error occured: aHttpResponse was null"), m_fCancelled, null);
					aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
				}
			}
			catch (Exception eX)
			{
				// assume App folder will be created
				if ((eX as WebException) != null)
				{
					HttpWebResponse aHttpResponse = (eX as WebException).Response as HttpWebResponse;

					// A 404 is detected either in the exception text or from the response status.
					if (eX.ToString().Contains("404") || (aHttpResponse != null && aHttpResponse.StatusCode == HttpStatusCode.NotFound))
					{
						fCreateAppFolder = true;
					}
				}

				AsyncCompletedEventArgs aAsynArgs = new AsyncCompletedEventArgs( eX, m_fCancelled, null );
				aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsynArgs);
			}

			// The request is released and State reset to Authorized before the event is raised.
			_FinishHttpRequest();

			OnFindAllFilesCompleted( aEventArgs );

			if (fCreateAppFolder == true)
			{
				// Starts only after the event and after State was reset. _CreateAppFolderCallback
				// only finishes the request, and no event reports its result.
				_CreateAppFolder();
			}
		}


		/// <summary>
		/// Resumes the pending operation after the folder was created. OnUploadStringCompleted
		/// calls it for the user state CREATE_APP_FOLDER.
		/// </summary>
		protected void _OnFolderCreated()
		{
			switch (State)
			{
				case (CloudState.PushingFile):
					_PushFile_AfterPrepare();
					break;
				case (CloudState.PullingFile):
					_PullFile_AfterPrepare();
					break;
				case (CloudState.FindingAllFiles):
					_FindAllFiles_AfterPrepare();
					break;
				case (CloudState.DeletingFile):
					_DeleteFile_AfterPrepare();
					break;
			}
		}

		private void _CreateAppFolder()
		{
			string sUrl = m_aUrls[ "res.folder" ] + m_sANID + m_sAppFolderName;
			// MKCOL creates the app folder at the same URL that the PROPFIND listing used.
			m_aHttpRequest = _BeginHttpRequest(sUrl, "MKCOL");

			m_aHttpRequest.BeginGetResponse( new AsyncCallback( _CreateAppFolderCallback ), null );
		}

		/// <summary>
		/// Loads and drops any response body and swallows any exception; _FinishHttpRequest runs on
		/// both paths.
		/// </summary>
		private void _CreateAppFolderCallback( IAsyncResult aResult )
		{
			XmlDocument aDoc = new XmlDocument();

			try
			{
				HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse( aResult );

				using ( Stream aStream = aHttpResponse.GetResponseStream() )
				{
					aDoc.Load( aStream );
					var aRoot = aDoc.DocumentElement;
				}
			}
			catch ( Exception )
			{
			}

			_FinishHttpRequest();
		}

		public override void FindAllFiles()
		{
			// The pending operation is recorded before _Prepare, because OnPrepare_Finish and the
			// callbacks branch on it.
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
		}

		protected override void _FindAllFiles_AfterPrepare()
		{
			_FindAllFiles_FindAllFiles();
			return;
		}

		/// <summary>
		/// Requests the listing through the WebClient as JSON, with query parameters path and
		/// fields. The reply is parsed under FIND_ALL_FILES in OnDownloadStringCompleted, which
		/// expects a members array.
		/// </summary>
		private void _FindAllFiles_FindAllFiles()
		{
			SetupWebClientAuthHeaders();

			m_vFindAllFiles.Clear();

			string sUrl = m_aUrls[ "res.folder" ];
			sUrl += "?path=" + m_sAppFolderName;
			sUrl += "&fields=members.name,members.id,members.mtime,members.size";

			_DownloadString(new Uri(sUrl), "FIND_ALL_FILES");
		}

		protected override void _PushFile_AfterPrepare()
		{
			_PushFile_PushFile();
			return;
		}

		private void _PushFile_FindFile()
		{
		}

		private void _PushFile_PushFile()
		{
			// PUT to ".../files/<id>/<folder>/<name>". m_sFileNameToPush is the remote name, while
			// m_sFileToPush is the local path carried as async state.
			String sUrl = m_aUrls[ "res.file" ] + m_sANID + m_sAppFolderName + "/" + m_sFileNameToPush;

			m_aHttpRequest									= _BeginHttpRequest( sUrl, "PUT" );

			// The request stream is obtained first; _SendFileDataCallback writes the body into it.
			m_aHttpRequest.BeginGetRequestStream( new AsyncCallback( _SendFileDataCallback ), m_sFileToPush );
		}

		/// <summary>
		/// Writes the whole local file in one buffer and then waits for the response. On failure
		/// the request is finished and PushFileCompleted reports the error with no file.
		/// </summary>
		private void _SendFileDataCallback(IAsyncResult aResult)
		{
			var sLocalPath = (string)aResult.AsyncState;
			try
			{
				using (var aStream = m_aHttpRequest.EndGetRequestStream(aResult))
				{
					var aFileData = System.IO.File.ReadAllBytes((string)aResult.AsyncState);
					aStream.Write(aFileData, 0, aFileData.Length);
				}

				m_aHttpRequest.BeginGetResponse(new AsyncCallback(_PushFileCallback), sLocalPath);
			}
			catch (Exception eX)
			{
				AsyncCompletedEventArgs aAsyncArgs = new AsyncCompletedEventArgs(eX, m_fCancelled, null);
				CloudPushFileAsyncCompletedEventArgs aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
				_FinishHttpRequest();

				OnPushFileCompleted(aEventArgs);
			}
		}

		private void _PushFileCallback( IAsyncResult aResult )
		{
			CloudPushFileAsyncCompletedEventArgs aEventArgs = null;
			CloudFile aFile = null;

			try
			{
				// The server's Date header becomes the modified time; if it is absent, TryParse
				// leaves DateTime.MinValue.
				HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse( aResult );

				String sLocalPath = (String)aResult.AsyncState;
				String sDate = aHttpResponse.Headers[ "Date" ];
				DateTime dtDate;
				DateTime.TryParse(sDate, out dtDate);

				aHttpResponse.Close();

				aFile = new CloudFile();
				// The reported file name is taken from the local path.
				aFile.FileName = Path.GetFileName(sLocalPath);
				aFile.Modified = dtDate.ToUniversalTime();
				aEventArgs = new CloudPushFileAsyncCompletedEventArgs( aFile );
			}
			catch (Exception eX)
			{
				AsyncCompletedEventArgs aAsyncArgs = new AsyncCompletedEventArgs(eX, m_fCancelled, null);
				aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
			}

			_FinishHttpRequest();

			OnPushFileCompleted(aEventArgs);
		}


		protected override void _PullFile_AfterPrepare()
		{
			_PullFile_PullFile();
			return;
		}

		public void _PullFile_PullFile()
		{
			// GET of ".../files/<id>/<folder>/<name>"; the local target path rides along as async
			// state.
			string sUrl = m_aUrls[ "res.file" ] + m_sANID + m_sAppFolderName + "/" + m_sFileNameToPull;

			m_aHttpRequest = _BeginHttpRequest( sUrl, "GET" );

			m_aHttpRequest.BeginGetResponse( new AsyncCallback( _PullFileCallback ), m_sFileToPull );
		}
				
		/// <summary>
		/// Reads the whole body into memory in 128000-byte chunks, then writes it to the local
		/// path. File.Create replaces an existing file there.
		/// </summary>
		private void _PullFileCallback( IAsyncResult aResult )
		{
			CloudPullFileAsyncCompletedEventArgs aEventArgs = null;

			try
			{
				HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse( aResult );

				int nBufferSize = (int)aHttpResponse.ContentLength;
				
				// HttpWebResponse.ContentLength is -1 when the length is unknown, so the starting
				// capacity falls back to 128000.
				if (nBufferSize <= 0)
					nBufferSize = 128000;

				MemoryStream aMemoryStream = new MemoryStream( nBufferSize );

				using ( Stream aWebStream = aHttpResponse.GetResponseStream() )
				{
					byte[] aBuffer = new byte[ 128000 ];

					while ( true )
					{
						int nRead = aWebStream.Read( aBuffer, 0, aBuffer.Length );
						
						if (nRead == 0)
							break;

						aMemoryStream.Write( aBuffer, 0, nRead );
					}
				}
				
				aMemoryStream.Flush();
				// GetBuffer returns the whole internal array, which can be longer than the data,
				// so only Length bytes are written.
				byte[] aDataBytes = aMemoryStream.GetBuffer();
				int nDataLength = (int)aMemoryStream.Length;
				aMemoryStream.Close();

				String sLocalPath = (String)aResult.AsyncState;

				using ( Stream aLocalStream = File.Create( sLocalPath ) )
				{
					aLocalStream.Write( aDataBytes, 0, nDataLength );
				}

				aEventArgs = new CloudPullFileAsyncCompletedEventArgs( sLocalPath );
			}
			catch ( Exception eX )
			{
				// On error the local path is still reported, with the exception in the args.
				aEventArgs = new CloudPullFileAsyncCompletedEventArgs( (String)aResult.AsyncState, new AsyncCompletedEventArgs( eX, m_fCancelled, null ) );
			}

			_FinishHttpRequest();

			OnPullFileCompleted( aEventArgs );
		}


		/// <summary>
		/// Looks up one file by name through the WebClient. The JSON reply is read under FIND_FILE,
		/// which takes the item id and the download URL from it.
		/// </summary>
		private void _FindFileByName(String sFilename)
		{
			SetupWebClientAuthHeaders();

			m_sFilenameToFind = sFilename;

			String sUrl = m_sRootUrl + "/drive/special/approot:/" + m_sFilenameToFind;

			m_sCurrentAction = "FIND_FILE";
			_DownloadString(new Uri(sUrl), "FIND_FILE");
		}


		private void _FindFileByName_Finish(String sId, String sDownloadUri)
		{
		}


		protected override void _DeleteFile_AfterPrepare()
		{
			_DeleteFile_DeleteFile();
		}

		private void _DeleteFile_DeleteFile()
		{
			// DELETE on the file URL; the remote name also rides along as async state.
			string sUrl = m_aUrls[ "res.file" ] + m_sANID + m_sAppFolderName + "/" + m_sFileNameToDelete;

			m_aHttpRequest = _BeginHttpRequest( sUrl, "DELETE" );

			m_aHttpRequest.BeginGetResponse( new AsyncCallback( _DeleteFileCallback ), m_sFileNameToDelete );
		}

		/// <summary>
		/// On success the remote name is reported with a null error. On failure the exception text
		/// takes the name's place.
		/// </summary>
		private void _DeleteFileCallback( IAsyncResult aResult )
		{
			CloudDeleteFileAsyncCompletedEventArgs aEventArgs = null;

			try
			{
				HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse( aResult );

				int nBufferSize = (int)aHttpResponse.ContentLength;
				aHttpResponse.Close();
				
				if (nBufferSize <= 0)
					nBufferSize = 128000;

				aEventArgs = new CloudDeleteFileAsyncCompletedEventArgs( m_sFileNameToDelete, new AsyncCompletedEventArgs(null, false, State) );
			}
			catch ( Exception eX )
			{
				aEventArgs = new CloudDeleteFileAsyncCompletedEventArgs( eX.ToString(), new AsyncCompletedEventArgs(eX, false, State) );
			}

			_FinishHttpRequest();

			OnDeleteFileCompleted( aEventArgs );
		}

		protected override void _StoreTokens()
		{
			// Access, refresh and initial refresh token are joined by '&' into one encrypted value
			// under m_sSettingName. The expiry goes under a separate _AccessTokenExpires key.
			m_aSettings.SetValue(m_sSettingName, m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken + "&" + m_sInitialRefreshToken));
			m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);

			App.Singleton.Logging.Message("XXX" + m_strLog, false);
		}

		public override void DeleteCredentials()
		{
			// Persisted values are removed first, through DeleteTokenSecret.
			DeleteTokenSecret();

			// The account kept in memory goes with the persisted secrets.
			m_sANID = null;
			m_sEMail = null;
			m_sAppPassword = null;
			m_aCredential = null;
			State = CloudState.Null;
		}

		/// <summary>
		/// Deletes the persisted access token and account credentials
		/// </summary>
		public override void DeleteTokenSecret()
		{
			// Both the encrypted keys and the older plain keys are removed, so the constructor's
			// migration finds nothing to restore.
			m_aSettings.DeleteValue( m_sSettingName );
			m_aSettings.DeleteValue( m_sSettingName + "_AccessTokenExpires" );

			m_aSettings.DeleteValue("Magenta_AccessAuth");
			m_aSettings.DeleteValue("Magenta_AccessApp");
			m_aSettings.DeleteValue("Magenta_ANID");
			m_aSettings.DeleteValue("Magenta_EMailAddress");
			m_aSettings.DeleteValue("Magenta_AppPassword");
		}

		protected override void LoadCredential(string[] vsClientCredentials)
		{
			base.LoadCredential(vsClientCredentials);
			// _StoreTokens writes three parts; an older two-part value has no initial refresh
			// token.
			m_sInitialRefreshToken = vsClientCredentials.Length > 2 ? vsClientCredentials[2] : "";
		}

		/// <summary>
		/// Step 5b. Callback handler for UploadString
		/// </summary>
		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			// Dispatches on the user state string, and handler errors go to OnCancelledComplete.
			// Any other user state passes through this method without action.
			AsyncCompletedEventArgs aCancelArgs = null;
			string sUserState = e.UserState.ToString();

			try
			{
				if (sUserState == "CREATE_APP_FOLDER")
				{
					_OnFolderCreated();
				}
				else if (sUserState == "DELETE_FILE")
				{
					// File was successfully deleted

					CloudDeleteFileAsyncCompletedEventArgs aEventArgs = null;
					// The delete result reuses the upload args, so its error and cancelled flags
					// come from the upload.
					aEventArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e );
					State = CloudState.Authorized;
					OnDeleteFileCompleted( aEventArgs );
					return;
				}
			}
			catch (Exception eX)
			{
				System.Console.WriteLine(eX.Message);

				aCancelArgs = new AsyncCompletedEventArgs(eX, false, e.UserState);
			}

			if (aCancelArgs != null)
				OnCancelledComplete(aCancelArgs);
		}

		/// <summary>
		/// Step 5a. Callback handler for DownloadString
		/// Called by web client on
		/// - successful retrieval of special approot folder
		/// - successful access token refresh
		/// - successful retrieval of user info (name and address)
		/// </summary>
		protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			// Dispatches on the user state given to _DownloadString. A parse or lookup error in
			// any branch goes to OnCancelledComplete, which ends the sign-in or the pending
			// operation according to the state at that moment.
			AsyncCompletedEventArgs aCancelArgs = null;
			string sUserState = e.UserState.ToString();

			try
			{
				if (sUserState == "FIND_APP_FOLDER")
				{
					// Continues the pending operation according to m_nState.
					switch (m_nState)
					{
						case (CloudState.FindingAllFiles):
							_FindAllFiles_FindAllFiles();
							break;
						case (CloudState.PushingFile):
							_PushFile_FindFile();
							break;
						case (CloudState.PullingFile):
							_FindFileByName(Path.GetFileName(m_sFileToPull));
							break;
						default:
							break;
					}
				}
				else if (sUserState == "MAGENTACLOUD_USERINFO")
				{
					// The OCS reply is expected as {"ocs":{"data":{...}}}, and a missing level
					// makes a lookup throw into the catch below. id and email overwrite the fields
					// only when present.
					JsonParser aJsonParser = new JsonParser( e.Result );
					JsonValue aRoot = aJsonParser.Parse();

					Dictionary< string, JsonValue > aRootValue = aRoot.Value as Dictionary< string, JsonValue >;
					Dictionary< string, JsonValue > aOcsValue = aRootValue[ "ocs" ].Value as Dictionary< string, JsonValue >;
					Dictionary< string, JsonValue > aDataValue = aOcsValue[ "data" ].Value as Dictionary< string, JsonValue >;

					if (aDataValue.ContainsKey( "id" ))
						m_sANID = aDataValue[ "id" ].ValueAsString;

					if (aDataValue.ContainsKey( "email" ))
						m_sEMail = aDataValue[ "email" ].ValueAsString;

					// The pair is saved even if one part is still null, since null concatenates as
					// empty: id "a1" with no e-mail is stored as "a1&".
					m_aSettings.SetValue("Magenta_AccessAuth", m_aCrypt.Encrypt(m_sANID + "&" + m_sEMail));
					App.Singleton.Logging.Message("Writing Magenta_AccessAuth", false);

					// When an app password is already held, the flow ends here as it does after
					// fetching one.
					if (m_sAppPassword == null)
					{
						m_aWebClient.Headers[ HttpRequestHeader.UserAgent ]		= "Quatetec Password Manager/22.3";
						m_aWebClient.Headers[ HttpRequestHeader.Accept ]		= "application/json";
						m_aWebClient.Headers[ HttpRequestHeader.Authorization ]	= "Bearer " + m_sAccessToken;

						_DownloadString( new Uri(m_aUrls[ "res.getapppassword" ] ), "MAGENTACLOUD_GETAPPPASSWORD" );
					}
					else
					{
						_StoreTokens();
						_SetAuthState(OAuthState.Authorized);

						if (m_nState == CloudState.Authorizing)
							_Auth_Finish(e, true);
						else
							_Prepare_Finish();
					}
				}
				else if (sUserState == "MAGENTACLOUD_GETAPPPASSWORD")
				{
					JsonParser aJsonParser = new JsonParser( e.Result );
					JsonValue aRoot = aJsonParser.Parse();

					Dictionary< string, JsonValue > aRootValue = aRoot.Value as Dictionary< string, JsonValue >;
					Dictionary< string, JsonValue > aOcsValue = aRootValue[ "ocs" ].Value as Dictionary< string, JsonValue >;
					Dictionary< string, JsonValue > aDataValue = aOcsValue[ "data" ].Value as Dictionary< string, JsonValue >;

					// apppassword is read from the same ocs.data envelope. When it is absent,
					// m_sAppPassword keeps its earlier value.
					if (aDataValue.ContainsKey( "apppassword" ))
						m_sAppPassword = aDataValue[ "apppassword" ].ValueAsString;

					if (m_sEMail != null && m_sAppPassword != null)
					{
						m_aCredential = _MakeCredentials(m_sEMail, m_sAppPassword, "");
					}

					m_aSettings.SetValue("Magenta_AccessApp", m_aCrypt.Encrypt(m_sAppPassword));
					App.Singleton.Logging.Message("Writing Magenta_AccessApp", false);

					// The tokens are saved and the auth state set before the flow goes on:
					// _Auth_Finish while signing in, otherwise _Prepare_Finish to start the
					// pending file operation.
					_StoreTokens();
					
					_SetAuthState(OAuthState.Authorized);

					if (m_nState == CloudState.Authorizing)
					{
						_Auth_Finish(e, true);
					}
					else
					{
						_Prepare_Finish();
					}
				}
				else if (sUserState == "FIND_ALL_FILES")
				{
					// The reply is a root object with a members array. Each entry goes through
					// _GetFileInfo, and entries it cannot read come back null and are skipped.
					CloudFindAllFilesAsyncCompletedEventArgs aEventArgs = null;

					JsonParser aJsonParser = new JsonParser(e.Result);
					JsonValue aRoot = aJsonParser.Parse();

					Dictionary<string, JsonValue> aRootValue = aRoot.Value as Dictionary<string, JsonValue>;
					JsonValue aMembers = aRootValue[ "members" ];

					JsonValue[] aFiles = aMembers.ValueAsArray;
					foreach (var Obj in aFiles)
					{
						Dictionary<string, JsonValue> aItemValue = Obj.Value as Dictionary<string, JsonValue>;
						String sName = aItemValue["name"].ValueAsString;

						CloudFile aFile = _GetFileInfo(Obj);

						if (aFile != null)
						{
							m_vFindAllFiles.Add(aFile);
						}
					}

					aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);

					// State returns to Authorized before the event.
					State = CloudState.Authorized;
					OnFindAllFilesCompleted( aEventArgs );
					return;
				}
				else if (sUserState == "FIND_FILE")
				{
					// Reads the item id and download URL and hands them to _FindFileByName_Finish.
					JsonParser aJsonParser = new JsonParser(e.Result);
					JsonValue aRoot = aJsonParser.Parse();

					Dictionary<string, JsonValue> aRootValue = aRoot.Value as Dictionary<string, JsonValue>;

					String sDownloadUri = aRootValue["@content.downloadUrl"].ValueAsString;
					String sDriveItemId = aRootValue["id"].ValueAsString;

					_FindFileByName_Finish(sDriveItemId, sDownloadUri);
				}
			}
			catch (Exception eX)
			{
				System.Console.WriteLine(eX.Message);

				// The original user state goes into the error args.
				aCancelArgs = new AsyncCompletedEventArgs(eX, false, e.UserState);
			}

			if (aCancelArgs != null)
				OnCancelledComplete(aCancelArgs);
		}

		/// <summary>
		/// Returns null unless both user name and password are non-empty, and uses the domain only
		/// when it is non-empty. Both callers pass an empty domain, so the two-argument constructor
		/// is the one used.
		/// </summary>
		private static NetworkCredential _MakeCredentials( string sUserName, string sPassword, string sDomain)
		{
			NetworkCredential aCredential = null;

			if (sUserName != null && sUserName != "" && sPassword != null && sPassword != "")
			{
				if (sDomain != null && sDomain != "")
					aCredential = new NetworkCredential(sUserName, sPassword, sDomain);
				else
					aCredential = new NetworkCredential(sUserName, sPassword);
			}

			return aCredential;
		}

		private HttpWebRequest _BeginHttpRequest(string sUrl, string sMethod)
		{
			// Builds the request through WebHelper.CloudUri with HTTP/1.1, the given method, the
			// stored credential and a user agent of base name + "/" + build. Write buffering keeps
			// a PUT body in memory, which lets it be resent after an authentication challenge.
			HttpWebRequest aRequest = (HttpWebRequest)WebRequest.Create(WebHelper.CloudUri(sUrl));

			aRequest.ProtocolVersion = HttpVersion.Version11;
			aRequest.Method = sMethod;
			aRequest.Credentials = m_aCredential;
			aRequest.AllowWriteStreamBuffering = true;

			aRequest.UserAgent = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;

			return aRequest;
		}

		/// <summary>
		/// Drops the request reference, clears the cancel flag and returns State to Authorized.
		/// </summary>
		private void _FinishHttpRequest()
		{
			m_aHttpRequest = null;

			m_fCancelled = false;
			State = CloudState.Authorized;
		}

		/// <summary>
		/// Resets State from GetAuthState, then reports the failure according to the previous
		/// state. Authorizing ends the sign-in; finding, pulling and pushing raise their completion
		/// events with the error. Any other state, DeletingFile included, goes to the base handler.
		/// </summary>
		protected override void OnCancelledComplete( AsyncCompletedEventArgs aAsyncArgs )
		{
			CloudState nPreviousState = State;
			State = GetAuthState();

			System.EventArgs aArgs = null;

			switch (nPreviousState)
			{
				case (CloudState.Authorizing):
					// A failed request of the sign-in ends the auth flow.
					_Auth_Finish(aAsyncArgs, false);
					return;
				case (CloudState.FindingAllFiles):
					aArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
				case (CloudState.PullingFile):
					aArgs = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
					break;
				case (CloudState.PushingFile):
					aArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
				default:
					break;
			}

			if (aArgs != null)
			{
				switch (nPreviousState)
				{
					case (CloudState.FindingAllFiles):
						OnFindAllFilesCompleted(aArgs as CloudFindAllFilesAsyncCompletedEventArgs);
						break;
					case (CloudState.PullingFile):
						OnPullFileCompleted(aArgs as CloudPullFileAsyncCompletedEventArgs);
						break;
					case (CloudState.PushingFile):
						OnPushFileCompleted(aArgs as CloudPushFileAsyncCompletedEventArgs);
						break;
					default:
						break;
				}
				return;
			}

			base.OnCancelledComplete( aAsyncArgs );
		}

		public override string BuildAuthorizationUrl()
		{
			return base.BuildAuthorizationUrl() + "&display=x-mobile";
		}

		/// <summary>
		/// Branches on sScope. userinfo and magentacloud both post a refresh_token grant with scope
		/// magentacloud to the tokens endpoint, tagged REFRESH_TOKEN; userinfo also sends claims
		/// and the redirect URI and then returns false. magentacloud sends nothing and returns
		/// false while the stored token is unexpired. magentacloud_userinfo adopts the given
		/// tokens, and any other scope adopts only the access token and its expiry.
		/// </summary>
		protected override bool HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, String sScope)
		{
			if (sScope == "userinfo")
			{
				App.Singleton.Logging.Message("*** HandleCheckForAccessToken - scope: " + sScope);

				// remember initial refresh token that will be saved
				if (m_sInitialRefreshToken.Length == 0)  {
					m_sInitialRefreshToken = sRefreshToken;
				}
				m_sRefreshToken = sRefreshToken;

				Dictionary< String, String > aValues = new Dictionary<string, string>();
				aValues[ "client_id" ]		= m_sClientId;
				aValues[ "grant_type" ]		= "refresh_token";
				m_sRefreshToken				= sRefreshToken;
				aValues[ "refresh_token" ]	= sRefreshToken;
				aValues[ "scope" ]			= "magentacloud";
				aValues[ "claims" ]					= "{\"id_token\":{\"urn:telekom.com:all\":null}}";
				aValues[ "redirect_uri" ]			= m_sRedirectUrl;

				// The form body is produced by WebHelper.GetQueryString from aValues.
				m_aWebClient.Headers[ HttpRequestHeader.ContentType ] = "application/x-www-form-urlencoded";

				_UploadString(new Uri(m_aUrls[ "authnz.oauth2.tokens" ]), "POST", Quatetec.Helper.WebHelper.GetQueryString(aValues), "REFRESH_TOKEN");
			}
			else if (sScope == "magentacloud")
			{
				App.Singleton.Logging.Message("*** HandleCheckForAccessToken - scope: " + sScope);

				// skip refreshing of access token when not expired
				if (m_dtAccessTokenExpires > DateTime.Now)
				{
					App.Singleton.Logging.Message("*** token not expired yet, skipping REFRESH_TOKEN");
					return false;
				}

				m_sRefreshToken = sRefreshToken;

				Dictionary< String, String > aValues = new Dictionary< String, String >();
				aValues[ "client_id" ]		= m_sClientId;
				aValues[ "grant_type" ]		= "refresh_token";
				m_sRefreshToken				= sRefreshToken;
				aValues[ "refresh_token" ]	= sRefreshToken;
				aValues[ "scope" ]			= "magentacloud";

				m_aWebClient.Headers[ HttpRequestHeader.Accept ] = "application/json";
				m_aWebClient.Headers[ HttpRequestHeader.ContentType ] = "application/x-www-form-urlencoded";

				_UploadString(new Uri(m_aUrls[ "authnz.oauth2.tokens" ]), "POST", Quatetec.Helper.WebHelper.GetQueryString(aValues), "REFRESH_TOKEN");
				return true;
			}
			else if (sScope == "magentacloud_userinfo")
			{
				App.Singleton.Logging.Message("*** HandleCheckForAccessToken - scope: " + sScope);

				// The caller's tokens become the current ones before user info is fetched with
				// them.
				m_sAccessToken				= sAccessToken;
				m_dtAccessTokenExpires		= dtAccessTokenExpires;
				m_sRefreshToken				= sRefreshToken;

				// User info is fetched only if account id or e-mail is missing (an empty account
				// id counts as missing); otherwise nothing further is started from here.
				if (m_sANID == null || m_sANID.Length == 0 || m_sEMail == null)
				{
					m_aWebClient.Headers[ HttpRequestHeader.Accept ]		= "application/json";
					m_aWebClient.Headers[ HttpRequestHeader.Authorization ]	= "Bearer " + m_sAccessToken;
					m_aWebClient.Headers[ "OCS-APIRequest" ]				= "true";

					_DownloadString( new Uri( m_aUrls[ "res.userinfo" ] ), "MAGENTACLOUD_USERINFO");
				}

				return true;
			}
			else
			{
				// An unknown scope starts no request and keeps the current refresh token.
				App.Singleton.Logging.Message( "*** HandleCheckForAccessToken - unknown scope... " + sScope );

				m_sAccessToken				= sAccessToken;
				m_dtAccessTokenExpires		= dtAccessTokenExpires;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Step 6. Callback handler for webClient.UploadData (default POST method)
		/// </summary>
		protected override void OnUploadDataCompleted( object sender, UploadDataCompletedEventArgs e )
		{
			// Reports an upload done through the WebClient. A failure, a cancel or a missing
			// result gives PushFileCompleted with the original args. A success with user state
			// UPLOAD_FILE parses the UTF-8 JSON reply through _GetFileInfo.
			CloudPushFileAsyncCompletedEventArgs aEventArgs = null;

			if (e.Cancelled || e.Error != null || e.Result == null)
			{
				if (e.Error != null )
				{
					System.Console.WriteLine("Error on UploadData: " + e.Error.Message + " " + (e.UserState != null ? e.UserState.ToString() : ""));
					App.Singleton.Logging.Message("Error on UploadData: " + e.Error.Message + " " + (e.UserState != null ? e.UserState.ToString() : ""));
					try
					{
						String sResult = e.Result.ToString();
					}
					catch (WebException webEx)
					{
						if (webEx.Response != null)
						{
							var aStream = webEx.Response.GetResponseStream();
							if (aStream != null)
							{
								using (var aReader = new System.IO.StreamReader(aStream))
								{
									var sData = aReader.ReadToEnd();
								}
							}
						}
					}
				}
				else
				{
					System.Console.WriteLine("UploadData cancelled");
				}

				aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
			}
			else
			{
				string sUserState = e.UserState.ToString();

				if (sUserState == "UPLOAD_FILE")
				{
					CloudFile aFile = null;

					try
					{
						// Response contains UTF-8 encoded JSON object
						string sResult = System.Text.Encoding.UTF8.GetString( e.Result );

						JsonValue aRoot = JsonValue.Parse(sResult);
						Dictionary<string, JsonValue> aRootValue = aRoot.Value as Dictionary<string, JsonValue>;

						aFile = _GetFileInfo(aRoot);

						aEventArgs = new CloudPushFileAsyncCompletedEventArgs(aFile, e);
					}
					catch (Exception eX)
					{
						AsyncCompletedEventArgs aAsyncArgs = new AsyncCompletedEventArgs( eX, false, e.UserState );
						aEventArgs = new CloudPushFileAsyncCompletedEventArgs( null, aAsyncArgs );
					}
				}
			}

			// State goes back to the auth state before the event, whichever way the upload ended.
			State = GetAuthState();

			OnPushFileCompleted(aEventArgs);
		}

		/// <summary>
		/// Step 6. Callback handler for webClient.DownloadFile (default GET method)
		/// </summary>
		protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// The user state is a two-string array: the temp file path, then the target path. The
			// temp file replaces the target by delete and then move, and File.Delete does nothing
			// when the target is absent.
			string[] vUserState = (string[])e.UserState;
			string sTempFile = vUserState[0];
			string sLocalFile = vUserState[1];

			File.Delete(sLocalFile);
			File.Move(sTempFile, sLocalFile);

			State = GetAuthState();
			OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
		}

		/// <summary>
		/// Maps one JSON entry with name, size, mtime and id to a CloudFile. The name is
		/// percent-decoded, so "a%20b.txt" becomes "a b.txt". mtime is converted to Int32 for
		/// TimeHelper.GetDateTime, and a non-numeric string gives DateTime.MinValue. Any other
		/// failure, such as a missing key or an overflow, returns null.
		/// </summary>
		private static CloudFile _GetFileInfo(JsonValue aFileObject)
		{
			try
			{
				CloudFile aFile = new CloudFile();

				Dictionary<string, JsonValue> aFileValue = aFileObject.Value as Dictionary<string, JsonValue>;
				aFile.FileName = aFileObject[ "name" ].ValueAsString;

				aFile.FileName = UrlQueryParam.PercentDecode( aFile.FileName );

				aFile.FileSize = (int)aFileObject[ "size" ].ValueAsNumber;

				String sDateTime = aFileObject[ "mtime" ].ValueAsString;
				try
				{
					aFile.Modified		= TimeHelper.GetDateTime( Convert.ToInt32(sDateTime), false);
				}
				catch (FormatException)
				{
					aFile.Modified		= DateTime.MinValue;
				}

				aFile.RevisionID = aFileObject[ "id" ].ValueAsString;

				return aFile;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Tells callers that modified times from this service carry no milliseconds.
		/// </summary>
		public override bool SupportsModifiedTimeMilliseconds
		{
			get { return false; }
		}
	}
}
