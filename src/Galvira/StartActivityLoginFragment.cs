/*
 * Shows a password entry for the current wallet and logs in through StartActivity, either with the
 * typed text or with a password stored for fingerprint unlock. OnCreateView builds the view and
 * wires the handlers. OnStart starts fingerprint listening when a stored credential exists. Both
 * the OK button and a successful fingerprint result end in DoLogin, which updates the per-wallet
 * credential store to match the outcome: a successful login saves the password and a failed one
 * deletes it.
 */
using Galvira.SubFileSystem;
using Galvira.BotUtil;
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Text.Method;
using Android.Text;
using Quatetec;
using Android.App;
using Galvira.Util;
using Android.Content;
using Android.Support.V4.Content;
using Android.Hardware.Fingerprints;
using Galvira.AppBase;
using Android.Support.V7.App;

namespace Galvira
{
	/// <summary>
	/// This class is used for displaying the login and changepassword device views.
	/// </summary>
	class StartActivityLoginFragment : BotFragment, QuatetecFingerprintCallbackHandler
	{
		StartActivity m_aStartActivity;
		/// <summary>
		/// Login or LoginChangePassword; decides the OK label and whether the wallet header is
		/// checked when the view is created.
		/// </summary>
		StartActivityState m_nLoginState;

		EditText m_aPasswordEditText;
		Button m_aCancelButton;
		Button m_aOKButton;

		FingerprintHelper m_fingerprintHelper;

		/// <summary>
		/// Called by the fingerprint helper. Success looks up the password stored under the wallet
		/// name and logs in with it, and does nothing if none is stored. Error wipes every stored
		/// credential, so the next start needs a typed password again.
		/// </summary>
		public void OnFingerprintResult (FingerprintHelper.ResultCode iResult)
			{
			if (iResult == FingerprintHelper.ResultCode.Success)
				{
				var pw = new QuatetecPasswordStore (m_aStartActivity);
				string sPassword = pw.GetCredential (m_aStartActivity.WalletInfo.WalletName);
				if (sPassword != null)
					{
					DoLogin (sPassword);
					}
				}
			else if (iResult == FingerprintHelper.ResultCode.Error)
				{
				var pw = new QuatetecPasswordStore (m_aStartActivity);
				pw.DeleteAllCredentials ();
				MsgBox.ShowWarning (Resource.String.cfpinvalidatedPasswordMessage, null, ((a, b) => {
					}), true);
				}
			}


		public StartActivityLoginFragment (StartActivity aStartActivity, StartActivityState nLoginState)
			{
			m_aStartActivity = aStartActivity;
			m_nLoginState = nLoginState;
			}


