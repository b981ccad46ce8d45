/*
 * Runs the launcher screen as a small state machine over StartActivityState: _SetState asks
 * _CreateFragment for the fragment of a state, swaps it in, and BackState walks states backwards.
 * Fragments call back into Select, Login, NewWallet, SetName, SetPassword and the cloud menu
 * methods, which open, create, rename or re-password the WalletInfo held in m_aWalletInfo until
 * _CloseWallet releases it. Cloud work goes through the shared WalletManager, whose AsyncCompleted
 * and KeychainEntriesMerged events dismiss the progress dialog, leave WaitForUpload and finish
 * opening a keychain. Once a wallet is open, MainActivity is started for a result, and a
 * screen-off receiver plus an AlarmManager alarm can end a keychain session after the settings
 * timeout. Storage permissions may be requested on create and resume, before the base lifecycle
 * call.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Content.PM;
using Android.Widget;
using Android.Runtime;
using Android.Views;
using Android.Support.Annotations;
using Galvira.Util;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Galvira.AppBase;
using Galvira.BotUtil;
using Galvira.SubFileSystem;
using Quatetec;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Galvira
{
	/// <summary>
	/// ~(ConfigChanges)0 sets every flag bit, so the activity declares it handles all configuration
	/// changes itself and is not recreated for them; SingleTask keeps a single instance in its
	/// task.
	/// </summary>
	[Activity(Theme = "@style/startactivity", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ~(ConfigChanges)0)]
	public class StartActivity : BotFragmentActivity, AlarmManager.IOnAlarmListener
	{
		public const string LOGTAG = "QUATETECDBG_StartActivity";
		/// <summary>
		/// Set back to true by OnAlarm when it ends an open keychain session; exposed through
		/// OpenKeychainAfterRefresh.
		/// </summary>
		private bool m_fOpenKeychainAfterRefresh = true;
		public bool OpenKeychainAfterRefresh
		{
			get { return m_fOpenKeychainAfterRefresh; }
			set { m_fOpenKeychainAfterRefresh = value; }
		}
		/// <summary>
		/// False before OnCreate has fetched the connectivity manager and after OnDestroy clears
		/// it, as well as when there is no active network or it is not available.
		/// </summary>
		internal bool NetworkAvailable()
		{
			if (m_aConnectivityManager != null)
			{
				NetworkInfo aNetworkInfo = m_aConnectivityManager.ActiveNetworkInfo;
				if (aNetworkInfo != null && aNetworkInfo.IsAvailable)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// GetPermissionsAsync contains no await, so the awaited permission step completes
		/// synchronously and base.OnCreate still runs inside this call; the user's answer arrives
		/// later in OnRequestPermissionsResult.
		/// </summary>
		protected async override void OnCreate(Bundle aBundle)
		{
			View aDecor = this.Window.DecorView;
			aDecor.SystemUiVisibility = StatusBarVisibility.Hidden;
			this.Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.white));

			await TryToGetPermissions();

			base.OnCreate(aBundle);

			m_aApp = App.CreateAppSingleton(this);

			Main.InitMain();

			m_aConnectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
			m_aAlarmManager = (AlarmManager)GetSystemService(Context.AlarmService);

			// Reusing Main.WalletManager keeps cloud connection and list state across activity
			// instances; a new manager gets RunOnUiThread as its invoker.
			if (Main.WalletManager != null)
			{
				m_aWalletManager = Main.WalletManager;
			}
			else
			{
				m_aWalletManager = new WalletManager(new WalletManager.InvokeAction(RunOnUiThread));
			}
			// AsyncCompleted is detached again in OnDestroy.
			m_aWalletManager.AsyncCompleted += WalletManager_AsyncCompleted;
			m_aWalletManager.KeychainEntriesMerged += WalletManager_CloudKeychainEntriesMerged;

			SetContentView(Resource.Layout.activity_start);
			m_aBackButton = (ImageButton)FindViewById(Resource.Id.Back);
			// The on-screen back button and the hardware Back key share BackState.
			m_aBackButton.Click += (object a, EventArgs b) => { BackState(); };
			m_aProgressBar = (ProgressBar)FindViewById(Resource.Id.ProgressBar);

			// Published only after the views exist; OnDestroy clears it.
			Main.StartActivity = this;

		}

		protected override void OnStart()
		{
			base.OnStart();

			AppCenter.Start("APPCENTER_APP_SECRET",
					 typeof(Analytics), typeof(Crashes));

			// Without mounted external storage only the error fragment is shown; otherwise a first
			// start leaves Splash for the list, and any other state is kept when the activity
			// comes back to the foreground.
			if (Android.OS.Environment.ExternalStorageState != Android.OS.Environment.MediaMounted)
			{
				_SetState(StartActivityState.Error);
			}
			else if (m_nState == StartActivityState.Splash)
			{
				_SetState(StartActivityState.List);
			}
		}

		protected override void OnRestart()
		{
			base.OnRestart();

			System.GC.Collect();
		}

		protected async override void OnResume()
		{
			await TryToGetPermissions();

			base.OnResume();

			Galvira.Util.MsgBox.SetContext(this);

			// A non-null m_aTempCloud means a cloud sign-in is still waiting for its result, so
			// returning from the sign-in screen does not cancel and restart cloud work.
			if (m_nState == StartActivityState.List && m_aTempCloud == null)
			{
				CloudRefresh();
			}
		}

		protected override void OnStop()
		{
			// The dialog belongs to this window, so it is dismissed whenever the activity stops.
			_DisposeProgressDialog();

			base.OnStop();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Main.StartActivity = null;

			if (m_aScreenOffBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOffBroadcastReceiver);
				m_aScreenOffBroadcastReceiver = null;
			}
			if (m_aScreenOnBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOnBroadcastReceiver);
				m_aScreenOnBroadcastReceiver = null;
			}
			if (m_aPendingLogOutIntent != null)
			{
				m_aAlarmManager.Cancel(m_aPendingLogOutIntent);
				m_aPendingLogOutIntent = null;
			}
			// Receivers are unregistered and the pending alarm is cancelled so none of them can
			// call back into a destroyed activity.
			m_aAlarmManager.Cancel(this);	// the logout alarm armed by OnReceiveScreenOff

			if (!(this is AutofillStartActivity))
			{ // Don't close during autofill, user might still be busy in menu
				_CloseWallet(true);
			}
			_DisposeProgressDialog();

			// Resetting to Splash makes the next OnStart of a new instance show the list again.
			m_nState = StartActivityState.Splash;
			m_sCreateWalletName = null;
			m_aApp = null;

			// The manager may be Main.WalletManager, which can outlive this activity, so this
			// handler is detached before the reference is dropped.
			m_aWalletManager.AsyncCompleted -= WalletManager_AsyncCompleted;
			m_aWalletManager = null;
			m_aConnectivityManager = null;
			m_aAlarmManager = null;
		}

		/// <summary>
		/// BackState returns false in Splash, List, WaitForUpload and Error, and only then does the
		/// default Back behaviour finish the activity.
		/// </summary>
		public override void OnBackPressed()
		{
			if (!BackState())
			{
				base.OnBackPressed();
			}
		}

		protected override void OnNewIntent(Intent aIntent)
		{
		}

		/// <summary>
		/// Only the main and WebDAV request codes are handled here; the result of the cloud sign-in
		/// screen is taken from CloudActivity.OAuthResultEvent instead.
		/// </summary>
		protected override void OnActivityResult(int nRequestCode, Android.App.Result nResultCode, Intent aIntent)
		{
			base.OnActivityResult(nRequestCode, nResultCode, aIntent);
			switch (nRequestCode)
			{
				case REQUESTCODE_MAINACTIVITY:
					{
						_OnMainResult(nResultCode);
						break;
					}
				case REQUESTCODE_WEBDAVACTIVITY:
					{
						_OnWebDAVResult(nResultCode);
						break;
					}
			}
		}

		private void _OnMainResult(Android.App.Result nResultCode)
		{
			// The screen-off timeout only guards a running main activity, so its receiver goes
			// once that activity returns.
			if (m_aScreenOffBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOffBroadcastReceiver);
				m_aScreenOffBroadcastReceiver = null;
			}

			// The info is captured first because _CloseWallet clears m_aWalletInfo, yet its sync
			// state is still needed below; any result other than Ok closes with expunge.
			WalletInfo aWalletInfo = m_aWalletInfo;
			_CloseWallet(nResultCode != Android.App.Result.Ok);
			_DisposeProgressDialog();

			if (aWalletInfo != null && m_aWalletManager.CloudAuthorized)
			{
				WalletSyncState nSyncState = aWalletInfo.SyncState;
				if (nSyncState == WalletSyncState.RemoteOutdated)
				{
					// Complete upload:
					_SetState(StartActivityState.WaitForUpload);
					// A push that does not start sends no AsyncCompleted, so the list comes back here.
					if (!CloudPushWallet(aWalletInfo))
					{
						_SetState(StartActivityState.List);
					}
				}
			}
		}

		private void _OnWebDAVResult(Android.App.Result nResultCode)
		{
			// Ok connects the service chosen before the screen opened, FirstUser disconnects, and
			// any other result leaves the current connection as it was; the pending service is
			// dropped in every case.
			if (nResultCode == Android.App.Result.Ok)
			{
				m_aWalletManager.ConnectCloud(m_aTempCloud);
			}
			else
			{
				if (nResultCode == Android.App.Result.FirstUser)
				{
					m_aWalletManager.ConnectCloud(null);
				}
			}

			m_aTempCloud = null;
		}

		/// <summary>
		/// Fires after the screen stayed off for the timeout; only an open keychain session is
		/// ended, by finishing the main activity, whose result then goes through _OnMainResult.
		/// </summary>
		public void OnAlarm()
		{
			if (Main.IsKeychainOpen())
			{
				Galvira.AppBase.App.Singleton.Logging.Message("OnAlarm and keychain open");
				m_fOpenKeychainAfterRefresh = true;
				FinishActivity(REQUESTCODE_MAINACTIVITY);
			}
		}

		/// <summary>
		/// Both receivers only forward the broadcast to the owning activity.
		/// </summary>
		class ScreenOffBroadcastReceiver : BroadcastReceiver
		{
			StartActivity m_aStartActivity;

			public ScreenOffBroadcastReceiver(StartActivity aStartActivity)
			{
				m_aStartActivity = aStartActivity;
			}

			public override void OnReceive(Context aContext, Intent aIntent)
			{
				m_aStartActivity.OnReceiveScreenOff(aContext, aIntent);
			}
		}

		class ScreenOnBroadcastReceiver : BroadcastReceiver
		{
			StartActivity m_aStartActivity;

			public ScreenOnBroadcastReceiver(StartActivity aStartActivity)
			{
				m_aStartActivity = aStartActivity;
			}

			public override void OnReceive(Context aContext, Intent aIntent)
			{
				m_aStartActivity.OnReceiveScreenOn(aContext, aIntent);
			}
		}

		internal void OnReceiveScreenOff(Context aContext, Intent aIntent)
		{
			Galvira.AppBase.App.Singleton.Logging.Message("OnReceiveScreenOff");

			// The timeout is added to a millisecond clock, so it is in milliseconds; for example
			// 60000 schedules the logout one minute after the screen went off.
			int nTimeout = m_aApp.Settings.Timeout;

			// Registered at most once, so repeated screen-off events do not stack receivers.
			if (m_aScreenOnBroadcastReceiver == null)
			{
				m_aScreenOnBroadcastReceiver = new ScreenOnBroadcastReceiver(this);
				IntentFilter aFilter = new IntentFilter(Intent.ActionScreenOn);
				RegisterReceiver(m_aScreenOnBroadcastReceiver, aFilter);
			}

			var nTriggerTime = Java.Lang.JavaSystem.CurrentTimeMillis() + nTimeout;
			// An Rtc alarm does not wake the device; when it comes due during sleep it is
			// delivered once the device wakes.
			m_aAlarmManager.Set(AlarmType.Rtc, nTriggerTime, "logout_on_timeout", this, null);
		}

		internal void OnReceiveScreenOn(Context aContext, Intent aIntent)
		{
			// The screen came back on before the timeout, so the receiver goes and the pending
			// logout alarm is cancelled.
			if (m_aScreenOnBroadcastReceiver != null)
			{
				UnregisterReceiver(m_aScreenOnBroadcastReceiver);
				m_aScreenOnBroadcastReceiver = null;
			}
			m_aAlarmManager.Cancel(this);	// the logout alarm armed by OnReceiveScreenOff
		}

		internal WalletManager WalletManager
		{
			get { return m_aWalletManager; }
		}

		internal void ShowProgressSpinner(bool fVisible)
		{
			m_aProgressBar.Visibility = (fVisible ? ViewStates.Visible : ViewStates.Gone);
		}

		internal bool BackState()
		{
			// Splash serves as the "no back target" marker: Login, SetName, Rename, About and
			// LoginChangePassword close and expunge the wallet and return to the list, Create goes
			// back to SetName, ChangePassword to LoginChangePassword, and every other state
			// returns false.
			StartActivityState nNewState = StartActivityState.Splash;
			switch (m_nState)
			{
				case StartActivityState.Login:
				case StartActivityState.SetName:
				case StartActivityState.Rename:
				case StartActivityState.About:
				case StartActivityState.LoginChangePassword:
					_CloseWallet(true);
					nNewState = StartActivityState.List;
					break;
				case StartActivityState.Create:
					nNewState = StartActivityState.SetName;
					break;
				case StartActivityState.ChangePassword:
					nNewState = StartActivityState.LoginChangePassword;
					break;
			}

			if (nNewState == StartActivityState.Splash)
			{
				return false;
			}
			_SetState(nNewState);
			// Any back step that was taken during autofill also cancels the autofill request.
			if (this is AutofillStartActivity)
			{
				((AutofillStartActivity)(this)).OnCancelAutofill();
			}
			return true;
		}

		internal StartActivityState State
		{
			get { return m_nState; }
		}

		internal WalletInfo WalletInfo
		{
			get { return m_aWalletInfo; }
			set { m_aWalletInfo = value; }
		}

		internal string CreateWalletName
		{
			get { return m_sCreateWalletName; }
		}

		/// <summary>
		/// Picks the first free default name: with Wallet.wlt and Wallet2.wlt present, the loop
		/// tests Wallet.wlt, then Wallet2.wlt, then finds Wallet3.wlt free and stops at "Wallet3".
		/// If every tested name is taken, the loop ends on "Wallet999" without testing it; SetName
		/// still rejects a duplicate.
		/// </summary>
		internal void NewWallet()
		{
			m_aWalletInfo = null;

			m_sCreateWalletName = "Wallet";
			for (int i = 2; i < 1000; i++)
			{
				WalletInfo aWalletInfo = m_aWalletManager.FindWallet(m_sCreateWalletName + ".wlt");
				if (aWalletInfo == null)
				{
					break;
				}
				m_sCreateWalletName = "Wallet" + i.ToString();
			}
			_SetState(StartActivityState.SetName);
		}

		internal void ShowCloudMenu()
		{
			BotMenu aMenu = new BotMenu(this);
			aMenu.MenuTitle = GetString(Resource.String.startactivity_menu_cloud_title);
			// Without a connection the menu lists the four providers, whose order must match the
			// indices 0 to 3 in the handler below; with a connection it holds only Disconnect at
			// index 0.
			if (m_aWalletManager.Cloud == null)
			{
				BotMenuItem aDropboxItem = new BotMenuItem();
				aDropboxItem.Text = GetCloudStringByName("startactivity_connection", "Dropbox2");
				aMenu.AddItem(aDropboxItem);

				BotMenuItem aGoogleItem = new BotMenuItem();
				aGoogleItem.Text = GetCloudStringByName("startactivity_connection", "Google");

				aMenu.AddItem(aGoogleItem);
				BotMenuItem aMicrosoftItem = new BotMenuItem();
				aMicrosoftItem.Text = GetCloudStringByName("startactivity_connection", "Microsoft");
				aMenu.AddItem(aMicrosoftItem);

				BotMenuItem aMagentaItem = new BotMenuItem();
				aMagentaItem.Text = GetCloudStringByName("startactivity_connection", "Magenta".ToLower());
				aMenu.AddItem(aMagentaItem);
			}

			if (m_aWalletManager.Cloud != null)
			{
				BotMenuItem aDisconnectItem = new BotMenuItem();
				aDisconnectItem.Text = GetString(Resource.String.startactivity_connection_disconnect);
				aMenu.AddItem(aDisconnectItem);

				aMenu.Choose((object aSender, DialogClickEventArgs aClick) =>
				  {
					  if (aClick.Which == 0)
					  {
						  m_aWalletManager.ConnectCloud(null);
					  }
				  });
			}
			else
			{
				aMenu.Choose((object aSender, DialogClickEventArgs aClick) =>
				 {
					 switch (aClick.Which)
					 {
						 case 0:
							 ShowCloudAuth("Dropbox2");
							 break;
						 case 1:
							 ShowCloudAuth("Google");
							 break;
						 case 2:
							 ShowCloudAuth("Microsoft");
							 break;
						 case 3:
							 ShowCloudAuth("Magenta");
							 break;
						 case 4:
							 m_aWalletManager.ConnectCloud(null);
							 break;
						 default:
							 break;
					 }
				 });
			}
		}

		internal void ShowCloudAuth(string sServiceName)
		{
			// The connected service is reused when its name matches, otherwise the factory makes a
			// new one; the explicit cast throws if the factory returns something that is not an
			// OAuth2CloudService.
			OAuth2CloudService aCloud = m_aWalletManager.Cloud as OAuth2CloudService;
			if (aCloud == null || aCloud.Name != sServiceName)
			{
				aCloud = (OAuth2CloudService)CloudFactory.Create(sServiceName);
			}
			if (aCloud != null)
			{
				// The service is handed to CloudActivity through static fields and also kept in
				// m_aTempCloud until the result event connects or drops it.
				m_aTempCloud = aCloud;
				CloudActivity.OAuthParam = aCloud;
				CloudActivity.OAuthNameParam = aCloud.Name;
				CloudActivity.OAuthDisplayNameParam = aCloud.DisplayName;
				// The handler unsubscribes itself when the result arrives; a sign-in left with the
				// device's Back key sends none, so its subscription is dropped here first.
				CloudActivity.OAuthResultEvent -= OAuthActivity_OAuthResultEvent;
				CloudActivity.OAuthResultEvent += OAuthActivity_OAuthResultEvent;
				CloudActivity.Cloud = aCloud;
				StartActivityForResult(typeof(CloudActivity), REQUESTCODE_CLOUDACTIVITY);
			}
		}

		public void CloudRefresh()
		{
			// Cancels running cloud work and reloads the local list first; the remote listing
			// starts only with a network, an authorized manager and an Authorized service, and the
			// spinner appears only if it actually started.
			m_aWalletManager.CloudCancel();
			m_aWalletManager.RefreshWalletList(false);
			if (NetworkAvailable() && m_aWalletManager.CloudAuthorized && m_aWalletManager.Cloud.State == CloudState.Authorized && m_aWalletManager.CloudStartFindAllFiles())
			{
				ShowProgressSpinner(true);
			}
		}

		internal void CloudPullWallet(WalletInfo aWalletInfo)
		{
			// A null info is ignored silently; the progress dialog is shown only once a pull has
			// started, and AsyncCompleted dismisses it.
			if (!NetworkAvailable())
			{
				MsgBox.ShowError(Resource.String.messagebox_errorpostot);
				return;
			}

			if (aWalletInfo != null)
			{
				if (m_aWalletManager.CloudStartPullFile(aWalletInfo))
				{
					_ShowProgressDialog(aWalletInfo.WalletName, Resource.String.startactivity_cloud_download_progresstitle);
				}
			}
		}

		/// <summary>
		/// True when the push started; its end then comes as AsyncCompleted.
		/// </summary>
		internal bool CloudPushWallet(WalletInfo aWalletInfo)
		{
			if (!NetworkAvailable())
			{
				MsgBox.ShowError(Resource.String.messagebox_errorpostot);
				return false;
			}

			if (aWalletInfo != null)
			{
				if (m_aWalletManager.CloudStartPushFile(aWalletInfo))
				{
					_ShowProgressDialog(aWalletInfo.WalletName, Resource.String.startactivity_cloud_upload_progresstitle);
					return true;
				}
			}
			return false;
		}

		internal void ShowAbout()
		{
			_SetState(StartActivityState.About);
		}

		internal void Select(WalletInfo aWalletInfo)
		{
			// Keychains are prefetched so their two-factor setting is known; a 2FA keychain gets a
			// warning and the screen stays on the list.
			if (aWalletInfo is KeychainInfo)
			{
				KeychainInfo aKeychain = aWalletInfo as KeychainInfo;

				aKeychain.Keychain.Prefetch();

				if (aKeychain.Keychain.Is2FA())
				{

					MsgBox.ShowWarning(GetString(Resource.String.mainactivity_twofa_warning), aWalletInfo.WalletName, null);
					return;
				}
			}

			m_aWalletInfo = aWalletInfo;
			_SetState(StartActivityState.Login);
		}

		internal bool Login(string sPassword)
		{
			SubFileResult nResult;
			// An empty or null password is never passed on and is reported as a wrong password.
			if (sPassword == "" || sPassword == null)
			{
				nResult = SubFileResult.EvilPassword;
			}
			else
			{
				if (m_aWalletInfo is KeychainInfo)
				{
					// For a keychain, Busy means cloud entries must be merged first. The merge end
					// calls _FinishMerge, which opens the keychain, so the flag is set for both
					// paths that open it (Busy and Ok), and cleared by a failed attempt.
					nResult = (m_aWalletInfo as KeychainInfo).StartOpen(sPassword, this.WalletManager.IsOnline(false));
					m_bOpenKeychainOnFinishSync = (nResult == SubFileResult.Busy || nResult == SubFileResult.Ok);
					if (nResult == SubFileResult.Busy)
					{
						// NOTE: Open Keychain will be called by _FinishMerge
						this.WalletManager.CloudStartMergeKeychainEntries();

						string sCount = this.WalletManager.NumEntriesToSync.ToString();
						string sTitle = Text.Format("startactivity_cloud_sync_keychain_progresstitle", sCount, this.WalletManager.Cloud.DisplayName);
						_ShowProgressDialog(m_aWalletInfo.WalletName, sTitle);
						nResult = SubFileResult.Ok;
					}
					else if (nResult == SubFileResult.Ok)
					{
						// A keychain that opens without a merge goes straight to _FinishMerge,
						// which opens it in the background and then starts the main activity or
						// answers autofill.
						_FinishMerge(false);
						return true;
					}
				}
				else
				{
					Exception aException;
					// The open result still decides the switch below even when an exception is
					// reported as well.
					nResult = m_aWalletInfo.Open(sPassword, out aException);
					if (aException != null)
					{
						MsgBox.ShowError(aException.ToString());
					}
				}
			}

			// Maps the result to a message; Ok in Login returns true (plain wallets start the main
			// activity here, keychains already did through _FinishMerge), while Ok in
			// LoginChangePassword moves on to ChangePassword and returns false.
			switch (nResult)
			{
				case SubFileResult.EvilPassword:
					MsgBox.ShowError(Resource.String.messsagebox_wrongpassword);
					break;
				case SubFileResult.FileChecksum:
				case SubFileResult.FileInUse:
				case SubFileResult.PackageCorrupt:
					MsgBox.ShowError(nResult.ToString());
					break;
				case SubFileResult.Busy:
					MsgBox.ShowError(Resource.String.messsagebox_wrongmasterkeychainpassword);
					break;
				case SubFileResult.Ok:
					{
						if (m_nState == StartActivityState.Login)
						{
							if (!(m_aWalletInfo is KeychainInfo))
							{
								_StartMainActivity();
							}
							return true;
						}
						else if (m_nState == StartActivityState.LoginChangePassword)
						{
							_SetState(StartActivityState.ChangePassword);
						}
					}
					break;
				default:
					MsgBox.ShowError(nResult.ToString());
					break;
			}

			return false;
		}

		internal void SetName(string sName)
		{
			// A name with any character invalid in file names is rejected before any state
			// handling.
			char[] aInvalidFilenameChars = Path.GetInvalidFileNameChars();
			if (sName.IndexOfAny(aInvalidFilenameChars) >= 0)
			{
				MsgBox.ShowError(Resource.String.messgebox_wrongname);
				return;
			}

			string sFileName;
			// New entries (no current info) and wallets or keychains get the .wlt extension; other
			// entries keep the name exactly as typed.
			if (m_aWalletInfo == null || m_aWalletInfo.IsWalletOrKeychain)
			{
				sFileName = sName + ".wlt";
			}
			else
			{
				sFileName = sName;
			}
			switch (m_nState)
			{
				case StartActivityState.SetName:
					// A duplicate file name keeps the user on the name screen; otherwise the name
					// is stored for SetPassword and the password screen follows.
					if (m_aWalletManager.FindWallet(sFileName) != null)
					{
						MsgBox.ShowError(Resource.String.messagebox_duplicatefilename);
						break;
					}
					m_sCreateWalletName = sName;
					_SetState(StartActivityState.Create);
					break;
				case StartActivityState.Rename:
					// The file is renamed only if the name changed; the entry is then closed
					// without expunge and the list shown again.
					if (sFileName != m_aWalletInfo.FileName)
					{
						m_aWalletManager.RenameWallet(m_aWalletInfo, sFileName);
					}
					m_sCreateWalletName = null;
					_CloseWallet(false);
					_SetState(StartActivityState.List);
					break;
			}
		}

		internal void ShowRename(WalletInfo aWalletInfo)
		{
			m_aWalletInfo = aWalletInfo;
			m_sCreateWalletName = aWalletInfo.WalletName;
			_SetState(StartActivityState.Rename);
		}

		internal void StartChangePassword(WalletInfo aWalletInfo)
		{
			m_aWalletInfo = aWalletInfo;
			m_sCreateWalletName = aWalletInfo.WalletName;
			_SetState(StartActivityState.LoginChangePassword);
		}

		internal void SetPassword(string sPassword)
		{
			// Create makes "<name>.wlt" from the name stored by SetName and opens the main
			// activity for it; ChangePassword reports the outcome and returns to the list either
			// way, closing without expunge.
			if (m_nState == StartActivityState.Create)
			{
				m_aWalletInfo = m_aWalletManager.CreateWallet(m_sCreateWalletName + ".wlt", sPassword, false);
				if (m_aWalletInfo != null)
				{
					_StartMainActivity();
				}
				else
				{
					MsgBox.ShowError(Resource.String.messagebox_createwalletfailed);
				}
			}
			else if (m_nState == StartActivityState.ChangePassword)
			{
				if (m_aWalletInfo.ChangePassword(sPassword))
				{
					MsgBox.ShowInfo(Resource.String.messagebox_passwordchanged);
				}
				else
				{
					MsgBox.ShowError(Resource.String.messagebox_error_passwordnotchanged);
				}
				_CloseWallet(false);
				_SetState(StartActivityState.List);
			}
		}

		/// <summary>
		/// Created and dismissed only inside RunOnUiThread, so all use of the dialog runs on the UI
		/// thread.
		/// </summary>
		ProgressDialog m_aProgressDialog;
		public void _ShowProgressDialog(string sCaption, string sText)
		{
			// An existing dialog is dismissed first; RunOnUiThread runs at once on the UI thread
			// and otherwise queues, so the dismissal stays ahead of the new Show.
			if (m_aProgressDialog != null)
			{
				_DisposeProgressDialog();
			}
			RunOnUiThread(() =>
			{
				// The last two arguments make the dialog indeterminate and not cancelable; it
				// stays until _DisposeProgressDialog.
				m_aProgressDialog = ProgressDialog.Show(this, sCaption, sText, true, false);
			});
		}

		public void _ShowProgressDialog(string sCaption, int nResID)
		{
			_ShowProgressDialog(sCaption, GetString(nResID));
		}

		private void _DisposeProgressDialog()
		{
			// The null check runs on the calling thread, the dismissal on the UI thread.
			if (m_aProgressDialog != null)
			{
				RunOnUiThread(() =>
				{
					m_aProgressDialog.Dismiss();
					m_aProgressDialog = null;
				});
			}
		}

		public void StartMainActivity()
		{
			_StartMainActivity();
		}

		/// <summary>
		/// Requires m_aWalletInfo to be set, since its name is the dialog caption.
		/// </summary>
		private void _StartMainActivity()
		{
			// The screen-off receiver is registered once per open session and removed in
			// _OnMainResult or OnDestroy.
			if (m_aScreenOffBroadcastReceiver == null)
			{
				m_aScreenOffBroadcastReceiver = new ScreenOffBroadcastReceiver(this);
				IntentFilter aFilter = new IntentFilter(Intent.ActionScreenOff);
				RegisterReceiver(m_aScreenOffBroadcastReceiver, aFilter);
			}

			// Splash removes the fragment and disables Back while the main activity starts; the
			// "opening" dialog lasts until OnStop or the main result dismisses it.
			_SetState(StartActivityState.Splash);
			_ShowProgressDialog(m_aWalletInfo.WalletName, Resource.String.startactivity_opening);

			Start.StartMainActivity(this, REQUESTCODE_MAINACTIVITY);
		}

		internal void _SetState(StartActivityState nState)
		{
			// The fragment is built first because _CreateFragment also sets the back button's
			// enabled state; m_nState changes only after the swap.
			BotFragment aFragment = _CreateFragment(nState);
			if (m_aProgressBar != null)
			{
				// Any state change hides the cloud spinner that CloudRefresh may have shown.
				m_aProgressBar.Visibility = ViewStates.Gone;
			}
			if (aFragment != null)
			{
				ReplaceFragment(Resource.Id.fragment, aFragment);
			}
			else
			{
				RemoveFragment(Resource.Id.fragment);
			}
			m_nState = nState;
		}

		/// <summary>
		/// Virtual so a derived activity can supply other fragments; Splash and WaitForUpload show
		/// no fragment, and Back is enabled only where BackState has a target.
		/// </summary>
		internal virtual BotFragment _CreateFragment(StartActivityState nState)
		{
			BotFragment aFragment = null;
			switch (nState)
			{
				case StartActivityState.Splash:
				case StartActivityState.WaitForUpload:
					{
						aFragment = null;
						// Only the Splash, WaitForUpload and List cases test the back button for
						// null before using it.
						if (m_aBackButton != null)
						{
							m_aBackButton.Enabled = false;
						}
						break;
					}
				case StartActivityState.List:
					{
						aFragment = new StartActivityListFragment(this);
						if (m_aBackButton != null)
						{
							m_aBackButton.Enabled = false;
						}
						break;
					}
				case StartActivityState.Login:
				case StartActivityState.LoginChangePassword:
					{
						aFragment = new StartActivityLoginFragment(this, nState);
						m_aBackButton.Enabled = true;
						break;
					}
				case StartActivityState.SetName:
				case StartActivityState.Rename:
					{
						aFragment = new StartActivitySetNameFragment(this, nState);
						m_aBackButton.Enabled = true;
						break;
					}
				case StartActivityState.Create:
				case StartActivityState.ChangePassword:
					{
						aFragment = new StartActivitySetPasswordFragment(this);
						m_aBackButton.Enabled = true;
						break;
					}
				case StartActivityState.Error:
					{
						aFragment = new StartActivityErrorFragment();
						m_aBackButton.Enabled = false;
						break;
					}
				case StartActivityState.About:
					{
						aFragment = new StartActivityAboutFragment();
						m_aBackButton.Enabled = true;
						break;
					}
			}
			return aFragment;
		}

		private void _CloseWallet(bool fExpunge)
		{
			// The field is cleared so later calls are no-ops; fExpunge is passed through
			// unchanged.
			if (m_aWalletInfo != null)
			{
				m_aWalletInfo.Close(fExpunge);
				m_aWalletInfo = null;
			}
		}

		void WalletManager_AsyncCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// The dialog stays while a keychain entry operation is running or a keychain still has
			// to be opened, because the merge and open steps manage their own dialog.
			if (!m_aWalletManager.KeychainEntryCloudOperationActive
				&& !m_bOpenKeychainOnFinishSync)
			{
				_DisposeProgressDialog();
			}

			if (m_nState == StartActivityState.WaitForUpload)
			{
				_SetState(StartActivityState.List);
			}
		}

		void WalletManager_CloudKeychainEntriesMerged(object sender, EventArgs e)
		{
			_FinishMerge(true);
		}

		/// <summary>
		/// fFromAsync is true when the cloud merge finished: its dialog goes and the list is
		/// reloaded. sCrashInfo records how far the method got and is logged with any exception;
		/// the try covers only this synchronous part, since the background open and its
		/// continuation run after the method returns.
		/// </summary>
		private void _FinishMerge(bool fFromAsync)
		{
			string sCrashInfo = "start::";
			try
			{
				if (fFromAsync)
				{
					sCrashInfo += "FromAsync::";
					_DisposeProgressDialog();
					sCrashInfo += "FromAsync2::";
					this.WalletManager.RefreshWalletList(false);
					sCrashInfo += "FromAsync3::";
				}

				if (m_bOpenKeychainOnFinishSync && m_aWalletInfo != null)
				{
					sCrashInfo += "OpenKeychainOnFinishSync::";
					// The keychain being opened becomes the default keychain name before its model
					// is loaded.
					Quatetec.KeychainHelper aHelper = new Quatetec.KeychainHelper();
					aHelper.SetDefaultKeychainName(m_aWalletInfo.WalletName);
					_ShowProgressDialog(m_aWalletInfo.WalletName, Resource.String.startactivity_opening);
					sCrashInfo += "OpenKeychainOnFinishSync2::";
					// OpenModel runs on a worker thread; the continuation runs on the
					// synchronization context captured here, which is where the flag is cleared
					// and the dialog, error, autofill reply or main activity are handled.
					Task.Factory.StartNew(() =>
					{
						(m_aWalletInfo as Quatetec.KeychainInfo).OpenModel();
					}
					 ).ContinueWith(task =>
					{
						m_bOpenKeychainOnFinishSync = false;
						sCrashInfo += "4::";
						_DisposeProgressDialog();
						// A keychain that did not open shows its error over the login screen.
						if (task.IsFaulted)
						{
							MsgBox.ShowError(task.Exception.InnerException.Message);
						}
						else if (this is AutofillStartActivity)
						{
							sCrashInfo += "AutofillStartActivity::";
							((AutofillStartActivity)(this)).RespondToAutofill(null);
							Finish();
						}
						else
						{
							sCrashInfo += "TryStartMainActivity:";
							_StartMainActivity();
						}
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "StartActivity._FinishMerge failed " + sCrashInfo, true);
			}
		}

		private void OAuthActivity_OAuthResultEvent(object sender, OAuthResultEventArgs e)
		{
			Galvira.AppBase.App.Singleton.Logging.Message("StartActivity.OAuthActivity_OAuthResultEvent");
			// The handler registration is removed so one auth result is handled once.
			CloudActivity.OAuthResultEvent -= OAuthActivity_OAuthResultEvent;
			Galvira.AppBase.App.Singleton.Logging.Message("OAuthResult = " + e.OAuthResult.ToString());
			// Same mapping as _OnWebDAVResult: Ok connects the pending service, FirstUser
			// disconnects, other results leave the connection unchanged.
			if (e.OAuthResult == Android.App.Result.Ok)
			{
				m_aWalletManager.ConnectCloud(m_aTempCloud);
			}
			else
			{
				if (e.OAuthResult == Android.App.Result.FirstUser)
				{
					m_aWalletManager.ConnectCloud(null);
				}
			}

			m_aTempCloud = null;
		}
		private ImageButton m_aBackButton;
		private ProgressBar m_aProgressBar;

		/// <summary>
		/// Starts as Splash, the default of the enum type; OnStart then leaves Splash for the list.
		/// </summary>
		private StartActivityState m_nState;
		private WalletInfo m_aWalletInfo;
		private string m_sCreateWalletName;
		private App m_aApp;
		private WalletManager m_aWalletManager;

		private ConnectivityManager m_aConnectivityManager;
		private AlarmManager m_aAlarmManager;
		private PendingIntent m_aPendingLogOutIntent;

		private ScreenOffBroadcastReceiver m_aScreenOffBroadcastReceiver;
		private ScreenOnBroadcastReceiver m_aScreenOnBroadcastReceiver;

		/// <summary>
		/// Set by Login when a keychain open will follow, and cleared by a failed attempt and by
		/// the open continuation; it also keeps AsyncCompleted from dismissing the dialog.
		/// </summary>
		private bool m_bOpenKeychainOnFinishSync = false;

		/// <summary>
		/// Only MAINACTIVITY and WEBDAVACTIVITY are matched in OnActivityResult; CLOUDACTIVITY
		/// starts the cloud sign-in screen.
		/// </summary>
		private const int REQUESTCODE_MAINACTIVITY = 1;
		private const int REQUESTCODE_OAUTHACTIVITY = 2;
		private const int REQUESTCODE_WEBDAVACTIVITY = 3;
		private const int REQUESTCODE_TELEKOMACTIVITY = 4;
		private const int REQUESTCODE_CLOUDACTIVITY = 5;

		/// <summary>
		/// Holds the service being signed in from ShowCloudAuth until its result arrives.
		/// </summary>
		private Galvira.Util.ICloudService m_aTempCloud = null;

		bool m_fPermissionsDialogOpen = false;
		const int RequestStorageId = 0;
		/// <summary>
		/// Starts at MinValue so the first check is never throttled.
		/// </summary>
		private DateTime m_dtLastPermissionCheck = DateTime.MinValue;
		private readonly string[] PermissionsGroupStorage = { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage };

		private async Task TryToGetPermissions()
		{
			// Runtime permission requests exist only from API level 23; earlier versions grant
			// them at install.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
			{
				// Skipped within two seconds of the last answer or while a request is open; for
				// example, a resume 1.5 s after the user answered asks nothing.
				if ((DateTime.UtcNow - m_dtLastPermissionCheck).TotalSeconds < 2 || m_fPermissionsDialogOpen)
				{
					// Prevent requesting multiple times in a row
					return;
				}
				m_fPermissionsDialogOpen = true;
				await GetPermissionsAsync();
			}
		}

		bool CheckPermissions()
		{
			bool bHaveReadPermission = CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Android.Content.PM.Permission.Granted;
			bool bHaveWritePermission = CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Android.Content.PM.Permission.Granted;
			// Both read and write access must be granted.
			return bHaveReadPermission && bHaveWritePermission;
		}

		async Task GetPermissionsAsync()
		{
			// With both granted the open flag is cleared at once; otherwise it stays set until
			// OnRequestPermissionsResult, and this method does not wait for the user's answer.
			if (CheckPermissions())
			{
				m_fPermissionsDialogOpen = false;
				return;
			}

			RequestPermissions(PermissionsGroupStorage, RequestStorageId);
		}

		public async override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			// Any answer, granted or not, restarts the two-second throttle and clears the open
			// flag; the grant results are not examined.
			m_dtLastPermissionCheck = DateTime.UtcNow;
			m_fPermissionsDialogOpen = false;
		}
	}
}
