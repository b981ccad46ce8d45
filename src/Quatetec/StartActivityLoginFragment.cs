/*
 * A login dialog for one keychain that accepts a typed password or a fingerprint. On start, when
 * fingerprint login is available, it creates the FingerprintHelper and, 200 ms later on the UI
 * thread, starts a scan only if QuatetecPasswordStore holds a password for the keychain; otherwise
 * it focuses the password field. A successful scan reads that stored password back and logs in
 * with it, just as the OK button does with the typed one. After each login, DoLogin keeps or drops
 * the stored password depending on whether the login succeeded.
 */
using Android.Content;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Util;
using Galvira.SubFS;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Timers;

namespace Quatetec
{
  // --------------------------------------------------------------------------
  internal class StartActivityLoginFragment : BotFragment, QuatetecFingerprintCallbackHandler
  {
    private StartActivity m_aStartActivity;
    private StartActivityState m_nLoginState;
    private EditText m_aPasswordEditText;
    private Button m_aCancelButton;
    private Button m_aOKButton;

    /// <summary>
    /// Created only in OnStart when fingerprint login is available, and reused on later starts.
    /// DoLogin saves or deletes stored passwords only while it is non-null.
    /// </summary>
    FingerprintHelper m_fingerprintHelper;

    public StartActivityLoginFragment(StartActivity aStartActivity, StartActivityState nLoginState)
    {
      m_aStartActivity = aStartActivity;
      m_nLoginState = nLoginState;
    }

    public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
    {
      View aView = aLayoutInflater.Inflate(Resource.Layout.startactivity_login, aViewGroup, false);

      m_aPasswordEditText = (EditText)aView.FindViewById(Resource.Id.password);
      m_aCancelButton = (Button)aView.FindViewById(Resource.Id.cancel);
      m_aOKButton = (Button)aView.FindViewById(Resource.Id.ok);

      WalletInfo aWalletInfo = m_aStartActivity.WalletInfo;
      bool bCanScanFingerprint = false;
      if (aWalletInfo != null)
      {
        TextView aTextView = (TextView)aView.FindViewById(Resource.Id.dlg_title_difference);
        aTextView.Text = String.Format(GetString(Resource.String.os_startactivity_login_dialogtitle), aWalletInfo.WalletName);
      }

      // In the change-password state the OK button shows the generic dialog OK text.
      if (m_nLoginState == StartActivityState.LoginChangePassword)
      {
        m_aOKButton.Text = GetString(Resource.String.os_dialog_ok);
      }

      m_aPasswordEditText.EditorAction += PasswordEditText_EditorAction;
      m_aCancelButton.Click += CancelButton_Click;
      m_aOKButton.Click += OKButton_Click;

      //Password
      if (m_nLoginState == StartActivityState.Login)
      {
        aWalletInfo.Check();
        bCanScanFingerprint = false;
      }

      // A numeric password keyboard when bCanScanFingerprint is true, otherwise a text password
      // keyboard.
      m_aPasswordEditText.InputType = bCanScanFingerprint
        ? Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberVariationPassword
        : Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;

      if (Build.VERSION.SdkInt < BuildVersionCodes.Honeycomb)
        m_aPasswordEditText.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;

      return aView;
    }


    public override void OnDestroyView()
    {
      // Detaches the handlers attached in OnCreateView and drops the view references, so the
      // destroyed view is not held by this fragment.
      m_aPasswordEditText.EditorAction -= PasswordEditText_EditorAction;
      m_aCancelButton.Click -= CancelButton_Click;
      m_aOKButton.Click -= OKButton_Click;

      m_aPasswordEditText = null;
      m_aCancelButton = null;
      m_aOKButton = null;
    }