		public override View OnCreateView (LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
			{
			View aView = aLayoutInflater.Inflate (Resource.Layout.StartActivityLoginFragment, aViewGroup, false);

			// create references
			m_aPasswordEditText = (EditText)aView.FindViewById (Resource.Id.PasswordEditText);
			m_aCancelButton = (Button)aView.FindViewById (Resource.Id.CancelButton);
			m_aOKButton = (Button)aView.FindViewById (Resource.Id.OKButton);

			// show title subtext
			var aWalletInfo = m_aStartActivity.WalletInfo;
			bool fShowPassword = false;
			if (aWalletInfo != null)
				{
				TextView aTitleSubTextView = (TextView)aView.FindViewById (Resource.Id.loginTitleSubTextView);
				aTitleSubTextView.Text = string.Format (GetString (Resource.String.loginTitleSubTextString), aWalletInfo.WalletName);
				}

			// In the change-password state, OK carries the set-password label instead of the
			// layout's default.
			if (m_nLoginState == StartActivityState.LoginChangePassword)
				{
				m_aOKButton.Text = GetString (Resource.String.setPasswordOKButtonLabel);
				}

			m_aPasswordEditText.EditorAction += PasswordEditText_EditorAction;
			m_aCancelButton.Click += CancelButton_Click;
			m_aOKButton.Click += OKButton_Click;

			if (m_nLoginState == StartActivityState.Login)
				{
				 aWalletInfo.Check ();
				fShowPassword = false;
				}

			m_aPasswordEditText.InputType = fShowPassword ? (InputTypes.ClassText | InputTypes.TextVariationVisiblePassword) : (InputTypes.ClassText | InputTypes.TextVariationPassword);
			// Devices below Honeycomb also get the password transformation applied directly, so
			// the characters stay masked.
			if (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Honeycomb)
				{
				m_aPasswordEditText.TransformationMethod = PasswordTransformationMethod.Instance;
				}

			return aView;
			}


		/// <summary>
		/// Detaches the handlers and drops the widget references; OnCreateView sets them again if
		/// the view is rebuilt.
		/// </summary>
		public override void OnDestroyView ()
			{
			m_aPasswordEditText.EditorAction -= PasswordEditText_EditorAction;
			m_aCancelButton.Click -= CancelButton_Click;
			m_aOKButton.Click -= OKButton_Click;

			m_aPasswordEditText = null;
			m_aCancelButton = null;
			m_aOKButton = null;
			}


		public void OnFingerprintResult (int i)
			{
			int j=0;
			}


		public override void OnStart ()
			{
			Bot.RequestFocus (Activity, m_aPasswordEditText);

			if (FingerprintHelper.IsAvailable (m_aStartActivity))
				{
				if (m_fingerprintHelper == null)
					{
					m_fingerprintHelper = new FingerprintHelper (this,m_aStartActivity);
					}
				// Without a selected wallet, the keychain entry from Main is used, so the
				// credential lookup below has a wallet name.
				if (m_aStartActivity.WalletInfo == null && Main.KeychainInfo != null)
					{
					m_aStartActivity.WalletInfo = Main.KeychainInfo;
					}
				// Check to see if fingerprint is setup in app.
				var pw = new QuatetecPasswordStore (m_aStartActivity);
				string sPassword = pw.GetCredential (m_aStartActivity.WalletInfo.WalletName);
				if (sPassword != null)	// ===> app creds are setup for fingerprint
					{
					// If the helper cannot start listening, all stored credentials are treated as
					// invalid: they are deleted and the user is warned.
					if (!m_fingerprintHelper.Start ())
						{
						pw.DeleteAllCredentials ();
						MsgBox.ShowWarning (Resource.String.cfpinvalidatedPasswordMessage, null, ((a, b) => {
							}),true);
						}
					}
				}

			}


		private void PasswordEditText_EditorAction (object sender, TextView.EditorActionEventArgs e)
			{
			}


		private void CancelButton_Click (object sender, EventArgs e)
			{
			m_aStartActivity.BackState ();
			}


		private void OKButton_Click (object sender, EventArgs e)
			{
			// Selecting the whole entry means the next keystroke replaces it if the login is
			// rejected.
			m_aPasswordEditText.SelectAll ();

			DoLogin (m_aPasswordEditText.Text);
			}

		/// <summary>
		/// Logs into the current wallet in the app using the given password
		/// </summary>
		private void DoLogin (string sPassword)
			{
			bool fOk = m_aStartActivity.Login (sPassword);

			// m_fingerprintHelper is set only in OnStart when fingerprint support exists, so a
			// login before that neither saves nor deletes credentials.
			if(m_fingerprintHelper != null)
				{
				var pw = new QuatetecPasswordStore (m_aStartActivity);
				// Example: a correct typed password is saved under the wallet name and the crypto
				// key is created. A wrong one deletes that wallet's entry, so fingerprint unlock
				// stops until the next correct typed login.
				if (FingerprintHelper.IsAvailable (m_aStartActivity) && fOk)
					{
					pw.SaveCredential (m_aStartActivity.WalletInfo.WalletName, sPassword);
					CryptoObjectHelper.CreateKey ();
					}
				else
					{
					pw.DeleteCredential (m_aStartActivity.WalletInfo.WalletName);
					}
				}
			}
		}
	}
