/*
 * Implements an abstract OAuth 2 client base for cloud file services. It owns one WebClient and
 * keeps the access and refresh tokens encrypted in the app settings. Each public operation
 * (sign-in, push, pull, find, delete) first sets the operation state and then calls _Prepare.
 * _Prepare may download a discovery document and refresh an expired token; _Prepare_Finish then
 * either continues the sign-in flow or calls the subclass hook for the current operation.
 * WebClient completion handlers route each response by its string user token; tokens this class
 * does not know go to the abstract subclass handlers. A failure or cancellation returns the state
 * to what the stored tokens allow and raises the matching completion event.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Timers;

using Android.Webkit;
using System.Security.Cryptography;
using Galvira.AppBase;

using Quatetec.Helper;
using Galvira.Crypto;

namespace Galvira.Util
{
	/// <summary>
	/// Subclasses must put the "authnz.oauth2.tokens", "authnz.oauth2.authorize" and
	/// "authnz.signout" entries into m_aUrls before the methods that index them run, or the lookup
	/// throws KeyNotFoundException.
	/// </summary>
	public abstract class OAuth2CloudService : ICloudService, IDisposable, ICloudServiceAuth
	{
		private string m_sName;
		private string m_sDisplayName;
		protected string m_sRequestedScope;
		/// <summary>
		/// Tracked apart from m_nState: it is Authorized after stored tokens load or a token
		/// exchange succeeds, and TemporaryCredentials while the flow waits for the user's
		/// authorization code.
		/// </summary>
		private OAuthState m_nOAuthState;
		protected WebClient m_aWebClient;

		/// <summary>
		/// Entry points such as DoAuth and FindAllFiles write this field directly, so those changes
		/// raise no StateChanged event; only writes through the State setter do.
		/// </summary>
		protected CloudState m_nState;

		/// <summary>
		/// Once started, the timer fires after 10 seconds; its handler stops it before polling, so
		/// each start yields a single poll.
		/// </summary>
		protected System.Timers.Timer m_aAuthTimer;
		protected DateTime m_tFileToPushModified;

		protected abstract void _PushFile_AfterPrepare();
		protected abstract void _PullFile_AfterPrepare();
		protected abstract void _FindAllFiles_AfterPrepare();
		protected abstract void _DeleteFile_AfterPrepare();

		protected abstract void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e);
		protected abstract void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e);
		protected abstract void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e);
		protected abstract void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e);

		protected bool m_bUseForwardUri;
		protected bool m_bUseWebView;

		protected string m_sRedirectUrl;

		protected bool m_bUseState;
		protected bool m_bUseClaims;
		protected string m_sState;
		protected string m_sClaims;

		protected bool m_bUseCodeVerifier;

		protected string m_sAuthCheckResetUrl;
		protected string m_sAuthCheckUrl;
		private string m_sAuthCode;

		protected string m_sClientId;
		protected string m_sClientSecret;
		/// <summary>
		/// Holds the "links" object from the discovery document; while it is non-null, _Prepare
		/// skips discovery.
		/// </summary>
		protected Dictionary<string, JsonValue> m_aLinks;
		protected Dictionary<string, string> m_aUrls;

		/// <summary>
		/// Its password is the client id (set in the constructor); it encrypts and decrypts the
		/// stored "access&amp;refresh" token pair.
		/// </summary>
		protected CrySimpleCrypt m_aCrypt;

		internal AppSettings m_aSettings;
		protected string m_sSettingName;

		public OAuthState OAuthState { get { return m_nOAuthState; } }
		public string Name { get { return m_sName; } }
		public string DisplayName { get { return m_sDisplayName; } }

		protected string m_strLog = "";

		/// <summary>
		/// The pull and push paths keep two values: the local file path (m_sFileToPull,
		/// m_sFileToPush) and the cloud-side name (m_sFileNameToPull, m_sFileNameToPush).
		/// </summary>
		protected string m_sFileToPull = "";

		public string m_sFileNameToPull = "";
		protected string m_sFilenameToFind = "";
		protected string m_sFileToPush = "";
		public string m_sFileNameToPush = "";
		public string m_sFileNameToDelete = "";

		protected List<CloudFile> m_vFindAllFiles = new List<CloudFile>();

		protected string m_sResponseType = "code";
		protected string m_sDiscoveryUrl = "";
		public string ResponseType { get { return m_sResponseType; } }
		public string DiscoveryUrl { get { return m_sDiscoveryUrl; } }
		protected string m_sForwardUri = "";

		protected string m_sCodeVerifier = "";

		public bool UseForwardUri { get { return m_bUseForwardUri; } }

		public string ForwardUri
		{
			get { return m_sForwardUri; }
			// The setter appends the lower-cased service name and "auth/". For example, value
			// "base/" with Name "Drive" is stored as "base/driveauth/", so the value passed in
			// needs its own trailing separator.
			set { m_sForwardUri = value + Name.ToLower() + "auth/"; }
		}


		public bool UseWebView { get { return m_bUseWebView; } }

		public string RedirectUrl
		{
			get { return m_sRedirectUrl; }
			// The setter adds the same name suffix as ForwardUri; the SetRedirectUrl overloads
			// write the field directly, without the suffix.
			set { m_sRedirectUrl = value + Name.ToLower() + "auth/"; }
		}


		/// <summary>
		/// -1 means no status is ignored. When an upload-string error carries this HTTP status,
		/// HandleErrorOrCancel returns true, and the completion handler resets the field to -1 and
		/// passes the response to the subclass, so each setting covers one response.
		/// </summary>
		protected int m_nIgnoreUploadStringStatusCode = -1;

		protected string m_sAccessToken = "";
		protected string m_sRefreshToken = "";
		/// <summary>
		/// MinValue counts as already expired, so without stored tokens the first
		/// _Prepare_RefreshToken call attempts a refresh.
		/// </summary>
		protected DateTime m_dtAccessTokenExpires = DateTime.MinValue;

		public DateTime AccessTokenExpires { get { return m_dtAccessTokenExpires; } }

		public OAuth2CloudService(string sName, string sDisplayName, string sClientId, string sClientSecret, bool bUseState = false, bool bUseClaims = false)
		{
			// These ServicePointManager settings apply to the whole process: they turn off the
			// Expect: 100-continue handshake and limit connections to TLS 1.2.
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			m_sName = sName;
			m_sDisplayName = sDisplayName;

			m_sClientId = sClientId;
			m_sClientSecret = sClientSecret;
			m_bUseState = bUseState;
			m_bUseClaims = bUseClaims;

			m_aUrls = new Dictionary<string, string>();

			m_aWebClient = new WebClient();
			m_aWebClient.Encoding = System.Text.Encoding.UTF8;

			m_aCrypt = new CrySimpleCrypt();
			m_aCrypt.SetPassword(sClientId);

			m_aSettings = App.Singleton.Settings;
			m_sSettingName = m_sName + "_TokenSecret";

			m_nOAuthState = OAuthState.Null;

			// _StoreTokens wrote this value as encrypted "access&refresh", so the split yields the
			// access token and then the refresh token. If decryption fails, or there are too few
			// items, the empty catch leaves the state at Null.
			string sTokenSecret = m_aSettings.GetValue(m_sSettingName);

			if (sTokenSecret != null)
			{
				try
				{
					sTokenSecret = m_aCrypt.Decrypt(sTokenSecret);
					string[] vsItems = sTokenSecret.Split(new char[] { '&' });
					LoadCredential(vsItems);
					m_dtAccessTokenExpires = m_aSettings.GetDateTimeValue(m_sSettingName + "_AccessTokenExpires");

					State = CloudState.Authorized;
					m_nOAuthState = OAuthState.Authorized;
				}
				catch (Exception)
				{
				}
			}
			m_aAuthTimer = new System.Timers.Timer();
			m_aAuthTimer.Interval = 10000;
			m_aAuthTimer.Elapsed += new ElapsedEventHandler(AuthTimer_Elapsed);

			m_sAuthCode = "";

			// The handlers are attached only after the stored tokens load; the constructor itself
			// sends no request.
			m_aWebClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(WebClient_DownloadStringCompleted);
			m_aWebClient.UploadStringCompleted += new UploadStringCompletedEventHandler(WebClient_UploadStringCompleted);
			m_aWebClient.UploadDataCompleted += new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);
			m_aWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
		}

		/// <summary>
		/// The base class reads exactly the first two items; an override can read more, provided
		/// _StoreTokens writes them in the same order.
		/// </summary>
		protected virtual void LoadCredential(string[] vsClientCredentials)
		{
			m_sAccessToken = vsClientCredentials[0];
			m_sRefreshToken = vsClientCredentials[1];
		}

		protected void _Prepare()
		{
			// Discovery runs only when a discovery URL is set and no links are loaded yet. Its
			// DISCOVER_CONFIG response resumes in _Prepare_DiscoverConfig_Continue, which makes
			// the same Authorizing-or-refresh choice.
			if (m_sDiscoveryUrl == "" || m_aLinks != null)
			{
				if (State == CloudState.Authorizing)
					_Prepare_Finish();
				else
					_Prepare_RefreshToken();
			}
			else
			{
				m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;
				_DownloadString(new Uri(m_sDiscoveryUrl), "DISCOVER_CONFIG");
			}
		}

		protected void SetState(string sState)
		{
			m_sState = sState;
			m_bUseState = true;
		}

		protected void SetClaims(string sClaims)
		{
			m_sClaims = sClaims;
			m_bUseClaims = true;
		}

		protected void SetRedirectUrl(string sRedirectUrl = "", string sAuthCheckUrl = "", string sAuthCheckResetUrl = "")
		{
			m_sRedirectUrl = sRedirectUrl;
			m_sAuthCheckUrl = sAuthCheckUrl;
			m_sAuthCheckResetUrl = sAuthCheckResetUrl;
		}

		/// <summary>
		/// Every URL here shares one base built from the product id and the service name, and
		/// differs only in its action (save, get, reset). When the state parameter is off, the guid
		/// and language pair is appended to the redirect URL itself.
		/// </summary>
		protected void SetRedirectUrl()
		{
			string sProdId = App.Singleton.Manifest.AppProdId.ToLower();
			string sBase = "https://vendor.example/scripts/products/" + sProdId + "/extauth/index.php?servicename=" + m_sName;

			m_sState = "guid=" + App.Singleton.Manifest.AppInstallationGUID + "&lang=" + App.Singleton.Manifest.LanguageId;
			m_sRedirectUrl = sBase + "&action=save";

			if (!m_bUseState)
				m_sRedirectUrl = m_sRedirectUrl + "&" + m_sState;

			m_sAuthCheckUrl = sBase + "&action=get&guid=" + App.Singleton.Manifest.AppInstallationGUID;
			m_sAuthCheckResetUrl = sBase + "&action=reset&guid=" + App.Singleton.Manifest.AppInstallationGUID;
		}

		protected virtual void SetUrls()
		{
		}

		/// <summary>
		/// Expects a top-level JSON object with a "links" object. If the key is missing, the
		/// exception surfaces in WebClient_DownloadStringCompleted's catch and is reported through
		/// OnCancelledComplete. SetUrls runs after m_aLinks is set so that overrides can read it.
		/// </summary>
		private void _Prepare_DiscoverConfig_Continue(string response)
		{
			JsonParser aJsonParser = new JsonParser(response);
			JsonValue aJsonValue = aJsonParser.Parse();
			Dictionary<string, JsonValue> aJsonDictionary = aJsonValue.Value as Dictionary<string, JsonValue>;
			m_aLinks = aJsonDictionary["links"].Value as Dictionary<string, JsonValue>;

			SetUrls();

			if (State == CloudState.Authorizing)
				_Prepare_Finish();
			else
				_Prepare_RefreshToken();
		}
		/// <summary>
		/// There is no refresh while the token is unexpired or a sign-in is running. The refresh
		/// response comes back under the CHECK_FOR_ACCESS_TOKEN token, the same one the code
		/// exchange uses. Outside Authorizing, its handler stores the new tokens and resumes the
		/// pending operation through _Prepare_Finish.
		/// </summary>
		protected virtual void _Prepare_RefreshToken()
		{
			if (m_dtAccessTokenExpires > DateTime.Now || State == CloudState.Authorizing)
			{
				_Prepare_Finish();
				return;
			}

			m_aWebClient.Headers[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;

			Dictionary<string, string> postParameters = new Dictionary<string, string>();
			postParameters["client_id"] = m_sClientId;
			postParameters["grant_type"] = "refresh_token";
			postParameters["refresh_token"] = m_sRefreshToken;
			ExtendRefreshTokenParams(postParameters);

			_UploadString(new Uri(m_aUrls["authnz.oauth2.tokens"]), "POST", WebHelper.GetQueryString(postParameters), "CHECK_FOR_ACCESS_TOKEN");
		}
		protected virtual void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
		{
		}

		protected void _Prepare_Finish()
		{
			if (State == CloudState.Authorizing)
			{
				_Auth_AfterPrepare();
			}
			else
			{
				OnPrepare_Finish();
			}
		}

		/// <summary>
		/// Only the four file-operation states have a hook; in any other state, such as Null or
		/// Authorized, nothing more happens.
		/// </summary>
		protected virtual void OnPrepare_Finish()
		{
			switch (State)
			{
				case CloudState.PushingFile:
					_PushFile_AfterPrepare();
					return;

				case CloudState.PullingFile:
					_PullFile_AfterPrepare();
					return;

				case CloudState.FindingAllFiles:
					_FindAllFiles_AfterPrepare();
					return;

				case CloudState.DeletingFile:
					_DeleteFile_AfterPrepare();
					return;
			}
		}

		/// <summary>
		/// Sets the state, then runs _Prepare, which leads to _Auth_AfterPrepare. That sets
		/// OAuthState to TemporaryCredentials and raises Authorization with null arguments. The
		/// caller is then expected to call BuildAuthorizationUrl and later pass the returned code
		/// to RequestToken.
		/// </summary>
		public void DoAuth()
		{
			m_nState = CloudState.Authorizing;
			_Prepare();
		}

		private void _Auth_AfterPrepare()
		{
			_Auth_AfterResetCode(null);
		}

		/// <summary>
		/// Called with null from _Auth_AfterPrepare, or with the response's arguments when a
		/// RESET_CODE download completes.
		/// </summary>
		private void _Auth_AfterResetCode(DownloadStringCompletedEventArgs e)
		{
			_SetAuthState(OAuthState.TemporaryCredentials);
			OnAuthorization(e);
		}

		/// <summary>
		/// Each character takes four bytes from the cryptographic generator, read as a UInt32 and
		/// reduced modulo the alphabet length. With the default 26 letters, a value of 30 gives
		/// index 4, which is 'E'.
		/// </summary>
		protected static string RandomString(int size, string chars = "")
		{
			if (chars == "")
				chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			var builder = new StringBuilder();
			using (var random = RandomNumberGenerator.Create())
			{
				byte[] vbBuffer = new byte[4];
				char ch;
				for (int i = 0; i < size; i++)
				{
					random.GetBytes(vbBuffer);
					ch = chars[(int)(BitConverter.ToUInt32(vbBuffer, 0) % (uint)chars.Length)];
					builder.Append(ch);
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Draws 64 characters from a 39-character set of letters, digits and "-_~", which fits the
		/// PKCE verifier rules of 43 to 128 unreserved characters.
		/// </summary>
		protected static string CreateCodeVerifier()
		{
			return OAuth2CloudService.RandomString(64, "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_~");
		}

		/// <summary>
		/// Builds the S256 PKCE challenge. The 32-byte SHA-256 digest becomes 44 Base64 characters
		/// with one '=' pad; trimming the pad leaves 43 characters, and swapping '+' and '/' makes
		/// them URL-safe.
		/// </summary>
		protected static string GetCodeVerifierHash(string sVerifier)
		{
			byte[] sha256bytes = Encoding.UTF8.GetBytes(sVerifier);
			int length = sha256bytes.Length;
			SHA256 mySHA256 = SHA256.Create();
			sha256bytes = mySHA256.ComputeHash(sha256bytes, 0, length);
			string sChallenge = System.Convert.ToBase64String(sha256bytes);
			sChallenge = sChallenge.TrimEnd(new char[] { '=' });
			sChallenge = sChallenge.Replace("+", "-");
			sChallenge = sChallenge.Replace("/", "_");
			return sChallenge;
		}
		/// <summary>
		/// Valid only after the DoAuth chain has set TemporaryCredentials. The client id and
		/// response type go in as they are; scope, redirect URI, state, claims and the forward URI
		/// are percent-encoded.
		/// </summary>
		public virtual string BuildAuthorizationUrl()
		{
			if (m_nOAuthState != OAuthState.TemporaryCredentials)
				throw new InvalidOperationException();

			string sAuthUrl = m_aUrls["authnz.oauth2.authorize"] +
				"?client_id=" + m_sClientId +
				"&response_type=" + m_sResponseType +
				"&scope=" + UrlQueryParam.PercentEncode(m_sRequestedScope) +
				"&redirect_uri=" + UrlQueryParam.PercentEncode(m_sRedirectUrl);
			if (m_bUseState)
				sAuthUrl += "&state=" + UrlQueryParam.PercentEncode(m_sState);

			if (m_bUseClaims)
				sAuthUrl += "&claims=" + UrlQueryParam.PercentEncode(m_sClaims);

			if (m_bUseForwardUri)
				sAuthUrl += "&state=" + UrlQueryParam.PercentEncode("forward_uri=" + m_sForwardUri);

			return sAuthUrl;
		}

		/// <summary>
		/// "SIGN_OUT" is not a token this class handles, so its response goes to the subclass's
		/// OnDownloadStringCompleted.
		/// </summary>
		public void SignOut()
		{
			string sLink = m_aUrls["authnz.signout"] + "?client_id=" + m_sClientId + "&redirect_uri" + m_sRedirectUrl;

			_DownloadString(new Uri(sLink), "SIGN_OUT");
		}

		/// <summary>
		/// Success writes m_nState directly, so no StateChanged event is raised. Failure deletes
		/// the stored tokens and sets Null through the setter. Either way Authorized is raised,
		/// with arguments that are null when the call comes from SaveAccessTokenFromUri.
		/// </summary>
		protected void _Auth_Finish(AsyncCompletedEventArgs e, bool bSuccess)
		{
			if (bSuccess)
			{
				m_nState = CloudState.Authorized;
			}
			else
			{
				DeleteTokenSecret();
				State = CloudState.Null;
			}

			OnAuthorized(e);
		}

		/// <summary>
		/// The constructor reverses this format; any override must keep the two sides in step.
		/// </summary>
		protected virtual void _StoreTokens()
		{
			m_aSettings.SetValue(m_sSettingName, m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken));
			m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
		}

		/// <summary>
		/// Only the persisted values are removed; m_sAccessToken and m_sRefreshToken stay in
		/// memory, so GetAuthState can still report Authorized.
		/// </summary>
		public virtual void DeleteCredentials()
		{
			DeleteTokenSecret();
			State = CloudState.Null;
		}

		public virtual void DeleteTokenSecret()
		{
			m_aSettings.DeleteValue(m_sSettingName);
			m_aSettings.DeleteValue(m_sSettingName + "_AccessTokenExpires");
		}

		private void AuthTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			m_aAuthTimer.Stop();
			_DownloadString(new Uri(m_sAuthCheckUrl), "POLL_FOR_CODE");
		}


		/// <summary>
		/// Throws unless a sign-in is waiting for its code. A null code restarts the sign-in and
		/// returns false. Otherwise it starts the code exchange and returns true, which means the
		/// request was sent, not that it succeeded.
		/// </summary>
		public bool RequestToken(string sVerifier)
		{
			if (m_nOAuthState != OAuthState.TemporaryCredentials)
				throw new InvalidOperationException();

			// While a token exchange or refresh is still running, the call returns false and
			// starts nothing else.
			if (m_sCurrentAction == "CHECK_FOR_ACCESS_TOKEN" && m_aWebClient.IsBusy)
				return (false);

			m_sAuthCode = sVerifier;
			if (sVerifier == null)
			{
				DoAuth();
				return (false);
			}
			else
			{
				_Auth_CheckForAccessToken();
				return (true);
			}
		}

		/// <summary>
		/// The redirect_uri entry is set after the extension hook runs, so it replaces any value
		/// the hook adds; it has to match the redirect URI used in the authorization URL.
		/// </summary>
		private void _Auth_CheckForAccessToken()
		{
			Dictionary<string, string> postParameters = new Dictionary<string, string>();
			postParameters["client_id"] = m_sClientId;
			postParameters["grant_type"] = "authorization_code";
			postParameters["code"] = m_sAuthCode;
			ExtendCheckForAccessTokenParams(postParameters);
			postParameters["redirect_uri"] = m_sRedirectUrl;

			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
			_UploadString(new Uri(m_aUrls["authnz.oauth2.tokens"]), "POST", WebHelper.GetQueryString(postParameters), "CHECK_FOR_ACCESS_TOKEN");
		}

		protected virtual void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
		{
		}

		#region IDisposable
		/// <summary>
		/// The Disposed check makes a second call do nothing. Afterwards the web client and
		/// settings are null, so any other method that uses them throws.
		/// </summary>
		public virtual void Dispose()
		{
			if (m_nState != CloudState.Disposed)
			{
				m_aWebClient.DownloadStringCompleted -= new DownloadStringCompletedEventHandler(WebClient_DownloadStringCompleted);
				m_aWebClient.UploadDataCompleted -= new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);
				m_aWebClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
				m_aWebClient.UploadStringCompleted -= new UploadStringCompletedEventHandler(WebClient_UploadStringCompleted);
				m_aWebClient.Dispose();
				m_aWebClient = null;

				m_aCrypt = null;

				m_aSettings = null;
				m_sSettingName = null;
				State = CloudState.Disposed;
			}
		}
		#endregion

		/// <summary>
		/// The setter logs every write but raises StateChanged only when the value changes.
		/// </summary>
		public CloudState State
		{
			get
			{
				return m_nState;
			}

			protected set
			{
				App.Singleton.Logging.Log("OAuth2CloudService: Set State " + value.ToString());

				if (value != m_nState)
				{
					m_nState = value;
					OnStateChanged(EventArgs.Empty);
				}
			}
		}

		public bool SupportsDeleteFile { get { return true; } }
		public virtual bool SupportsModifiedTimeMilliseconds { get { return true; } }

		/// <summary>
		/// A cancelled request still completes; its handler sees Cancelled and goes through the
		/// cancel path.
		/// </summary>
		public void Cancel()
		{
			if (m_aWebClient.IsBusy)
				m_aWebClient.CancelAsync();
		}

		protected virtual void SetupWebClientAuthHeaders()
		{
		}

		#region internal tools

		private string m_sCurrentUrl = "";
		protected string m_sCurrentAction = "";

		private void LogRequest(Uri uri, string method, string action, string data = "")
		{
		}

		protected void Log(string sMessage, bool bAddStacktrace = false)
		{
		}

		/// <summary>
		/// The action token and URL are recorded before sending, so RequestToken's busy check can
		/// see which request is running. A synchronous failure, such as the client already being
		/// busy, is logged and swallowed; no completion event follows, and the state stays as it
		/// was.
		/// </summary>
		protected void _UploadString(Uri uri, string method, string data, object userToken)
		{
			try
			{
				m_sCurrentAction = userToken.ToString();
				m_sCurrentUrl = uri.AbsoluteUri;
				LogRequest(uri, method, m_sCurrentAction, data);
				m_aWebClient.UploadStringAsync(WebHelper.CloudUri(uri), method, data, userToken);
			}
			catch (WebException ex)
			{
				string responseText = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "UploadString", true);
			}
		}

		/// <summary>
		/// Works like _UploadString for GET requests; the completion goes to
		/// WebClient_DownloadStringCompleted.
		/// </summary>
		protected void _DownloadString(Uri uri, object userToken)
		{
			m_sCurrentAction = userToken.ToString();
			m_sCurrentUrl = uri.AbsoluteUri;
			LogRequest(uri, "GET", m_sCurrentAction, "");

			try
			{
				m_aWebClient.DownloadStringAsync(WebHelper.CloudUri(uri), userToken);
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "DownloadString", true);
			}
		}

		/// <summary>
		/// Only WebClient_UploadDataCompleted handles the result, and it ignores any state other
		/// than PushingFile.
		/// </summary>
		protected void _UploadData(Uri uri, string method, byte[] data, object userToken)
		{
			m_sCurrentAction = userToken.ToString();
			LogRequest(uri, method, m_sCurrentAction, "");

			try
			{
				m_aWebClient.UploadDataAsync(WebHelper.CloudUri(uri), method, data, userToken);
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "UploadData", true);
			}
		}

		/// <summary>
		/// WebClient_DownloadFileCompleted handles the result, and it reports an error unless the
		/// state is PullingFile.
		/// </summary>
		protected void _DownloadFile(Uri uri, string fileName, object userToken)
		{
			m_sCurrentAction = userToken.ToString();
			m_sCurrentUrl = uri.AbsoluteUri;
			LogRequest(uri, "GET", m_sCurrentAction, "");

			try
			{
				m_aWebClient.DownloadFileAsync(WebHelper.CloudUri(uri), fileName, userToken);
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "DownloadFile", true);
			}
		}

		/// <summary>
		/// Uses the date's own clock fields, then appends that date's local UTC offset with no
		/// colon: "Z" for zero, "+0200" for two hours ahead, and "-0530" for five and a half hours
		/// behind, since Hours and Minutes pass through Math.Abs.
		/// </summary>
		protected virtual string FormatDateTime(DateTime date)
		{
			TimeSpan localTimeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(date);
			String iso8601;

			iso8601 = date.ToString("yyyy-MM-ddTHH:mm:ss");
			iso8601 += localTimeZoneOffset == TimeSpan.Zero ? "Z" :
			    String.Format("{0}{1:00}{2:00}", localTimeZoneOffset > TimeSpan.Zero ? "+" : "-",
			                 Math.Abs(localTimeZoneOffset.Hours), Math.Abs(localTimeZoneOffset.Minutes));
			return iso8601;
		}

		/// <summary>
		/// Reads the HTTP error body into sContent and returns its status. When there is no HTTP
		/// response, such as after a connection failure, it returns NoContent as a marker and
		/// leaves sContent unchanged.
		/// </summary>
		protected System.Net.HttpStatusCode GetContentFromErrorException(ref string sContent, Exception ex)
		{
			System.Net.WebException webException = (System.Net.WebException)ex;
			if (webException != null)
			{
				System.Net.HttpWebResponse httpWebResponse = (System.Net.HttpWebResponse)webException.Response;
				if (httpWebResponse != null)
				{
					System.IO.Stream responseStream = httpWebResponse.GetResponseStream();
					System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream, Encoding.Default);
					try
					{
						sContent = streamReader.ReadToEnd();
					}
					catch (Exception ex1)
					{
						sContent = "Error readinf reponsestream: " + ex1.Message;
					}
					System.Net.HttpStatusCode statusCode = httpWebResponse.StatusCode;
					streamReader.Close();
					responseStream.Close();
					httpWebResponse.Close();
					return statusCode;
				}
			}
			return System.Net.HttpStatusCode.NoContent;
		}

		/// <summary>
		/// Returns true only for an error whose status equals m_nIgnoreUploadStringStatusCode. With
		/// the ignore code at 409, a 409 response returns true and the caller passes it to the
		/// subclass. At -1 no status matches, because even the no-response marker is 204. Any other
		/// error goes to OnErrorComplete, and a cancellation goes to OnCancelledComplete.
		/// </summary>
		protected bool HandleErrorOrCancel(AsyncCompletedEventArgs e, int iIgnoreCode = -1)
		{
			if (e.Error != null)
			{
				string sError = "";
				System.Net.HttpStatusCode statusCode = GetContentFromErrorException(ref sError, e.Error);

				if (m_nIgnoreUploadStringStatusCode != (int)statusCode)
				{
					System.Console.WriteLine("Error on " + e.ToString() + ": [" + statusCode.ToString() + "] " + sError + " | " + (e.UserState != null ? e.UserState.ToString() : ""));
					App.Singleton.Logging.Message("Error on " + e.ToString() + ": [" + statusCode.ToString() + "] " + sError + " | " + (e.UserState != null ? e.UserState.ToString() : ""));
					OnErrorComplete(e);
				}
				else
				{
					return true;
				}
			}
			else
			{
				System.Console.WriteLine("UploadString cancelled");
				OnCancelledComplete(e);
			}
			return false;
		}

		/// <summary>
		/// If parsing the token response fails, Authorizing ends the sign-in as failed; otherwise
		/// the thrown exception reaches the catch, which reports it to the waiting operation
		/// through OnCancelledComplete.
		/// </summary>
		private void WebClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			if (e.Cancelled || e.Error != null)
			{
				bool bResult = HandleErrorOrCancel(e, m_nIgnoreUploadStringStatusCode);
				if (bResult)
				{
					m_nIgnoreUploadStringStatusCode = -1;
					OnUploadStringCompleted(sender, e);
				}
				return;
			}

			string sUserToken = e.UserState.ToString();

			try
			{
				if (sUserToken == "CHECK_FOR_ACCESS_TOKEN")
				{
					string sScope = "";
					string sAccessToken = "";
					string sRefreshToken = "";
					DateTime dtAccessTokenExpires = DateTime.Now;

					bool bSuccess = ParseTokensResponse(e.Result, ref sAccessToken, ref sRefreshToken, ref dtAccessTokenExpires, ref sScope);
					if (!bSuccess)
					{
						if (m_nState == CloudState.Authorizing)
						{
							_Auth_Finish(e, false);
						}
						else
						{
							throw new Exception("Error refreshing token");
						}
					}
					else
					{
						bool bResult = HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtAccessTokenExpires, sScope);
						if (bResult)
						{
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
					}
				}
				else if (sUserToken == "REFRESH_TOKEN")
				{
					// Only the service whose name equals this fixed string processes a
					// REFRESH_TOKEN response; for every other service the response is dropped and
					// no completion event is raised.
					if (m_sName != "Magenta")
					{
						return;
					}

					string sScope = "";
					string sAccessToken = "";
					string sRefreshToken = "";
					DateTime dtAccessTokenExpires = DateTime.Now;

					bool bSuccess = ParseTokensResponse(e.Result, ref sAccessToken, ref sRefreshToken, ref dtAccessTokenExpires, ref sScope);
					if (!bSuccess)
					{
						if (m_nState == CloudState.Authorizing)
						{
							_Auth_Finish(e, false);
						}
						else
						{
							throw new Exception("Error refreshing token");
						}
					}
					else
					{
						sScope = "magentacloud_userinfo"; // Define scope = valid for the Magenta cloud.
						bool bResult = HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtAccessTokenExpires, sScope);
						// The pending operation resumes only from a file-operation state or
						// Authorized, and only after the new tokens are stored.
						if ((bResult) && ((m_nState == CloudState.FindingAllFiles) || (m_nState == CloudState.PullingFile)
						    || (m_nState == CloudState.PushingFile) || (m_nState == CloudState.DeletingFile) || (m_nState == CloudState.Authorized)))
						{
							_StoreTokens();
							_Prepare_Finish();
						}
					}
				}
				else
				{
					OnUploadStringCompleted(sender, e);
				}
			}
			catch (Exception ex)
			{
				OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, e.UserState));
			}
		}

		/// <summary>
		/// The default returns "", which makes SaveAccessTokenFromUri return false; overrides read
		/// the token out of a redirect URI.
		/// </summary>
		protected virtual string GetAccessTokenFromUri(string sUri)
		{
			return ("");
		}
		/// <summary>
		/// A token saved this way gets MaxValue expiry, so _Prepare_RefreshToken never refreshes
		/// it, and the stored refresh token keeps its previous value.
		/// </summary>
		public bool SaveAccessTokenFromUri(string sUri)
		{
			m_sAccessToken = GetAccessTokenFromUri(sUri);
			if (m_sAccessToken != "")
			{
				m_dtAccessTokenExpires = DateTime.MaxValue;
				_StoreTokens();
				_SetAuthState(OAuthState.Authorized);

				if (m_nState == CloudState.Authorizing)
					_Auth_Finish(null, true);
				else
					_Prepare_Finish();
				return (true);
			}
			return (false);
		}

		/// <summary>
		/// An empty refresh token in the response keeps the previous one. If an override returns
		/// false, the caller neither stores the tokens nor continues, and no completion event is
		/// raised.
		/// </summary>
		protected virtual bool HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, string sScope)
		{
			m_sAccessToken = sAccessToken;
			if (sRefreshToken != "") m_sRefreshToken = sRefreshToken;
			m_dtAccessTokenExpires = dtAccessTokenExpires;

			return (true);
		}

		/// <summary>
		/// A response with an "error" key returns false. A missing "access_token" throws
		/// KeyNotFoundException into the caller's catch. For example, "expires_in" of 3600 gives
		/// DateTime.Now plus one hour; without the key the expiry is MaxValue.
		/// </summary>
		protected bool ParseTokensResponse(string sResult, ref string sAccessToken, ref string sRefreshToken, ref DateTime dtAccessTokenExpires, ref string sScope)
		{
			JsonParser aJsonParser = new JsonParser(sResult);
			JsonValue aJsonValue = aJsonParser.Parse();
			Dictionary<string, JsonValue> aJsonDictionary = aJsonValue.Value as Dictionary<string, JsonValue>;

			if (aJsonDictionary.ContainsKey("error"))
			{
				string sError = aJsonDictionary["error"].ValueAsString;
				return (false);
			}

			sAccessToken = aJsonDictionary["access_token"].ValueAsString;
			sRefreshToken = aJsonDictionary.ContainsKey("refresh_token") ? aJsonDictionary["refresh_token"].ValueAsString : "";
			sScope = aJsonDictionary.ContainsKey("scope") ? aJsonDictionary["scope"].ValueAsString : "";
			if (aJsonDictionary.ContainsKey("expires_in"))
			{
				string sExpiresSeconds = aJsonDictionary["expires_in"].ValueAsString;
				int iExpiresSeconds = Convert.ToInt32(sExpiresSeconds);
				var td = new TimeSpan(0, 0, iExpiresSeconds);
				dtAccessTokenExpires = DateTime.Now + td;
			}
			else
			{
				dtAccessTokenExpires = DateTime.MaxValue;
			}

			return (true);
		}

		/// <summary>
		/// Returns the text after the last '/': "a/b/c" gives "c". A string with no slash is
		/// returned whole, because LastIndexOf returns -1.
		/// </summary>
		private string GetIdFromUri(string uri)
		{
			int lastSlashIndex = uri.LastIndexOf("/");
			return (uri.Substring(lastSlashIndex + 1));
		}

		/// <summary>
		/// Takes the first parenthesised number: "(415)" gives 415. With no match, Value is empty,
		/// Convert.ToInt32 throws, and the method returns 0.
		/// </summary>
		private int GetHttpStatuscodeFromString(string sMessage)
		{
			try
			{
				// The remote server returned an error: (415) Unsupported Media Type.
				string sCode = System.Text.RegularExpressions.Regex.Match(sMessage, @"\(\d+\)").Value;
				sCode = sCode.Replace("(", "");
				sCode = sCode.Replace(")", "");
				return Convert.ToInt32(sCode);
			}
			catch (Exception)
			{
			}
			return 0;
		}

		/// <summary>
		/// Errors and cancellations here go to OnCancelledComplete, which has no Authorizing case.
		/// So a failed discovery during sign-in only resets the state and raises no event. A
		/// successful POLL_FOR_CODE response is not acted on here.
		/// </summary>
		private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			AsyncCompletedEventArgs returnResult = null;

			if (e.Cancelled || e.Error != null)
			{
				if (e.Error != null)
				{
					string sError = "";
					System.Net.HttpStatusCode statusCode = GetContentFromErrorException(ref sError, e.Error);
					System.Console.WriteLine("Error on DownloadString: [" + statusCode.ToString() + "] " + sError + " | " + (e.UserState != null ? e.UserState.ToString() : ""));
					App.Singleton.Logging.Message("Error on DownloadString: [" + statusCode.ToString() + "] " + sError + " | " + (e.UserState != null ? e.UserState.ToString() : ""));
				}
				else
				{
					System.Console.WriteLine("DownloadString cancelled");
				}
				returnResult = e;
			}
			else
			{
				string sUserToken = e.UserState.ToString();

				try
				{
					if (sUserToken == "DISCOVER_CONFIG")
					{
						_Prepare_DiscoverConfig_Continue(e.Result);
					}
					else if (sUserToken == "RESET_CODE")
					{
						_Auth_AfterResetCode(e);
					}
					else if (sUserToken == "POLL_FOR_CODE")
					{
					}
					else
						OnDownloadStringCompleted(sender, e);
				}
				catch (Exception ex)
				{
					System.Console.WriteLine(ex.Message);
					returnResult = new AsyncCompletedEventArgs(ex, false, e.UserState);
				}
			}

			if (returnResult != null)
			{
				OnCancelledComplete(returnResult);
			}
		}


		/// <summary>
		/// The previous state is read before the reset because the dispatch depends on which
		/// operation was running. Null, Authorized and Authorizing raise no completion event.
		/// </summary>
		protected virtual void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
		{
			CloudState nPrevState = State;
			State = GetAuthState();

			EventArgs aCompletedEventArgs = null;

			switch (nPrevState)
			{
				case CloudState.PushingFile:
					OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs));
					return;

				case CloudState.PullingFile:
					OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs));
					return;

				case CloudState.FindingAllFiles:
					OnFindAllFilesCompleted(new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs));
					return;

				case CloudState.DeletingFile:
					OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs));
					return;
			}
		}

		protected virtual void OnErrorComplete(AsyncCompletedEventArgs aAsyncArgs)
		{
			// Same dispatch as OnCancelledComplete, and a failed sign-in ends the auth flow.
			CloudState nPrevState = State;
			State = GetAuthState();

			switch (nPrevState)
			{
				case CloudState.Authorizing:
					_Auth_Finish(aAsyncArgs, false);
					return;

				case CloudState.PushingFile:
					OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs));
					return;

				case CloudState.PullingFile:
					OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs));
					return;
				case CloudState.FindingAllFiles:
					OnFindAllFilesCompleted(new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs));
					return;

				case CloudState.DeletingFile:
					OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs));
					return;
			}
		}

		/// <summary>
		/// Both tokens must be non-empty. A token saved from a URI with no refresh token therefore
		/// counts as Null once a failed operation resets the state.
		/// </summary>
		protected virtual CloudState GetAuthState()
		{
			if (m_sAccessToken != "" && m_sRefreshToken != "") return (CloudState.Authorized);
			return (CloudState.Null);
		}

		/// <summary>
		/// A completion that arrives after the state has left PushingFile is dropped.
		/// </summary>
		private void WebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{
			if (m_nState != CloudState.PushingFile)
				return;

			if (e.Cancelled || e.Error != null)
			{
				if (e.Error != null)
				{
					string sError = "";
					System.Net.HttpStatusCode statusCode = GetContentFromErrorException(ref sError, e.Error);
					System.Console.WriteLine("Error on _UploadData: [" + statusCode.ToString() + "] " + sError + " | " + (e.UserState != null ? e.UserState.ToString() : ""));
					App.Singleton.Logging.Message("Error on _UploadData:  [" + statusCode.ToString() + "] " + sError + " " + (e.UserState != null ? e.UserState.ToString() : ""));
				}
				else
				{
					System.Console.WriteLine("_UploadData cancelled");
				}
				OnCancelledComplete(new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
			}
			else // Success
			{
				try
				{
					OnUploadDataCompleted(sender, e);
				}
				catch (Exception ex)
				{
					OnCancelledComplete(new AsyncCompletedEventArgs(ex, e.Cancelled, e.UserState));
				}
			}
		}

		/// <summary>
		/// OnErrorComplete and OnCancelledComplete already reset the state. The later assignment
		/// raises no further StateChanged unless a handler changed the state in between.
		/// </summary>
		private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (m_nState != CloudState.PullingFile)
			{
				OnCancelledComplete(new AsyncCompletedEventArgs(new Exception("Invalid CloudState"), false, e.UserState));
				return;
			}
			if (e.Cancelled || e.Error != null)
			{
				if (e.Error != null)
				{
					string sError = "";
					System.Net.HttpStatusCode statusCode = GetContentFromErrorException(ref sError, e.Error);
					System.Console.WriteLine("Error on DownloadFile: [" + statusCode.ToString() + "] " + sError + " | " + (e.UserState != null ? e.UserState.ToString() : ""));
					App.Singleton.Logging.Message("Error on DownloadFile:  [" + statusCode.ToString() + "] " + sError + " " + (e.UserState != null ? e.UserState.ToString() : ""));
					OnErrorComplete(e);
				}
				else
				{
					System.Console.WriteLine("DownloadFile cancelled");
					OnCancelledComplete(new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
				}
				State = GetAuthState();
				return;
			}
			else // Success
			{
				try
				{
					OnDownloadFileCompleted(sender, e);
				}
				catch (Exception ex)
				{
					OnCancelledComplete(new AsyncCompletedEventArgs(ex, e.Cancelled, e.UserState));
				}
			}
		}

		#region amcEvents

		public virtual event EventHandler StateChanged;
		protected virtual void OnStateChanged(EventArgs e)
		{
			if (StateChanged != null)
				StateChanged(this, e);
		}

		public virtual event AsyncCompletedEventHandler Authorization;
		protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
		{
			if (Authorization != null)
				Authorization(this, e);
		}

		public virtual event AsyncCompletedEventHandler Authorized;
		protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
		{
			if (Authorized != null)
				Authorized(this, e);
		}

		public virtual event EventHandler AuthStateChanged;
		protected virtual void OnAuthStateChanged(EventArgs e)
		{
			if (AuthStateChanged != null)
				AuthStateChanged(this, e);
		}

		/// <summary>
		/// Changes to the OAuth state are announced through StateChanged; AuthStateChanged is not
		/// raised here.
		/// </summary>
		protected void _SetAuthState(OAuthState nNewState)
		{
			if (nNewState != m_nOAuthState)
			{
				m_nOAuthState = nNewState;
				OnStateChanged(EventArgs.Empty);
			}
		}

		private void _UpdateStateFromOAuthState()
		{
		}

		/// <summary>
		/// Maps all three intermediate OAuth states to Authorizing; any unknown value maps to Null.
		/// </summary>
		private static CloudState _StateFromOAuthState(OAuthState nOAuthState)
		{
			switch (nOAuthState)
			{
				case OAuthState.Null:
					return CloudState.Null;

				case OAuthState.RequestingTemporaryCredentials:
				case OAuthState.TemporaryCredentials:
				case OAuthState.RequestingToken:
					return CloudState.Authorizing;

				case OAuthState.Authorized:
					return CloudState.Authorized;
			}
			return CloudState.Null;
		}

		public virtual event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;

		protected virtual void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e)
		{
			if (e.Error != null)
				Log("FindAllFiles completed with Error");
			else if (e.Cancelled)
				Log("FindAllFiles cancelled");
			else
				Log("FindAllFiles completed " + (e.Files != null ? (e.Files.Length.ToString() + " Files") : "null"));

			if (FindAllFilesCompleted != null)
				FindAllFilesCompleted(this, e);
		}

		public virtual event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;

		protected virtual void OnPullFileCompleted(CloudPullFileAsyncCompletedEventArgs e)
		{
			string sLogTitle = "PullFile " + m_sFileToPull + " ";
			// Tolerates null arguments when logging, but still passes them on to subscribers
			// unchanged.
			if (e != null && e.Error != null)
				Log(sLogTitle + "completed with Error");
			else if (e != null && e.Cancelled)
				Log(sLogTitle + "cancelled");
			else
				Log(sLogTitle + "completed");

			if (PullFileCompleted != null)
				PullFileCompleted(this, e);
		}

		public virtual event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;

		protected virtual void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e)
		{
			string sLogTitle = "PushFile " + m_sFileToPush + " ";
			if (e.Error != null)
				Log(sLogTitle + "completed with Error");
			else if (e.Cancelled)
				Log(sLogTitle + "cancelled");
			else
				Log(sLogTitle + "completed");

			if (PushFileCompleted != null)
				PushFileCompleted(this, e);
		}

		public virtual event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

		protected virtual void OnDeleteFileCompleted(CloudDeleteFileAsyncCompletedEventArgs e)
		{
			string sLogTitle = "DeleteFile " + m_sFileNameToDelete + " ";
			if (e.Error != null)
				Log(sLogTitle + "completed with Error");
			else if (e.Cancelled)
				Log(sLogTitle + "cancelled");
			else
				Log(sLogTitle + "completed");

			if (DeleteFileCompleted != null)
				DeleteFileCompleted(this, e);
		}

		#endregion amcEvents

		#endregion

		/// <summary>
		/// The result arrives later through FindAllFilesCompleted, after any discovery and token
		/// refresh have finished.
		/// </summary>
		public virtual void FindAllFiles()
		{
			Log("Start FindAllFiles");
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
			Log("Done FindAllFiles:_Prepare");
		}

		/// <summary>
		/// Saves the local path, cloud name and modification time for _PushFile_AfterPrepare, which
		/// reads them once preparation ends.
		/// </summary>
		public virtual void PushFile(string sLocalFilePath, string sCloudFileName, DateTime tModified)
		{
			Log("Start PushFile");
			App.Singleton.Logging.Log("OAuth2CloudService: PushFile m_nState " + m_nState.ToString());
			m_sFileToPush = sLocalFilePath;
			m_sFileNameToPush = sCloudFileName;
			m_tFileToPushModified = tModified;
			m_nState = CloudState.PushingFile;
			_Prepare();
		}

		public virtual void PullFile(string sFileName, string sLocalFilePath)
		{
			Log("Start PullFile");
			m_sFileToPull = sLocalFilePath;
			m_sFileNameToPull = sFileName;
			m_nState = CloudState.PullingFile;
			_Prepare();
		}

		/// <summary>
		/// An empty name fails at once with user state "FILE_NOT_FOUND", sends no request and
		/// leaves the state alone; the event carries the file name left from the previous delete.
		/// </summary>
		public virtual void DeleteFile(string sFileName)
		{
			Log("Start DeleteFile");
			if (sFileName == "")
			{
				Exception aException = new Exception("File not found");
				OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, new AsyncCompletedEventArgs(aException, false, ("FILE_NOT_FOUND"))));
				return;
			}
			m_sFileNameToDelete = sFileName;
			m_nState = CloudState.DeletingFile;
			_Prepare();
		}
	}
}