    public override void OnStart()
    {
      if (FingerprintHelper.IsAvailable(m_aStartActivity))
      {
        if(m_fingerprintHelper == null)
        {
          m_fingerprintHelper = new FingerprintHelper(this, m_aStartActivity);
        }

        // The timer callback reads WalletInfo.WalletName, so WalletInfo falls back to the app's
        // current keychain when none was set.
        if (m_aStartActivity.WalletInfo == null)
        {
          if (MainBase.KeychainInfo != null)
            m_aStartActivity.WalletInfo = MainBase.KeychainInfo;
        }

        // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
        // switches to the UI thread. The handler stops the timer first, so it fires once.
        System.Timers.Timer aTimer = new System.Timers.Timer();
        aTimer.Elapsed += new ElapsedEventHandler(Timer_DeferFingerprintElapsed);
        aTimer.Interval = 200;
        aTimer.Start();
      }
      else
      {
        Bot.RequestFocus(Activity, m_aPasswordEditText);
      }
    }

    void Timer_DeferFingerprintElapsed(object sender, ElapsedEventArgs e)
    {
      (sender as System.Timers.Timer).Stop();
      Activity.RunOnUiThread(() =>
      {
        QuatetecPasswordStore aPasswordStore = new QuatetecPasswordStore(m_aStartActivity);
        // Without a stored password a scan could not log in, so the password field gets focus
        // instead.
        string password = aPasswordStore.GetCredential(m_aStartActivity.WalletInfo.WalletName);
        if (password != null)
        {
          m_fingerprintHelper.Start();
        }
        else
        {
          Bot.RequestFocus(Activity, m_aPasswordEditText);
        }
      });
    }

    public void OnFingerprintResult(FingerprintHelper.ResultCode iResult)
    {
      // Cancel and Fail change nothing, and the dialog stays open for a typed password.
      if (iResult == FingerprintHelper.ResultCode.Success)
      {

        QuatetecPasswordStore aPasswordStore = new QuatetecPasswordStore(m_aStartActivity);
        string password = aPasswordStore.GetCredential(m_aStartActivity.WalletInfo.WalletName);
        if (password != null)
        {
          DoLogin(password);
        }
      }
      else if (iResult == FingerprintHelper.ResultCode.Cancel)
      {
      }
      else if (iResult == FingerprintHelper.ResultCode.Fail)
      {
      }
      else if (iResult == FingerprintHelper.ResultCode.Error)
      {
        // Clears the stored passwords of every keychain together with their key, so fingerprint
        // login stays off until a later typed login saves a password again.
        QuatetecPasswordStore aPasswordStore = new QuatetecPasswordStore(m_aStartActivity);
        aPasswordStore.DeleteAllCredentials();

        MsgBoxImpl.ShowWarning(TxtImpl.Get("startactivity_fingerprint_biometrics_changed_message"), null, null);
      }
    }

    private void PasswordEditText_EditorAction(object sender, TextView.EditorActionEventArgs e)
    {
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
      m_aStartActivity.BackState();
    }

    private void OKButton_Click(object sender, EventArgs e)
    {
      m_aPasswordEditText.SelectAll();
      DoLogin(m_aPasswordEditText.Text);
    }

    /// <summary>
    /// Shared by the OK button and a successful fingerprint scan. Example: a correct password with
    /// fingerprint available is encrypted and stored under the keychain name; a wrong one removes
    /// any stored entry, so the next start falls back to typing.
    /// </summary>
    private void DoLogin(string sPassword)
    {
      bool bOk = m_aStartActivity.Login(sPassword);
      if (m_fingerprintHelper != null)
      {
        QuatetecPasswordStore aPasswordStore = new QuatetecPasswordStore(m_aStartActivity);
        
        if (FingerprintHelper.IsAvailable(m_aStartActivity) && bOk)
        {
          aPasswordStore.SaveCredential(m_aStartActivity.WalletInfo.WalletName, sPassword);
          CryptoObjectHelper.CreateKey();
        }
        else
        {
          aPasswordStore.DeleteCredential(m_aStartActivity.WalletInfo.WalletName);
        }
      }
    }
  }
}
