/*
 * Runs the OAuth2 linking screen for one cloud service. The caller sets the static parameters and
 * Cloud before the activity is created, because the constructor copies the parameters and OnCreate
 * subscribes to Cloud's events. The action button moves Cloud through its states: DoAuth first,
 * then authorization in the embedded WebView or an external browser. The redirect URL comes back
 * through the WebView's page-start hook or through OnNewIntent, and both feed SaveCode. Cloud
 * events are posted to the UI thread, where _UpdateState redraws the screen and the progress
 * dialog, and the outcome is published through the static OAuthResultEvent.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Webkit;
using Galvira;
using Galvira.AppBase;
using Galvira.Util;
using Quatetec.Helper;
using System.ComponentModel;
using Android.Graphics.Drawables;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Annotation;
using Android.Net;
using Android.Text;

namespace Quatetec
{
	[Activity]
	public class CloudActivity : Activity
	{
		private const string LOGTAG = "CloudActivity";

		/// <summary>
		/// Read only by the constructor, so it must be assigned before the activity is
		/// instantiated.
		/// </summary>
		public static OAuth2CloudService OAuthParam;

		public static string OAuthNameParam;

		public static string OAuthDisplayNameParam;

		// Private members

		private OAuth2CloudService m_aOAuth;

        private string m_sOAuthName;

        private string m_sOAuthDisplayName;

        private string m_sAppName;

        private ImageView m_aTitleIcon;

        private TextView m_aTitleLabel;

        private TextView m_aPromptLabel;

        private TextView m_aStatusLabel;

		private Button m_aActionButton;

		private Button m_aDeleteButton;

		private WebView m_aWebView;

		private Galvira.BotWallet.CustWebViewClient m_aWebClient;

		/// <summary>
		/// Static, so it is shared by every instance; OnCreate, OnDestroy and the state handling
		/// dereference it without a null check.
		/// </summary>
		private static OAuth2CloudService m_aCloud;

		/// <summary>
		/// Once true, every later page start is stopped and sent to about:blank, so the provider
		/// page stops loading after the redirect has been captured.
		/// </summary>
		private bool m_bCodeReceived = false;

		private ProgressDialog m_aProgressDialog;

		/// <summary>
		/// Static event: subscribers outlive any single activity instance.
		/// </summary>
		public static event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

        /// <summary>
        /// Set by _SetResult and true only for a Canceled result; OnDestroy reads it to decide
        /// whether to cancel the running Cloud operation.
        /// </summary>
        private bool m_fDoCancelOnDestroy;



		public static OAuth2CloudService Cloud { get { return m_aCloud; } set { m_aCloud = value; } }

		public CloudActivity() : base()
		{
            m_aOAuth = OAuthParam;
            m_sOAuthName = OAuthNameParam;
            m_sOAuthDisplayName = OAuthDisplayNameParam;

            m_sAppName = App.Singleton.Manifest.AppFullName;
		}

        #region Create, Destroy, ...

        protected override void OnCreate(Bundle aBundle)
        {
            base.OnCreate(aBundle);

            SetContentView(Resource.Layout.oauthactivity);
            m_aWebView = FindViewById<WebView>(Resource.Id.oauthactivity_webview);
            m_aWebView.Settings.JavaScriptEnabled = true;
            // Use the builtin zoom controls
            m_aWebView.Settings.BuiltInZoomControls = true;
            m_aWebView.Settings.DisplayZoomControls = false;
            // Stays hidden until _UpdateState shows it in the TemporaryCredentials state, and only
            // when Cloud.UseWebView is set.
            m_aWebView.Visibility = ViewStates.Gone;

            // Clear cookie manager
            CookieManager aCookieManager = CookieManager.Instance;
            // Cookies from an earlier sign-in are removed, so the provider page opens without a
            // session.
            aCookieManager.RemoveAllCookies(null);

            m_bCodeReceived = false;
            m_aWebClient = new Galvira.BotWallet.CustWebViewClient();
            m_aWebClient.PageStarted += WebClient_PageStarted;
            m_aWebView.SetWebViewClient(m_aWebClient);

            ImageButton aBackButton = FindViewById<ImageButton>(Resource.Id.oauthactivity_back_button);
            m_aTitleIcon = FindViewById<ImageView>(Resource.Id.oauthactivity_icon);
            m_aTitleLabel = FindViewById<TextView>(Resource.Id.oauthactivity_titlelabel);
            m_aPromptLabel = FindViewById<TextView>(Resource.Id.oauthactivity_promptlabel);
            m_aStatusLabel = FindViewById<TextView>(Resource.Id.oauthactivity_statuslabel);
            m_aActionButton = FindViewById<Button>(Resource.Id.oauthactivity_actionbutton);
            m_aDeleteButton = FindViewById<Button>(Resource.Id.oauthactivity_deletebutton);

            m_aActionButton.Click += ActionButton_Click;
            m_aDeleteButton.Click += DeleteButton_Click;
            // OnDestroy removes these handlers again; Cloud is static and would otherwise keep
            // calling into a destroyed activity.
            Cloud.Authorization += OAuth_Authorization;
            Cloud.Authorized += OAuth_Authorized;
            aBackButton.Click += BackButton_Click;


            // The icon is looked up by the lowercased service name; a Name of "Example" loads the
            // drawable "example".
            string sOAuthNameLower = m_aOAuth.Name.ToLower();
            m_aTitleIcon.SetImageDrawable(GetDrawableByName(sOAuthNameLower));

            // Labels setzen, die mittels Implementierung von Text gebaut sind
            m_aTitleLabel.Text = Text.Get("oauthactivity_titlelabel_" + m_aOAuth.Name.ToLower(), null);
            m_aPromptLabel.Text = Text.Get("oauthactivity_promptlabel_" + m_aOAuth.Name.ToLower(), null);
        }

        /// <summary>
        /// The URL arrives in UserState. Loading stops if a code was already captured or SaveCode
        /// accepts this URL. Loading about:blank raises PageStarted again, but m_bCodeReceived is
        /// then true and the URL check stops a second about:blank load.
        /// </summary>
        void WebClient_PageStarted(object sender, AsyncCompletedEventArgs e)
        {
            string url = (string)e.UserState;
            if (m_bCodeReceived || SaveCode(url))
            {
                m_aWebView.StopLoading();

                if(url != "about:blank")
                    m_aWebView.LoadUrl("about:blank");

                m_bCodeReceived = true;
            }
        }

        protected override void OnDestroy()
        {
            // Cancels only when the activity ended with a Canceled result; Ok and FirstUser
            // results leave Cloud's work running.
            if (m_fDoCancelOnDestroy)
                Cloud.Cancel();

            Cloud.Authorization -= OAuth_Authorization;
            Cloud.Authorized -= OAuth_Authorized;

            _DisposeProgressDialog();

            base.OnDestroy();
        }

        /// <summary>
        /// In the external-browser path the redirect URL returns here as the intent data. A null
        /// DataString is rejected by SaveCode, and the return value is ignored because the
        /// Authorized event drives the UI.
        /// </summary>
        protected override void OnNewIntent(Intent aIntent)
        {
            base.OnNewIntent(aIntent);

            SaveCode(aIntent.DataString);
        }

        /// <summary>
        /// Returns false unless the URL is non-empty, Cloud exists and is in TemporaryCredentials,
        /// and the URL starts at index 0 with the redirect URL. A redirect URL that appears only
        /// later in the string, for example inside a query parameter, does not match.
        /// </summary>
        protected bool SaveCode(string sUrl)
        {
            if (string.IsNullOrEmpty(sUrl))
                return false;
            
            if(Cloud == null)
                return false;
            
            if(Cloud.OAuthState != OAuthState.TemporaryCredentials)
                return false;

            if (sUrl.IndexOf(m_aOAuth.RedirectUrl) != 0)
                return false;

            // With response type "token" the access token is carried in the redirect URI itself.
            // Otherwise the "code" query parameter is exchanged for a token, and a URL without
            // that parameter returns false.
            if (m_aOAuth.ResponseType == "token")
            {
                return m_aOAuth.SaveAccessTokenFromUri(sUrl);
            }
            else
            {
                Dictionary<string, string> aQuery = WebHelper.ParseQueryStringDictionary(sUrl);
                if (!aQuery.ContainsKey("code"))
                    return false;

                string sCode = aQuery["code"];
                return m_aOAuth.RequestToken(sCode);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Runs on every start, so the screen is refreshed when the user returns from the
            // external browser.
            _UpdateState();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Set again on each resume, so message boxes use whichever activity came to the front
            // last.
            MsgBox.SetContext(this);
        }

        #endregion

        #region Click Eventhandler

        private void OKButton_Click(object sender, EventArgs e)
        {
            _SetResult(Result.Ok);
            Finish();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            _SetResult(Result.Canceled);
            Finish();
        }

        private void BackButton_Click(object sender, EventArgs e)
        {
            _SetResult(Result.Canceled);
            Finish();
        }

        /// <summary>
        /// Callers call Finish after this. Finish only schedules destruction, so the flag is set
        /// before OnDestroy reads it, even in _Authorized where Finish comes first.
        /// </summary>
        private void _SetResult(Result nResult)
        {
            m_fDoCancelOnDestroy = (nResult == Result.Canceled);
            
            OnOAuthResultEvent(new OAuthResultEventArgs(nResult));
        }

        private void ActionButton_Click(object sender, EventArgs e)
        {
            // Prüfung, ob Netzwerk überhaupt verfügbar ist.
            // Wird nur beim Linking einer Cloud durchgeführt.
            if (!_NetworkAvailable())
                return;

            switch (State)
            {
                case OAuthState.Null:
                    // _UpdateState disposes any open dialog, so it has to run before
                    // _ShowProgressDialog; in the other order the new dialog would be dismissed at
                    // once.
                    _UpdateState();
                    _ShowProgressDialog(Resource.String.oauthactivity_requestrequest);
                    Cloud.DoAuth();
                    break;
                case OAuthState.TemporaryCredentials:
                    // Temporary Secret vorhanden, Permanent aber noch nicht
                    Cloud.RequestToken(null);
                    _UpdateState();
                    break;
            }
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            // Removes the stored token and reports FirstUser. That result leaves
            // m_fDoCancelOnDestroy false, so OnDestroy does not cancel.
            Cloud.DeleteTokenSecret();
            _UpdateState();

            _SetResult(Result.FirstUser);
            Finish();
        }

        #endregion

        #region OAuth Events

        private void OAuth_Authorization(object sender, AsyncCompletedEventArgs e)
        {
            // Views may only be changed on the UI thread, so the handling is posted there.
            RunOnUiThread(() => _Authorization(e));
        }

        private void OAuth_Authorized(object sender, AsyncCompletedEventArgs e)
        {
            RunOnUiThread(() => _Authorized(e));
        }

        #endregion

        #region OAuth Event Eventhandler (Main Thread)

		private void _Authorization(AsyncCompletedEventArgs e)
		{
			// Passiert nach DoAuth()

			_DisposeProgressDialog();

			_UpdateState();

			// A cancel or error is reported, but the state check below still runs.
			if (e != null)
			{
				if (e.Cancelled)
				{
					Log.Warn(LOGTAG, "OAuth_Authorization: Cancelled");
				}
				else if (e.Error != null)
				{
					Log.Error(LOGTAG, "OAuth_Authorization: " + e.Error.Message);

					MsgBox.ShowError(e.Error.Message);
				}
			}
			
			// Still waiting for the user's consent, so the authorization page is opened.
			if (Cloud.OAuthState == OAuthState.TemporaryCredentials)
			{
				// Temporary Secret vorhanden, Permanent aber noch nicht
				string sUrl = Cloud.BuildAuthorizationUrl();

				if (m_aCloud.UseWebView)
				{
					m_aWebView.LoadUrl(sUrl);
				}
				else
				{
					var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(sUrl));
					// NoHistory and ExcludeFromRecents keep the browser page out of the back stack
					// and the recents list. NewTask starts it in its own task.
					intent.SetFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask | ActivityFlags.ExcludeFromRecents);

					try
					{
						StartActivity(intent);
					}
					catch (System.Exception ex)
					{
						// A failure to start the browser, such as no app handling the URL, is only
						// logged; the screen stays in its temporary state.
						Log.Error(LOGTAG, "OAuth_Authorization: " + ex.Message);
					}
				}
			}
		}

		private void _Authorized(AsyncCompletedEventArgs e)
		{
			// Passiert nach RequestToken()
			
			_DisposeProgressDialog();

			_UpdateState();
			
			if (e != null && e.Cancelled)
			{
				Log.Warn(LOGTAG, "OAuth_Authorized: Cancelled");
			}
			else if (e != null && e.Error != null)
			{
				Log.Error(LOGTAG, "OAuth_Authorized: " + e.Error.Message);

				MsgBox.ShowError(e.Error.Message);
			}
			else
			{
				// Success is reached when e is null or has neither a cancel nor an error.
				Finish();
				_SetResult(Result.Ok);
			}
		}


        #endregion

        private OAuthState State
        {
            get
            {
                return Cloud.OAuthState;
            }
        }


        /// <summary>
        /// Disposes the dialog and hides the WebView first, then shows only what the current state
        /// needs. A state not listed below leaves the views as they were.
        /// </summary>
        private void _UpdateState()
        {
            _DisposeProgressDialog();

            if (m_aCloud.UseWebView)
            {
                m_aWebView.Visibility = ViewStates.Gone;
            }

            switch (State)
            {
                case OAuthState.Null:

                    m_aStatusLabel.Text = GetString(Resource.String.oauthactivity_statusunkown);
                    m_aActionButton.Text = GetString(Resource.String.oauthactivity_actionbuttonlink);
                    m_aActionButton.Enabled = true;
                    m_aDeleteButton.Enabled = false;
                    m_aDeleteButton.Visibility = ViewStates.Gone;
                    break;

                // Kurzer Zwischenstatus bis anderes Layout des AAs angezeigt wird oder permanent shared secret vorliegt.
                case OAuthState.TemporaryCredentials:

                    if (m_aCloud.UseWebView)
                    {
                        m_aWebView.Visibility = ViewStates.Visible;
                    }
                    m_aStatusLabel.Text = GetCloudStringByName("oauthactivity_statustemporary", m_aOAuth.Name);
                    m_aActionButton.Enabled = false;
                    m_aDeleteButton.Enabled = false;
                    m_aDeleteButton.Visibility = ViewStates.Gone;
                    break;

                // Zeigt ProgressDialog
                case OAuthState.RequestingToken:

                    _ShowProgressDialog(Resource.String.oauthactivity_requestrequest);
                    m_aStatusLabel.Text = GetString(Resource.String.oauthactivity_requestrequest);
                    m_aActionButton.Enabled = false;
                    m_aDeleteButton.Enabled = false;
                    m_aDeleteButton.Visibility = ViewStates.Gone;
                    break;

                case OAuthState.Authorized:

                    _ShowProgressDialog(Resource.String.oauthactivity_checksecret);
                    m_aStatusLabel.Text = GetString(Resource.String.oauthactivity_checksecret);
                    m_aActionButton.Enabled = false;
                    m_aDeleteButton.Enabled = false;
                    m_aDeleteButton.Visibility = ViewStates.Gone;
                    break;
            }
        }


        private void _ShowProgressDialog(int nResID)
        {
            // The dialog is indeterminate and cannot be cancelled by the user. The old reference
            // is overwritten, so callers dispose the previous dialog first.
            m_aProgressDialog = ProgressDialog.Show(this, m_sOAuthDisplayName, GetString(nResID), true, false);
        }

        private void _DisposeProgressDialog()
        {
            if (m_aProgressDialog != null)
            {
                m_aProgressDialog.Dismiss();
                m_aProgressDialog = null;
            }
        }

		/// <summary>
		/// Methode prüft das Netzwerk, ob es überhaupt verfügbar/aktiv ist.
		/// </summary>
		/// <returns>true, wenn Netzwerk verfügbar</returns>
		private bool _NetworkAvailable()
		{
			// Each failing check shows its own message and returns false.
			var connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);

			if (connectivityManager == null)
			{
				MsgBox.ShowError(Text.Get("oauthactivity_noconnectivitymanager"));
				return false;
			}

			var activeConnection = connectivityManager.ActiveNetworkInfo;

			if (activeConnection == null)
			{
				MsgBox.ShowError(Text.Get("oauthactivity_noactivenetworkinfo"));
				return false;
			}
			
			if (!activeConnection.IsAvailable)
			{
				MsgBox.ShowError(Text.Get("oauthactivity_networknotavailable"));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Methode ergänzt die Grundkomponente der Id um den Namen der Cloud.
		/// Dadurch kann Tooltip zu jeweiliger Cloud in den Resourcen definiert werden.
		/// Das jeweilige Label
		/// muss dann im entsprechenden Text-Eintrag <b>id</b>_<b>cloudname</b> (lowcase) existieren.
		/// </summary>
		/// <param name="sId">Basis Id</param>
		/// <param name="sCloudServiceId">Type der Cloud</param>
		/// <returns></returns>
        public string GetCloudStringByName(string sId, string sCloudServiceId)
        {
            // For sId "oauthactivity_statustemporary" and a service "Example", the key is
            // "oauthactivity_statustemporary_example".
            return Text.Get(sId + "_" + sCloudServiceId.ToLower(), null);
        }

        public Drawable GetDrawableByName(string sId)
        {
            // GetIdentifier returns 0 when there is no drawable with this name.
            int resourceId = Resources.GetIdentifier(sId, "drawable", PackageName);
            

            return Resources.GetDrawable(resourceId);
        }

        protected internal virtual void OnOAuthResultEvent(OAuthResultEventArgs aEvent)
        {
            // The handler is invoked with this activity as the sender.
            if (OAuthResultEvent != null)
                OAuthResultEvent(this, aEvent);
        }

	}
}
