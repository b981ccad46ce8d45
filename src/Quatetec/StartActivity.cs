/*
 * Drives the app's start screen as a state machine over StartActivityState: each state puts one
 * fragment into fragContent, such as the wallet list, login, naming, password, about or error, and
 * back presses, fragment calls and activity results move between them. Wallets are listed,
 * created, renamed, opened and given new passwords through a shared WalletManager, whose
 * AsyncCompleted and KeychainEntriesMerged events close progress dialogs and open a keychain after
 * a cloud sync. Opening a wallet starts the main activity; its result closes the wallet and may
 * push it to the cloud. While it is open, screen-off sets a wall-clock alarm that finishes the
 * main activity, and screen-on cancels it. Cloud sign-in runs through CloudActivity, and storage
 * permissions are requested at most once per two seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using Android.OS;
using Android.Widget;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Webkit;
using Android.Support.V4.Content;
using Android;
using Android.Support.V4.App;

using Quatetec.BotUtil;
using Quatetec.Util;
using Quatetec.AppBase;

using Java.Lang;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Quatetec
{
    /// <summary>
    /// SingleTask keeps one instance, so a later launch lands in the empty OnNewIntent instead of
    /// making a new start screen. A ConfigChanges value of -1 sets every flag, so the activity
    /// handles every configuration change itself and is not recreated, which keeps its state and
    /// fragment.
    /// </summary>
    [Activity(
        MainLauncher=true,
        ConfigurationChanges=(ConfigChanges)(-1),
        LaunchMode=LaunchMode.SingleTask,
        Theme="@style/startactivity"
    )]
    public class StartActivity : BotFragmentActivity, AlarmManager.IOnAlarmListener
    {
        public const string LOGTAG = "QUATETECDBG_StartActivity";

        /// <summary>
        /// Request codes for activities started from here. OnActivityResult acts only on the main
        /// and WebDAV codes; the cloud sign-in result comes back through
        /// CloudActivity.OAuthResultEvent.
        /// </summary>
        const int           REQUESTCODE_MAINACTIVITY = 1;
        const int           REQUESTCODE_OAUTHACTIVITY = 2;
        const int           REQUESTCODE_WEBDAVACTIVITY = 3;
        const int           REQUESTCODE_TELEKOMACTIVITY = 4;
        const int           REQUESTCODE_CLOUDACTIVITY = 5;

        /// <summary>
        /// Starts true and is set true again when the logout alarm closes an open keychain; other
        /// code reads and changes it through OpenKeychainAfterRefresh.
        /// </summary>
        bool                m_fOpenKeychainAfterRefresh = true;

        /// <summary>
        /// Cloud service waiting for a sign-in result: set in ShowCloudAuth, and set to null once
        /// the result connects or drops it. While it is set, OnResume does not refresh the list.
        /// </summary>
        ICloudService       m_aTempCloud;
        ImageButton        m_aBackButton;
        ProgressBar         m_aProgressBar;
        /// <summary>
        /// Current screen state; changed only by _SetState, after the matching fragment is in
        /// place.
        /// </summary>
        StartActivityState  m_nState;
        /// <summary>
        /// Wallet that the current screen works on (login, rename, password change, or the open
        /// one). _CloseWallet closes it and sets it to null.
        /// </summary>
        WalletInfo          m_aWalletInfo;
        /// <summary>
        /// Name shown or entered on the naming and create screens; it has no ".wlt" ending, which
        /// SetName and SetPassword add.
        /// </summary>
        string              m_sCreateWalletName;
        Quatetec.AppBase.App         m_aApp;
        WalletManager       m_aWalletManager;
        ProgressDialog      m_aProgressDialog;
        ConnectivityManager m_aConnectivityManager;
        AlarmManager        m_aAlarmManager;
        PendingIntent       m_aPendingLogOutIntent;
        ScreenOffBroadcastReceiver    m_aScreenOffBroadcastReceiver;
        ScreenOnBroadcastReceiver     m_aScreenOnBroadcastReceiver;
        /// <summary>
        /// Set by Login when a keychain attempt leads to opening the keychain. While it is set,
        /// AsyncCompleted keeps the progress dialog, and _FinishMerge opens the keychain model.
        /// </summary>
        bool                m_bOpenKeychainOnFinishSync=false;
        bool                m_fPermissionsDialogOpen;
        /// <summary>
        /// MinValue makes the first permission check pass the two-second throttle in
        /// TryToGetPermissions.
        /// </summary>
        private DateTime    m_dtLastPermissionCheck = DateTime.MinValue;


        /// <summary>
        /// GetPermissionsAsync has no await, so the task it returns is already complete and the
        /// rest of OnCreate, base.OnCreate included, runs in this same call.
        /// </summary>
        protected async override void OnCreate(Bundle aBundle)
        {
            var aDecorView = this.Window.DecorView;
            // LowProfile dims the system bars.
            aDecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LowProfile);
            Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.gray));
                             
            await TryToGetPermissions();

            base.OnCreate(aBundle);

            m_aApp = App.CreateAppSingleton(this);

            MainBase.InitMain();

            m_aConnectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            m_aAlarmManager = (AlarmManager)GetSystemService(AlarmService);

            // Takes the WalletManager that MainBase already holds, if any, so this screen and the
            // rest of the app share one wallet list and cloud connection; a new one is handed this
            // activity's RunOnUiThread.
            if (MainBase.WalletManager != null)
            {
                m_aWalletManager = MainBase.WalletManager;
            }
            else
            {
                m_aWalletManager = new WalletManager(RunOnUiThread);
            }
            // These handlers end progress dialogs, return from the upload wait, and open a
            // keychain after its entries are merged.
            m_aWalletManager.AsyncCompleted += WalletManager_AsyncCompleted;
            m_aWalletManager.KeychainEntriesMerged += WalletManager_CloudKeychainEntriesMerged;

            SetContentView(Resource.Layout.start_activity);

            m_aBackButton = (ImageButton)FindViewById(Resource.Id.buttonBack);
            m_aBackButton.Click += (e,f) => { BackState(); };

            m_aProgressBar = (ProgressBar)FindViewById(Resource.Id.progressBar);

            // Gives other code a reference to this screen; OnDestroy clears it.
            Main.StartActivity = this;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Starts App Center analytics and crash reporting each time the activity becomes
            // visible.
            AppCenter.Start("<appcenter-app-secret>", typeof(Analytics), typeof(Crashes));

            // Without mounted external storage the screen shows only the error fragment. Otherwise
            // a Splash state, set at first start or by _StartMainActivity, becomes the wallet
            // list.
            if (global::Android.OS.Environment.ExternalStorageState != "mounted")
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

            // Forces a full managed garbage collection each time the activity returns from being
            // stopped.
            System.GC.Collect();
        }

        protected async override void OnResume()
        {
            await TryToGetPermissions();
            base.OnResume();
            MsgBoxImpl.SetContext(this, App.Singleton.Caption);

            // Refreshes only on the list screen and only when no cloud sign-in is waiting, because
            // CloudRefresh first cancels any running cloud operation.
            if(m_nState == StartActivityState.List && m_aTempCloud == null)
            {
                CloudRefresh();
            }
        }


        /// <summary>
        /// Dismisses the progress dialog when the screen is no longer visible.
        /// </summary>
        protected override void OnStop()
        {
            _DisposeProgressDialog();
            base.OnStop();
        }

        /// <summary>
        /// Undoes what this activity registered: both screen receivers, the logout alarm set with
        /// this activity as listener, the open wallet (kept open for the autofill subclass), and
        /// the dialog. Then it resets state so no references to the app or managers remain.
        /// </summary>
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
            m_aAlarmManager.Cancel(this);

            if (!(this is AutofillStartActivity))
            {
                _CloseWallet(true);
            }
            _DisposeProgressDialog();

            m_nState = StartActivityState.Splash;
            m_sCreateWalletName = null;
            m_aApp = null;
            m_aWalletManager.AsyncCompleted -= WalletManager_AsyncCompleted;
            m_aWalletManager = null;
            m_aConnectivityManager = null;
            m_aAlarmManager = null;
        }


        public override void OnBackPressed()
        {
            if (!BackState())
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Left empty: a new launch intent leaves the current state and fragment as they are.
        /// </summary>
        protected override void OnNewIntent(Intent aIntent)
        {
        }


        protected override void OnActivityResult(int nRequestCode, [Android.Runtime.GeneratedEnum] Result nResultCode, Intent aIntent)
        {
            base.OnActivityResult(nRequestCode, nResultCode, aIntent);

            switch (nRequestCode)
            {
                case REQUESTCODE_MAINACTIVITY:
                    _OnMainResult(nResultCode);
                    break;

                case REQUESTCODE_WEBDAVACTIVITY:
                    _OnWebDAVResult(nResultCode);
                    break;
            }
        }


        /// <summary>
        /// Runs when the main activity returns. The screen-off receiver is no longer needed because
        /// no wallet stays open. The wallet is closed and expunged unless the result is Ok. If a
        /// cloud account is authorized and the wallet has local changes (NeedsPush), the screen
        /// waits in WaitForUpload until AsyncCompleted returns it to the list.
        /// </summary>
        void _OnMainResult(Result nResultCode)
        {
            if (m_aScreenOffBroadcastReceiver != null)
            {
                UnregisterReceiver(m_aScreenOffBroadcastReceiver);
                m_aScreenOffBroadcastReceiver = null;
            }

            // Kept in a local because _CloseWallet clears m_aWalletInfo, while the push below
            // still needs the wallet.
            WalletInfo aWalletInfo = m_aWalletInfo;
            _CloseWallet(nResultCode != Result.Ok);
            _DisposeProgressDialog();
            if (aWalletInfo != null && m_aWalletManager.CloudAuthorized)
            {
                var nSyncState = aWalletInfo.SyncState;
                if (nSyncState == WalletSyncState.NeedsPush)
                {
                    _SetState(StartActivityState.WaitForUpload);
                    // A push that does not start sends no AsyncCompleted, so the list comes back
                    // here.
                    if (!CloudPushWallet(aWalletInfo))
                    {
                        _SetState(StartActivityState.List);
                    }
                }
            }
        }

        /// <summary>
        /// Ok connects the service that waited for the WebDAV result, FirstUser drops the cloud
        /// connection, and any other result leaves the connection as it was. The waiting service is
        /// cleared in every case.
        /// </summary>
        void _OnWebDAVResult(Result nResultCode)
        {
            switch (nResultCode)
            {
                case Result.Ok:
                    m_aWalletManager.ConnectCloud(m_aTempCloud);
                    break;

                case Result.FirstUser:
                    m_aWalletManager.ConnectCloud(null);
                    break;

            }

            m_aTempCloud = null;
        }


        /// <summary>
        /// Called by the logout alarm set in OnReceiveScreenOff. It ends the main activity only if
        /// a keychain is open; its result then reaches _OnMainResult, which closes the wallet.
        /// </summary>
        public void OnAlarm()
        {
            if (MainBase.IsKeychainOpen())
            {
                App.Singleton.Logging.Message("OnAlarm and keychain open");

                m_fOpenKeychainAfterRefresh = true;
                FinishActivity(REQUESTCODE_MAINACTIVITY);
            }
        }


        /// <summary>
        /// Runs when the screen goes off while a wallet is open. It listens for screen-on and sets
        /// the logout alarm. Timeout is added to milliseconds, so a Timeout of 60000 fires about a
        /// minute later. An Rtc alarm does not wake the device, so it is delivered at the next wake
        /// if it falls during sleep. A null handler runs OnAlarm on the main thread.
        /// </summary>
        internal void OnReceiveScreenOff(Context aContext, Intent aIntent)
        {
            App.Singleton.Logging.Message("OnReceiveScreenOff");
            int nTimeout = m_aApp.Settings.Timeout;

            if (m_aScreenOnBroadcastReceiver == null)
            {
                m_aScreenOnBroadcastReceiver = new ScreenOnBroadcastReceiver(this);
                var aIntentFilter = new IntentFilter(Intent.ActionScreenOn);
                RegisterReceiver(m_aScreenOnBroadcastReceiver, aIntentFilter);
            }

            long nTimeoutTicks = JavaSystem.CurrentTimeMillis() + nTimeout;
            m_aAlarmManager.Set(AlarmType.Rtc, nTimeoutTicks, "logout_on_timeout", this, null);
        }

        /// <summary>
        /// Screen-on before the alarm fires cancels the logout, so a short screen-off keeps the
        /// wallet open.
        /// </summary>
        internal void OnReceiveScreenOn(Context aContext, Intent aIntent)
        {
            if (m_aScreenOnBroadcastReceiver != null)
            {
                UnregisterReceiver(m_aScreenOnBroadcastReceiver);
                m_aScreenOnBroadcastReceiver = null;
            }

            if(m_aPendingLogOutIntent != null)
            {
                m_aAlarmManager.Cancel(m_aPendingLogOutIntent);
                m_aPendingLogOutIntent = null;
            }
            // The logout alarm is set with this activity as its listener, not a pending intent.
            m_aAlarmManager.Cancel(this);
        }


        public WalletManager WalletManager
        {
            get { return m_aWalletManager; }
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

        public bool OpenKeychainAfterRefresh
        {
            get { return m_fOpenKeychainAfterRefresh; }
            set { m_fOpenKeychainAfterRefresh = value; }
        }

        /// <summary>
        /// True only with a connectivity manager and an active network that reports itself
        /// available; after OnDestroy it is always false.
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

        internal void ShowProgressSpinner(bool fVisible)
        {
            if (m_aProgressBar != null)
                m_aProgressBar.Visibility = (fVisible) ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Moves one screen back and returns true. Login-type, naming, rename and about screens
        /// close the wallet, expunging it, and go to the list; Create returns to naming with the
        /// entered name kept; ChangePassword returns to its login. Any other state returns false,
        /// so OnBackPressed hands the key to the system. The autofill subclass is told of the
        /// cancel after the state changes.
        /// </summary>
        internal bool BackState()
        {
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

            if (this is AutofillStartActivity)
            {
                (this as AutofillStartActivity).OnCancelAutofill();
            }

            return true;
        }

        /// <summary>
        /// Proposes the first free default name. With Wallet.wlt and Wallet2.wlt present, the loop
        /// tests Wallet.wlt, then Wallet2.wlt, then Wallet3.wlt and stops at "Wallet3". SetName
        /// checks the final choice again.
        /// </summary>
        internal void NewWallet()
        {
            m_aWalletInfo = null;

            m_sCreateWalletName = "Wallet";
            for (int i = 2; i < 1000; ++i)
            {
                WalletInfo aInfo = m_aWalletManager.FindWallet(m_sCreateWalletName + ".wlt");
                if (aInfo == null)
                    break;
                m_sCreateWalletName = "Wallet" + i.ToString();
            }

            _SetState(StartActivityState.SetName);
        }

        /// <summary>
        /// The item order must match the index switch in the Choose callbacks. Without a cloud,
        /// items 0 to 3 are Dropbox2, Google, Microsoft and Magenta; with one, the only item, index
        /// 0, disconnects.
        /// </summary>
        internal void ShowCloudMenu()
        {
            BotMenu aBotMenu = new BotMenu(this);
            aBotMenu.MenuTitle = GetString(Resource.String.startactivity_connection);
            if (m_aWalletManager.Cloud == null)
            {
                BotMenuItem aItem;
                
                aItem = new BotMenuItem();
                aItem.Text = GetCloudStringByName("startactivity_connection", "Dropbox2");
                aBotMenu.AddItem(aItem);

                aItem = new BotMenuItem();
                aItem.Text = GetCloudStringByName("startactivity_connection", "Google");
                aBotMenu.AddItem(aItem);

                aItem = new BotMenuItem();
                aItem.Text = GetCloudStringByName("startactivity_connection", "Microsoft");
                aBotMenu.AddItem(aItem);

                aItem = new BotMenuItem();
                // The text lookup uses the lower-case key, while ShowCloudAuth below receives
                // "Magenta".
                aItem.Text = GetCloudStringByName("startactivity_connection", "Magenta".ToLower());
                aBotMenu.AddItem(aItem);

            }

            if (m_aWalletManager.Cloud != null)
            {
                var aItem = new Quatetec.BotUtil.BotMenuItem();
                aItem.Text = GetString(Resource.String.startactivity_connection_disconnect);
                aBotMenu.AddItem(aItem);

                
                aBotMenu.Choose((aSender, aClick) => { switch (aClick.Which) { case 0: { DisconnectCloudConnection(); } break; } });
                return;
            }

            aBotMenu.Choose((aSender, aClick) => { switch (aClick.Which) { case 0: { ShowCloudAuth("Dropbox2"); } break; case 1: { ShowCloudAuth("Google"); } break; case 2: { ShowCloudAuth("Microsoft"); } break; case 3: { ShowCloudAuth("Magenta"); } break; case 4: { DisconnectCloudConnection(); } break; } });
        }

        /// <summary>
        /// Drops the cloud connection and clears every WebView cookie, so the next sign-in page
        /// opens without the previous session's cookies.
        /// </summary>
        private void DisconnectCloudConnection()
        {
            m_aWalletManager.ConnectCloud(null);

            var manager = CookieManager.Instance;
            manager.RemoveAllCookies(null);
        }

        /// <summary>
        /// Keeps the current OAuth service if it has the same name, so its state is reused;
        /// otherwise the factory makes a new one. A null result does nothing.
        /// </summary>
        internal void ShowCloudAuth(string sServiceName)
        {
            OAuth2CloudService aOAuthCloudService = m_aWalletManager.Cloud as OAuth2CloudService;
            if(aOAuthCloudService == null || aOAuthCloudService.Name != sServiceName)
            {
                aOAuthCloudService = (OAuth2CloudService)CloudFactory.Create(sServiceName);
            }

            if (aOAuthCloudService != null)
            {
                m_aTempCloud = aOAuthCloudService;

                CloudActivity.OAuthParam        = aOAuthCloudService;
                CloudActivity.OAuthNameParam    = aOAuthCloudService.Name;
                CloudActivity.OAuthDisplayNameParam = aOAuthCloudService.DisplayName;

                // Static members pass the service to the sign-in activity; the handler
                // unsubscribes itself when called, so a new subscription is needed for each
                // sign-in; one left by a sign-in closed with the Back key is dropped first.
                CloudActivity.OAuthResultEvent -= OAuthActivity_OAuthResultEvent;
                CloudActivity.OAuthResultEvent += OAuthActivity_OAuthResultEvent;
                CloudActivity.Cloud = aOAuthCloudService;
                StartActivityForResult(typeof(CloudActivity), REQUESTCODE_CLOUDACTIVITY);
            }
        }

        /// <summary>
        /// Cancels any running cloud operation and reloads the local list. Only when the network is
        /// up, the cloud is authorized and Ready, and the file search actually starts does the
        /// spinner show; AsyncCompleted hides it for the find-all result.
        /// </summary>
        public void CloudRefresh()
        {
            m_aWalletManager.CloudCancel();
            m_aWalletManager.RefreshWalletList(false);
            if (NetworkAvailable() && m_aWalletManager.CloudAuthorized && m_aWalletManager.Cloud.State == CloudState.Ready)
            {
                if (m_aWalletManager.CloudStartFindAllFiles())
                {
                    ShowProgressSpinner(true);
                }
            }
        }

        /// <summary>
        /// Shows a network error and stops when offline. The dialog appears only if the pull
        /// started; AsyncCompleted closes it.
        /// </summary>
        internal void CloudPullWallet(WalletInfo aWalletInfo)
        {
            if (!NetworkAvailable())
            {
                MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_networknotavailable"), null, null);
                return;
            }

            if (aWalletInfo != null && m_aWalletManager.CloudStartPullFile(aWalletInfo))
            {
                _ShowProgressDialog(aWalletInfo.WalletName, Resource.String.startactivity_cloud_pull_progresstitle);
            }
        }

        /// <summary>
        /// True when the push started; its end then comes as AsyncCompleted.
        /// </summary>
        internal bool CloudPushWallet(WalletInfo aWalletInfo)
        {
            if (!NetworkAvailable())
            {
                MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_networknotavailable"), null, null);
                return false;
            }

            if (aWalletInfo != null && m_aWalletManager.CloudStartPushFile(aWalletInfo))
            {
                 _ShowProgressDialog(aWalletInfo.WalletName, Resource.String.startactivity_cloud_push_progresstitle);
                 return true;
            }
            return false;
        }

        internal void ShowAbout()
        {
            _SetState(StartActivityState.About);
        }

        internal void Select(WalletInfo aWalletInfo)
        {
            if (aWalletInfo is KeychainInfo)
            {
                KeychainInfo aKeychainInfo = aWalletInfo as KeychainInfo;

               aKeychainInfo.Keychain.Prefetch();

                if (aKeychainInfo.Keychain.Is2FA())
                {
                    MsgBoxImpl.ShowWarning(GetString(Resource.String.startactivity_2FA), aWalletInfo.WalletName);
                    return;
                }
            }

            m_aWalletInfo = aWalletInfo;

            _SetState(StartActivityState.Login);
        }

        /// <summary>
        /// Opens the selected wallet and returns true when the caller should treat the login as
        /// done. An empty or null password counts as invalid without a try. A keychain that needs a
        /// sync starts the entry merge and shows a count dialog; its result is changed to Ok, so in
        /// Login state this returns true and the main activity starts later from _FinishMerge. A
        /// keychain that opens at once goes to _FinishMerge now.
        /// </summary>
        internal bool Login(string sPassword)
        {
            SubFileSystem.SubFileResult nResult;

            if (sPassword == "" || sPassword == null)
            {
                nResult = SubFileSystem.SubFileResult.PasswordInvalid;
            }
            else if (m_aWalletInfo is KeychainInfo)
            {
                nResult = (m_aWalletInfo as KeychainInfo).StartOpen(sPassword, WalletManager.IsOnline(false));
                // Set for an attempt that opens the keychain (now or after the sync), so
                // _FinishMerge opens the model and the async handler keeps the dialog until then.
                m_bOpenKeychainOnFinishSync = (nResult == SubFileSystem.SubFileResult.SyncNeeded || nResult == SubFileSystem.SubFileResult.Ok);
                switch(nResult)
                {
                    case SubFileSystem.SubFileResult.SyncNeeded:
                        WalletManager.CloudStartMergeKeychainEntries();
                        string sNumEntries = WalletManager.NumEntriesToSync.ToString();
                        // The text gets the number of entries to sync and the cloud's display name
                        // as its two format arguments.
                        var sShowSyncDialogString = Txt.Format("startactivity_cloud_sync_keychain_progresstitle",new object[2] { sNumEntries, WalletManager.Cloud.DisplayName});
                        _ShowProgressDialog(m_aWalletInfo.WalletName, sShowSyncDialogString);
                        nResult = SubFileSystem.SubFileResult.Ok;
                        break;
                    case SubFileSystem.SubFileResult.Ok:
                        _FinishMerge(false);
                        return nResult == SubFileSystem.SubFileResult.Ok;
                }
            }
            else
            {
                // Plain wallets open in one step; an exception shown here does not stop the result
                // switch below, which still reports the result.
                nResult = m_aWalletInfo.Open(sPassword, out System.Exception aException);
                if (aException != null)
                {
                    MsgBoxImpl.ShowError(aException.ToString());
                }
            }

            switch (nResult)
            {
                case SubFileSystem.SubFileResult.PasswordInvalid:
                    MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_wrongpassword"));
                    break;

                case SubFileSystem.SubFileResult.FileMissing:
                    MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_nosubfile"));
                    break;

                case SubFileSystem.SubFileResult.Ok:
                    // In Login state an Ok plain wallet starts the main activity here, while
                    // keychains do so in _FinishMerge. In LoginChangePassword, Ok only moves on to
                    // the new-password screen and returns false.
                    if (m_nState == StartActivityState.Login)
                    {
                        if (!(m_aWalletInfo is KeychainInfo))
                            _StartMainActivity();
                        return true;
                    }
                    else if (m_nState == StartActivityState.LoginChangePassword)
                    {
                        _SetState(StartActivityState.ChangePassword);
                    }
                    break;

                default:
                    MsgBoxImpl.ShowError(nResult.ToString());
                    break;
            }
            return false;
        }

        /// <summary>
        /// Any character that is invalid in a file name is refused before any file lookup.
        /// </summary>
        internal void SetName(string sName)
        {
            char[] aInvalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
            {
                if (sName.IndexOfAny(aInvalidFileNameChars) >= 0)
                {
                    MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_invalidfilenamechar"));
                    return;
                }
            }


            // Wallet and keychain files, and new wallets where no wallet is selected, get ".wlt"
            // added; other files keep the name as typed.
            string sFileName = (m_aWalletInfo == null || m_aWalletInfo.IsWalletOrKeychain) ? sName + ".wlt" : sName;
            switch (m_nState)
            {
                
                case StartActivityState.SetName:
                    // Creation refuses a name whose file already exists and otherwise moves on to
                    // the password screen.
                    if (m_aWalletManager.FindWallet(sFileName) != null)
                    {
                        MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_fileexists"));
                        return;
                    }

                    m_sCreateWalletName = sName;
                    _SetState(StartActivityState.Create);
                    break;

                case StartActivityState.Rename:
                    // Rename touches the file only if the name changed, then closes the wallet
                    // without expunging and returns to the list.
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

        /// <summary>
        /// In Create, a failed create shows an error and stays on the password screen; success
        /// opens the new wallet at once. In ChangePassword the wallet is closed without expunging
        /// and the list comes back whether the change worked or not.
        /// </summary>
        internal void SetPassword(string sPassword)
        {
            if (m_nState == StartActivityState.Create)
            {
                m_aWalletInfo = m_aWalletManager.CreateWallet(m_sCreateWalletName + ".wlt", sPassword, false);
                if (m_aWalletInfo != null)
                {
                    _StartMainActivity();
                }
                else
                {
                    MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_failcreatewallet"));
                }
            }
            else if (m_nState == StartActivityState.ChangePassword)
            {
                if (m_aWalletInfo.ChangePassword(sPassword))
                {
                    MsgBoxImpl.ShowInfo(TxtImpl.Get("startactivity_successchangepassword"), null, null, false);
                }
                else
                {
                    MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_failchangepassword"));
                }

                _CloseWallet(false);
                _SetState(StartActivityState.List);
            }
        }

        /// <summary>
        /// Only one dialog exists at a time: any earlier one is dismissed first. Both steps go
        /// through RunOnUiThread, so from a background thread the field is set only when the posted
        /// action runs.
        /// </summary>
        public void _ShowProgressDialog(string sCaption, string sText)
        {
            if (m_aProgressDialog != null)
            {
                _DisposeProgressDialog();
            }

            RunOnUiThread(() => { m_aProgressDialog = ProgressDialog.Show(this, sCaption, sText, true, false); });
        }

        public void _ShowProgressDialog(string sCaption, int nResID)
        {
            _ShowProgressDialog(sCaption, GetString(nResID));
        }

        /// <summary>
        /// The posted action reads the field when it runs and sets it to null, so a later
        /// _ShowProgressDialog makes a new one.
        /// </summary>
        void _DisposeProgressDialog()
        {
            if (m_aProgressDialog != null)
            {
                RunOnUiThread(delegate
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
        /// Registers for screen-off so the logout alarm can be set, empties the content area, shows
        /// the opening dialog, and launches the main activity; its result returns to _OnMainResult
        /// through OnActivityResult. m_aWalletInfo must be set.
        /// </summary>
        void _StartMainActivity()
        {
            if (m_aScreenOffBroadcastReceiver == null)
            {
                m_aScreenOffBroadcastReceiver = new ScreenOffBroadcastReceiver(this);
                var aIntentFilter = new IntentFilter(Intent.ActionScreenOff);
                RegisterReceiver(m_aScreenOffBroadcastReceiver, aIntentFilter);
            }

            _SetState(StartActivityState.Splash);
            _ShowProgressDialog(m_aWalletInfo.WalletName, Resource.String.startactivity_opening);
            Start.StartMainActivity(this, REQUESTCODE_MAINACTIVITY);
        }

        /// <summary>
        /// Virtual so subclasses can supply other fragments. The back button is enabled for exactly
        /// the states BackState can leave. Only Splash, WaitForUpload and List check it for null;
        /// the others use the button found in OnCreate.
        /// </summary>
        internal virtual BotFragment _CreateFragment(StartActivityState nState)
        {
            BotFragment aFragment = null;

            switch (nState)
            {
                case StartActivityState.Splash:
                case StartActivityState.WaitForUpload:
                    aFragment = null;
                    if (m_aBackButton != null)
                        m_aBackButton.Enabled = false;
                    break;

                case StartActivityState.List:
                    aFragment = new StartActivityListFragment(this);
                    if (m_aBackButton != null)
                        m_aBackButton.Enabled = false;
                    break;

                case StartActivityState.Login:
                case StartActivityState.LoginChangePassword:
                    aFragment = new StartActivityLoginFragment(this, nState);
                    m_aBackButton.Enabled = true;
                    break;

                case StartActivityState.SetName:
                case StartActivityState.Rename:
                    aFragment = new StartActivitySetNameFragment(this, nState);
                    m_aBackButton.Enabled = true;
                    break;

                case StartActivityState.Create:
                case StartActivityState.ChangePassword:
                    aFragment = new StartActivitySetPasswordFragment(this);
                    m_aBackButton.Enabled = true;
                    break;

                case StartActivityState.Error:
                    aFragment = new StartActivityErrorFragment();
                    m_aBackButton.Enabled = false;
                    break;

                case StartActivityState.About:
                    aFragment = new StartActivityAboutFragment();
                    m_aBackButton.Enabled = true;
                    break;
            }

            return aFragment;
        }
        
        /// <summary>
        /// Hides the spinner on every change, then replaces the content fragment, or removes it for
        /// the fragment-less Splash and WaitForUpload states, before recording the new state.
        /// </summary>
        internal void _SetState(StartActivityState nState)
        {
            BotFragment aFragment = _CreateFragment(nState);

            if (m_aProgressBar != null)
                m_aProgressBar.Visibility = ViewStates.Gone;

            if (aFragment != null)
            {
                ReplaceFragment(Resource.Id.fragContent, aFragment);
            }
            else
            {
                RemoveFragment(Resource.Id.fragContent);
            }

            m_nState = nState;
        }

        /// <summary>
        /// fExpunge is passed to Close; with no selected wallet nothing happens.
        /// </summary>
        void _CloseWallet(bool fExpunge)
        {
            if (m_aWalletInfo != null)
            {
                m_aWalletInfo.Close(fExpunge);
                m_aWalletInfo = null;
            }
        }

        /// <summary>
        /// Handles every finished cloud operation. The dialog stays while a keychain entry
        /// operation is active or a keychain still has to open. The upload wait ends here whether
        /// the push worked or not.
        /// </summary>
        void WalletManager_AsyncCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e is CloudFindAllFilesAsyncCompletedEventArgs)
            {
                ShowProgressSpinner(false);
            }


            if (!m_aWalletManager.KeychainEntryCloudOperationActive && !m_bOpenKeychainOnFinishSync)
            {
                _DisposeProgressDialog();
            }

            if (m_nState == StartActivityState.WaitForUpload)
            {
                _SetState(StartActivityState.List);
            }
        }


        void WalletManager_CloudKeychainEntriesMerged(object sender, System.EventArgs e)
        {
            _FinishMerge(true);
        }


        /// <summary>
        /// fFromAsync is true when called from the merge event; it then closes the sync dialog and
        /// reloads the list. For a pending keychain it opens the model on a worker task; the
        /// continuation runs on the caller's synchronization context, clears the flag and dismisses
        /// the dialog. The try covers only the synchronous part, and sCrashInfo collects the steps
        /// reached for the log.
        /// </summary>
        void _FinishMerge(bool fFromAsync)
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
                    var aKeychainHelper = new KeychainHelper();
                    aKeychainHelper.SetDefaultKeychainName(m_aWalletInfo.WalletName);

                    _ShowProgressDialog(m_aWalletInfo.WalletName, Resource.String.startactivity_opening);
                    sCrashInfo += "OpenKeychainOnFinishSync2::";
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        (m_aWalletInfo as KeychainInfo).OpenModel();
                    }).ContinueWith((task) =>
                    {
                        m_bOpenKeychainOnFinishSync = false;
                        sCrashInfo += "4::";
                        _DisposeProgressDialog();
                        // A keychain that did not open shows its error over the login screen. The
                        // autofill subclass answers the autofill request and finishes instead of
                        // showing the main screen.
                        if (task.IsFaulted)
                        {
                            // A faulted task wraps the OpenModel exception in an
                            // AggregateException, so the inner exception holds the message.
                            MsgBoxImpl.ShowError(task.Exception.InnerException.Message);
                        }
                        else if (this is AutofillStartActivity)
                        {
                            sCrashInfo += "AutofillStartActivity::";
                            (this as AutofillStartActivity).RespondToAutofill(null);
                            Finish();
                        }
                        else
                        {
                            sCrashInfo += "TryStartMainActivity:";
                            _StartMainActivity();
                        }
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

                }
            }
            catch (System.Exception e)
            {
                App.Singleton.Logging.SendToRemote("_FinishMerge", "Something went wrong", new Dictionary<string, string>
            {
                { "current action",  sCrashInfo.ToString()}
            }, true);
                App.Singleton.Logging.Exception(e, "StartActivity._FinishMerge failed " + sCrashInfo, true);
            }
        }


        /// <summary>
        /// Handles the result from CloudActivity in the same way as _OnWebDAVResult and removes
        /// itself, so each sign-in needs a new subscription.
        /// </summary>
        void OAuthActivity_OAuthResultEvent (object sender, OAuthResultEventArgs e)
        {
            App.Singleton.Logging.Message("StartActivity.OAuthActivity_OAuthResultEvent");

            CloudActivity.OAuthResultEvent -= OAuthActivity_OAuthResultEvent;
            if (CloudActivity.Cloud != null)
            {
                CloudActivity.OAuthResultEvent -= OAuthActivity_OAuthResultEvent;
                
            }

            App.Singleton.Logging.Message("OAuthResult = " + e.OAuthResult.ToString());
           
            switch (e.OAuthResult)
            {
                case Result.Ok:
                    m_aWalletManager.ConnectCloud(m_aTempCloud);
                    break;

                case Result.FirstUser:
                    m_aWalletManager.ConnectCloud(null);
                    break;
            }
            m_aTempCloud = null;
        }

        /// <summary>
        /// Only API 23 and later ask at run time. No new request starts while one is pending or
        /// within two seconds of the last answer.
        /// </summary>
        async Task TryToGetPermissions()
        {
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                if ((DateTime.UtcNow - m_dtLastPermissionCheck).TotalSeconds < 2 || m_fPermissionsDialogOpen)
                {
                    // only start once per two seconds
                    // too many open requests will block the app
                    return;
                }
                m_fPermissionsDialogOpen = true;
                await GetPermissionsAsync();
            }
        }

        private bool CheckPermissions()
        {

            var bReadStorageAllowed = CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted;
            var bWriteStorageAllowed = CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted;

            return (bReadStorageAllowed && bWriteStorageAllowed);
        }

        readonly string[] PermissionsGroupStorage =
        {
            Android.Manifest.Permission.ReadExternalStorage,
            Android.Manifest.Permission.WriteExternalStorage,
        };

        const int RequestStorageId = 0;

        /// <summary>
        /// With both storage permissions already granted, it clears the pending flag; otherwise the
        /// system dialog opens and OnRequestPermissionsResult clears it.
        /// </summary>
        async Task GetPermissionsAsync()
        {


            var bReadStorageAllowed = CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted;
            var bWriteStorageAllowed = CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted;
            if (bReadStorageAllowed && bWriteStorageAllowed)
            {
                m_fPermissionsDialogOpen = false;
                return;
            }
            //Finally request missing permissions
            RequestPermissions(PermissionsGroupStorage, RequestStorageId);
        }

        /// <summary>
        /// Records when the answer came, for the two-second throttle; granted or denied permissions
        /// are not checked here.
        /// </summary>
        public override async void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
            m_dtLastPermissionCheck = DateTime.UtcNow;
            m_fPermissionsDialogOpen = false;
        }

        /// <summary>
        /// Sends the screen-off broadcast to OnReceiveScreenOff; it is registered only while the
        /// main activity runs.
        /// </summary>
        class ScreenOffBroadcastReceiver : BroadcastReceiver
        {
            StartActivity                       m_aStartActivity;

            public ScreenOffBroadcastReceiver(StartActivity aStartActivity)
            {
                m_aStartActivity = aStartActivity;
            }

            public override void OnReceive(Context aContext, Intent aIntent)
            {
                m_aStartActivity.OnReceiveScreenOff(aContext, aIntent);
            }
        }

        /// <summary>
        /// Sends the screen-on broadcast to OnReceiveScreenOn; it is registered only between
        /// screen-off and screen-on.
        /// </summary>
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
    }
}
