/*
 * Runs the client side of a three-step OAuth 1.0 exchange over one WebClient and tracks progress
 * in an OAuthState field. RequestTemporaryCredentials and RequestToken sign and POST
 * asynchronously; a single completion handler reads the form-encoded reply, stores the returned
 * token and secret, advances the state and raises Authorization or Authorized. Between those two
 * calls the caller sends the user to BuildAuthorizationUrl and gets a verifier back. Once
 * authorized, the token pair can be saved with GetTokenSecret, restored with SetTokenSecret, and
 * used to sign further requests through Authenticate.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace Galvira.Util
{
	//-----------------------------------------------------------------------------

	public class OAuth : IDisposable
	{
		/// <summary>
		/// The WebClient lives as long as this object and is shared by both requests, so only one
		/// exchange can be in flight at a time; the completion handler is wired once here.
		/// </summary>
		public OAuth(string sClientIdentifier,
			string sClientSecret,
			string sTempCredReqEndPoint,
			string sResOwnerAuthEndPoint,
			string sTokenReqEndPoint,
			OAuthSignatureMethod nSignatureMethod)
		{
			m_sClientIdentifier = sClientIdentifier;
			m_sClientSecret = sClientSecret;
			m_sTempCredReqEndPoint = sTempCredReqEndPoint;
			m_sResOwnerAuthEndPoint = sResOwnerAuthEndPoint;
			m_sTokenReqEndPoint = sTokenReqEndPoint;
			m_nSignatureMethod = nSignatureMethod;

			m_aWebClient = new WebClient();
			m_aWebClient.UploadStringCompleted += WebClient_UploadStringCompleted;
		}

		/// <summary>
		/// Repeated calls do nothing because the Disposed state is checked first.
		/// </summary>
		public void Dispose()
		{
			if (m_nState != OAuthState.Disposed)
			{
				m_sClientIdentifier = null;
				m_sClientSecret = null;
				m_sTempCredReqEndPoint = null;
				m_sResOwnerAuthEndPoint = null;
				m_sTokenReqEndPoint = null;
				m_aWebClient.Dispose();
				m_aWebClient = null;
				m_nState = OAuthState.Disposed;
				m_sCredToken = null;
				m_sCredSecret = null;
				m_sCallbackUri = null;
			}
		}

		public OAuthState State { get { return m_nState; } }

		//-----------------------------------------------------------------------------
		// Token Secret Management
		//-----------------------------------------------------------------------------


		public void SetTokenSecret(string sTokenSecret)
		{
			if (sTokenSecret == null)
				throw new ArgumentNullException();

			// Expects exactly the format GetTokenSecret produces, two percent-escaped parts joined
			// by one '&', e.g. "a%26b&c" restores token "a&b" and secret "c"; any other number of
			// parts throws ArgumentException, and success moves straight to Authorized without
			// contacting the server.
			string[] asParts = sTokenSecret.Split('&');
			if (asParts == null || asParts.Length != 2)
				throw new ArgumentException();

			m_sCredToken = Uri.UnescapeDataString(asParts[0]);
			m_sCredSecret = Uri.UnescapeDataString(asParts[1]);

			_SetState(OAuthState.Authorized);
		}

		public string GetTokenSecret()
		{
			if (m_nState != OAuthState.Authorized)
				return null;

			// Escaping each part keeps an '&' inside the token or secret from being mistaken for
			// the separator when SetTokenSecret splits it.
			string sTokenEsc  = Uri.EscapeDataString(m_sCredToken);
			string sSecretEsc = Uri.EscapeDataString(m_sCredSecret);

			return sTokenEsc + "&" + sSecretEsc;
		}

		public void DeleteTokenSecret()
		{
			m_sCredToken = null;
			m_sCredSecret = null;
			m_sCallbackUri = null;

			_SetState(OAuthState.Null);
		}

		//-----------------------------------------------------------------------------
		// Requests
		//-----------------------------------------------------------------------------


		/// <summary>
		/// "Callback
		///		Each OAuth message includes a callback value that is used as part of the
		///		authorization process (see Section 6.1). ... The callback is of the form
		///		scheme:scheme-specific-portion."
		/// </summary>
		/// <param name="sCallbackUri"></param>
		public virtual void RequestTemporaryCredentials(string sCallbackUri)
		{
			// The callback is stored and old credentials cleared before Authenticate runs, so the
			// signed parameters carry oauth_callback but no oauth_token.
			m_sCallbackUri = sCallbackUri; 
			m_sCredToken = null;
			m_sCredSecret = null;

			UrlQueryParams oParams = new UrlQueryParams();

			Authenticate("POST", m_sTempCredReqEndPoint, oParams);

			UriBuilder oUriBuilder = new UriBuilder(m_sTempCredReqEndPoint);
			// The OAuth parameters travel in the URL query, and the POST body is empty.
			oUriBuilder.Query = oParams.ToString();

			// The state must change before the upload starts, because the completion handler
			// ignores any completion that does not arrive in a Requesting state.
			_SetState(OAuthState.RequestingTemporaryCredentials);
			m_aWebClient.UploadStringAsync(oUriBuilder.Uri, "POST", "");
		}

		//-----------------------------------------------------------------------------

		public virtual string BuildAuthorizationUrl()
		{
			// Only valid after the temporary credentials arrived; the token used here is the
			// temporary one stored by the completion handler.
			if (m_nState != OAuthState.TemporaryCredentials)
				throw new InvalidOperationException();

			string sParam = "oauth_token=" + Uri.EscapeDataString(m_sCredToken);

			// The callback is still set only when the server did not confirm it with
			// oauth_callback_confirmed=true, in which case it is passed again here.
			if (m_sCallbackUri != null)
				sParam += "&oauth_callback=" + Uri.EscapeDataString(m_sCallbackUri);

			UriBuilder oUriBuilder = new UriBuilder(m_sResOwnerAuthEndPoint);

			// UriBuilder.Query includes the leading '?', so an existing query "?x=1" becomes
			// "x=1&oauth_token=...", while a bare "?" or an empty query is replaced by the OAuth
			// parameters alone.
			string sQuery = oUriBuilder.Query;
			if (sQuery != null && sQuery.Length > 1)
				sQuery = sQuery.Substring(1) + "&" + sParam;
			else
				sQuery = sParam;

			oUriBuilder.Query = sQuery;

			return oUriBuilder.Uri.ToString();
		}

		//-----------------------------------------------------------------------------

		/// <summary>
		/// Step 12: "Verifier
		///		The oauth_verifier, if present, MUST be set to the verification code
		///		received from the server in the authorization step."
		/// </summary>
		/// <param name="sVerifier"></param>
		public void RequestToken(string sVerifier)
		{
			if (m_nState != OAuthState.TemporaryCredentials)
				throw new InvalidOperationException();

			// Clearing the callback keeps Authenticate from adding oauth_callback to the token
			// request; the temporary token still held in m_sCredToken is signed in as oauth_token.
			m_sCallbackUri = null;

			UrlQueryParams oParams = new UrlQueryParams();
			if (sVerifier != null)
				oParams.Add("oauth_verifier", sVerifier);

			Authenticate("POST", m_sTokenReqEndPoint, oParams);

			UriBuilder oUriBuilder = new UriBuilder(m_sTokenReqEndPoint);
			oUriBuilder.Query = oParams.ToString();

			_SetState(OAuthState.RequestingToken);
			m_aWebClient.UploadStringAsync(oUriBuilder.Uri, "POST", "");
		}

		//-----------------------------------------------------------------------------

		/// <summary>
		/// Step 7.
		///	"Protecting Resource Requests
		///		... Each request has its parameters normalized and encoded.
		///
		///	PLAINTEXT - The value is generated using the PLAINTEXT signature process. The
		///		signature base string MUST be set to the concatenated encoded values of
		///		the Consumer Secret and Token Secret, separated by a '&' character (ASCII
		///		code 38), even if either secret is empty."
		/// </summary>

		public void Authenticate(string sHttpMethod, string sRequestUri, UrlQueryParams vParams)
		{
			// Appends the protocol parameters to vParams in place, using whatever token and
			// callback the current state holds, so the same method signs both exchange steps and
			// later resource requests.
			if (m_sCallbackUri != null)
				vParams.Add("oauth_callback", m_sCallbackUri);

			vParams.Add("oauth_consumer_key", m_sClientIdentifier);

			if (m_sCredToken != null)
				vParams.Add("oauth_token", m_sCredToken);

			vParams.Add("oauth_signature_method", _GetSignatureMethodString(m_nSignatureMethod));

			if (m_nSignatureMethod != OAuthSignatureMethod.PlainText)
			{
				vParams.Add("oauth_timestamp", "TODO");
				vParams.Add("oauth_nonce", "TODO");
			}

			
			string sSignature = null;

			// Only PlainText yields a signature, the percent-encoded client secret and token
			// secret joined by '&'; other methods throw NotSupportedException after the earlier
			// parameters were already added to vParams.
			switch (m_nSignatureMethod)
			{
				case OAuthSignatureMethod.PlainText:
					string sClientEsc = UrlQueryParam.PercentEncode(m_sClientSecret);
					string sCredEsc = UrlQueryParam.PercentEncode(m_sCredSecret);
					sSignature = sClientEsc + "&" + sCredEsc;
					break;

				default:
					throw new NotSupportedException();
			}


			vParams.Add("oauth_signature", sSignature);
		}

		//-----------------------------------------------------------------------------

		public void Cancel()
		{
			// A cancelled upload still completes through the handler, which takes the failure
			// branch and clears the credentials.
			m_aWebClient.CancelAsync();
		}

		//-----------------------------------------------------------------------------

		public bool CheckUnauthorizedError(AsyncCompletedEventArgs e)
		{
			// Returns true only for an HTTP 401 reply, and in that case drops the stored token
			// pair and falls back to the Null state, so the caller must authorize again; other
			// errors, including non-protocol web failures, leave the credentials as they are.
			if (e.Error != null)
			{
				if (e.Error is WebException)
				{
					WebException oWebError = (WebException)e.Error;
					if (oWebError.Status == WebExceptionStatus.ProtocolError)
					{
						HttpWebResponse oWebResponse = (HttpWebResponse)oWebError.Response;
						if (oWebResponse.StatusCode == HttpStatusCode.Unauthorized)
						{
							this.DeleteTokenSecret();
							return true;
						}
					}
				}
			}
			return false;
		}

		//-----------------------------------------------------------------------------

		public event AsyncCompletedEventHandler Authorization;

		public event AsyncCompletedEventHandler Authorized;

		public event EventHandler StateChanged;




		/// <summary>
		/// Both exchange steps share this handler and tell themselves apart by the current state;
		/// completions arriving in any other state are ignored.
		/// </summary>
		private void WebClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			if (m_nState != OAuthState.RequestingTemporaryCredentials && m_nState != OAuthState.RequestingToken)
				return;

			if (e.Cancelled == false && e.Error == null && e.Result != null)
			{
				UrlQueryParams oParams = new UrlQueryParams(e.Result);

				// The reply is form-encoded, e.g. "oauth_token=t&oauth_token_secret=s", and
				// overwrites both credentials in either step.
				m_sCredToken = oParams.GetValue("oauth_token");
				m_sCredSecret = oParams.GetValue("oauth_token_secret");

				switch (m_nState)
				{
					case OAuthState.RequestingTemporaryCredentials:
						string sCallbackConfirmed = oParams.GetValue("oauth_callback_confirmed");
						// A confirmed callback is cleared so BuildAuthorizationUrl does not repeat
						// it.
						if (sCallbackConfirmed == "true")
							m_sCallbackUri = null;

						_SetState(OAuthState.TemporaryCredentials);
						OnAuthorization(e);
						break;

					case OAuthState.RequestingToken:
						m_sCallbackUri = null;

						_SetState(OAuthState.Authorized);
						OnAuthorized(e);
						break;
				}
			}
			else
			{
				// On error, cancellation or a null result the credentials are wiped and the state
				// drops to Null before the event fires, so handlers see e.Error or e.Cancelled
				// together with State Null.
				switch (m_nState)
				{
					case OAuthState.RequestingTemporaryCredentials:
						this.DeleteTokenSecret();
						OnAuthorization(e);
						break;

					case OAuthState.RequestingToken:
						this.DeleteTokenSecret();
						OnAuthorized(e);
						break;
				}
			}
		}

		//-----------------------------------------------------------------------------

		protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
		{
			if (Authorization != null)
				Authorization(this, e);
		}

		protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
		{
			if (Authorized != null)
				Authorized(this, e);
		}

		protected virtual void OnStateChanged(EventArgs e)
		{
			if (StateChanged != null)
				StateChanged(this, e);
		}

		//-----------------------------------------------------------------------------

		private void _SetState(OAuthState nNewState)
		{
			// StateChanged fires only on an actual transition, so setting the current state again
			// raises nothing.
			if (nNewState != m_nState)
			{
				m_nState = nNewState;
				OnStateChanged(EventArgs.Empty);
			}
		}

		//-----------------------------------------------------------------------------

		private static string _GetSignatureMethodString(OAuthSignatureMethod nSignatureMethod)
		{
			// Enum values not listed map to null.
			string sResult = null;

			switch (nSignatureMethod)
			{
				case OAuthSignatureMethod.PlainText:
					sResult = "PLAINTEXT";
					break;

				case OAuthSignatureMethod.HMacSha1:
					sResult = "HMAC-SHA1";
					break;

				case OAuthSignatureMethod.RsaSha1:
					sResult = "RSA-SHA1";
					break;
			}

			return sResult;
		}

		private string m_sClientIdentifier;
		private string m_sClientSecret;
		private string m_sTempCredReqEndPoint;
		private string m_sResOwnerAuthEndPoint;
		private string m_sTokenReqEndPoint;
		private OAuthSignatureMethod m_nSignatureMethod;
		private WebClient m_aWebClient;

		private OAuthState m_nState;

		private string m_sCredToken;
		private string m_sCredSecret;
		private string m_sCallbackUri;
	}
}
