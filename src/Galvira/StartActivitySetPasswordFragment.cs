/*
 * Collects a new password twice, shows a live strength rating for the first field, and hands the
 * password to StartActivity.SetPassword when both entries match. Each text change in either field
 * re-runs the OK enable check and recomputes the strength label and LED image from
 * PasswordGenerator's rating. On OK, mismatched entries raise an error. A Weak rating raises a
 * warning whose button callback still sets the password, while any other rating sets it at once.
 * Cancel returns through BackState.
 */
using Galvira.BotUtil;
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.Annotations;
using Android.Support.V4.App;
using Android.Util;
using Galvira.Util;
using Android.Text;

namespace Galvira
{
	/// <summary>
	/// This class is used for displaying the set password device view.
	/// </summary>
	internal class StartActivitySetPasswordFragment : BotFragment
		{
		StartActivity m_aStartActivity;

		ImageView m_aPasswordStrengthImage;
		TextView m_aPasswordStrengthLabel;
		EditText m_aPasswordEditText1;
		EditText m_aPasswordEditText2;
		Button m_aCancelButton;
		Button m_aOKButton;


		public StartActivitySetPasswordFragment (StartActivity aStartActivity)
			{
			m_aStartActivity = aStartActivity;
			}


		public override View OnCreateView (LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
			{
			View aView = aLayoutInflater.Inflate (Resource.Layout.StartActivitySetPasswordFragment, aViewGroup, false);

			// create references
			m_aPasswordStrengthImage = (ImageView)aView.FindViewById (Resource.Id.passwordStrengthImageView);
			m_aPasswordStrengthLabel = (TextView)aView.FindViewById (Resource.Id.passwordStrengthTextView);
			m_aPasswordEditText1 = (EditText)aView.FindViewById (Resource.Id.PasswordEditText);
			m_aPasswordEditText2 = (EditText)aView.FindViewById (Resource.Id.Password2EditText);
			m_aCancelButton = (Button)aView.FindViewById (Resource.Id.CancelButton);
			m_aOKButton = (Button)aView.FindViewById (Resource.Id.OKButton);

			// Both fields share one handler, so the enable check sees the latest pair of lengths
			// whichever field changed.
			m_aPasswordEditText1.TextChanged += PasswordEditText_TextChanged;
			m_aPasswordEditText2.TextChanged += PasswordEditText_TextChanged;
			m_aPasswordEditText2.EditorAction += PasswordEditText2_EditorAction;
			m_aCancelButton.Click += CancelButton_Click;
			m_aOKButton.Click += OKButton_Click;

			// Sets the initial OK state before any typing; with both fields empty the lengths
			// match, so OK starts enabled.
			_CreateAcceptable ();
			return aView;
			}


		public override void OnDestroyView ()
			{
			m_aPasswordEditText1.TextChanged -= PasswordEditText_TextChanged;
			m_aPasswordEditText2.TextChanged -= PasswordEditText_TextChanged;
			m_aPasswordEditText2.EditorAction -= PasswordEditText2_EditorAction;
			m_aCancelButton.Click -= CancelButton_Click;
			m_aOKButton.Click -= OKButton_Click;

			m_aPasswordStrengthImage = null;
			m_aPasswordStrengthLabel = null;
			m_aPasswordEditText1 = null;
			m_aPasswordEditText2 = null;
			m_aCancelButton = null;
			m_aOKButton = null;
			}


		public override void OnStart ()
			{
			Bot.RequestFocus (Activity, m_aPasswordEditText1);
			}


		private void PasswordEditText_TextChanged (object sender, EventArgs e)
			{
			_CreateAcceptable ();
			// Strength always reflects only the first field; the second is only compared when OK
			// is pressed.
			_UpdateSecurityIndication (m_aPasswordEditText1.Text);
			}


		/// <summary>
		/// The keyboard action in the second field runs the OK logic directly, regardless of the
		/// button's Enabled state, and marks the event handled.
		/// </summary>
		private void PasswordEditText2_EditorAction (object aSender, TextView.EditorActionEventArgs e)
			{
			OKButton_Click (m_aOKButton, EventArgs.Empty);	// simulate OKButton press
			e.Handled = true;
			}


		private void CancelButton_Click (object sender, EventArgs e)
			{
			m_aStartActivity.BackState ();
			}


		private void OKButton_Click (object sender, EventArgs e)
			{
			string sPassword = m_aPasswordEditText1.Text;
			string sPassword2 = m_aPasswordEditText2.Text;
			// The contents must match exactly; on a mismatch nothing is set and an error is shown
			// below.
			if (sPassword == sPassword2)
				{
				int nStrength = PasswordGenerator.GetStrength (sPassword, 0);
				var nRating = PasswordGenerator.GetRating (nStrength);
				// A Weak rating does not block the password: SetPassword runs only from the
				// warning's button callback, after the user responds.
				if (nRating == PasswordRating.Weak)	// ===> too weak
					{
					MsgBox.ShowWarning (Resource.String.passwordTooWeakMessage, GetString (Resource.String.passwordStrengthWeakLabel), delegate (object a, Android.Content.DialogClickEventArgs b) {
						m_aStartActivity.SetPassword (sPassword);
						}, false);
					}
				else
					{
					m_aStartActivity.SetPassword (sPassword);
					}

				return;
				}

			MsgBox.ShowError (Resource.String.passwordsNotIdenticalMessage);
			}


		private bool _CreateAcceptable ()
			{
			// Only the lengths are compared here, so "abc" and "xyz" enable OK; the content check
			// happens in OKButton_Click.
			bool fAcceptable = (m_aPasswordEditText1.Length () == m_aPasswordEditText2.Length ());
			m_aOKButton.Enabled = fAcceptable;

			return fAcceptable;
			}


		private void _UpdateSecurityIndication (string sPassword)
			{
			string sSecurityText = null;
			int nSecurityImage = 0;
			// An empty first field shows the neutral prompt label with the red LED instead of a
			// rating.
			if (sPassword !=null && sPassword != "")
				{
				int nStrength = PasswordGenerator.GetStrength (sPassword, 0);
				var nRating = PasswordGenerator.GetRating (nStrength);

				sSecurityText = _GetSecurityIndicationText (nRating);
				nSecurityImage = _GetSecurityIndicationImage (nRating);
				}
			else
				{
				sSecurityText = GetString (Resource.String.passwordStrengthTextViewLabel);
				nSecurityImage = Resource.Drawable.stgLEDRed;
				}

			m_aPasswordStrengthLabel.Text = sSecurityText;
			m_aPasswordStrengthImage.SetImageResource (nSecurityImage);
			}


		/// <summary>
		/// None and Weak share the weak label; each other rating has its own string resource.
		/// </summary>
		private string _GetSecurityIndicationText (PasswordRating nRating)
			{
			int nText = 0;
			switch (nRating)
				{
				case PasswordRating.None:
				case PasswordRating.Weak:
					nText = Resource.String.passwordStrengthWeakLabel;
					break;

				case PasswordRating.Medium:
					nText = Resource.String.passwordStrengthMediumLabel;
					break;

				case PasswordRating.Strong:
					nText = Resource.String.passwordStrengthStrongLabel;
					break;

				case PasswordRating.VeryStrong:
					nText = Resource.String.passwordStrengthVeryStrongLabel;
					break;
				}

			return GetString (nText);
			}


		/// <summary>
		/// Same mapping as the label: None and Weak show red, Medium orange, Strong yellow-green
		/// and VeryStrong green.
		/// </summary>
		private int _GetSecurityIndicationImage (PasswordRating nRating)
			{
			int nImage = -1;
			switch (nRating)
				{
				case PasswordRating.None:
				case PasswordRating.Weak:
					nImage = Resource.Drawable.stgLEDRed;
					break;

				case PasswordRating.Medium:
					nImage = Resource.Drawable.stgLEDOrange;
					break;

				case PasswordRating.Strong:
					nImage = Resource.Drawable.stgLEDYellowGreen;
					break;

				case PasswordRating.VeryStrong:
					nImage = Resource.Drawable.stgLEDGreen;
					break;
				}

			return nImage;
			}
		}
	}
