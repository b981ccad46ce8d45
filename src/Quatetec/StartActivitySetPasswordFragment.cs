/*
 * Collects a new password for StartActivity using two entry fields, a live strength indicator, and
 * OK and Cancel buttons. Typing in either field enables OK when the two lengths match, and
 * refreshes the strength label and image from the first field. On OK, the two texts are compared.
 * A mismatch shows an error. A match is rated through PasswordGenerator and handed to
 * StartActivity.SetPassword, either directly or, when the rating is weak, only after the user
 * accepts a warning. Handlers attached in OnCreateView are detached in OnDestroyView, where the
 * widget fields are also cleared.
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
  internal class StartActivitySetPasswordFragment : BotFragment
  {
    private StartActivity m_aStartActivity;
    /// <summary>
    /// The indicator image and label are written only by _UpdateSecurityIndication.
    /// </summary>
    private ImageView m_aPasswordStrengthImage;
    private TextView m_aPasswordStrengthLabel;
    private EditText m_aPasswordEditText1;
    private EditText m_aPasswordEditText2;
    private Button m_aCancelButton;
    private Button m_aOKButton;

    public StartActivitySetPasswordFragment(StartActivity aStartActivity)
    {
      m_aStartActivity = aStartActivity;
    }

    public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
    {
      View aView = aLayoutInflater.Inflate(Resource.Layout.startactivity_setpassword, aViewGroup, false);

      m_aPasswordStrengthImage = (ImageView)aView.FindViewById(Resource.Id.password_strength_indicator);
      m_aPasswordStrengthLabel = (TextView)aView.FindViewById(Resource.Id.password_strength_text);
      m_aPasswordEditText1 = (EditText)aView.FindViewById(Resource.Id.password1);
      m_aPasswordEditText2 = (EditText)aView.FindViewById(Resource.Id.password2);
      m_aCancelButton = (Button)aView.FindViewById(Resource.Id.cancel);
      m_aOKButton = (Button)aView.FindViewById(Resource.Id.ok);

      m_aPasswordEditText1.TextChanged += PasswordEditText_TextChanged;
      m_aPasswordEditText2.TextChanged += PasswordEditText_TextChanged;
      // Only the second field's keyboard action submits; the first field keeps its default editor
      // action.
      m_aPasswordEditText2.EditorAction += PasswordEditText2_EditorAction;
      m_aCancelButton.Click += CancelButton_Click;
      m_aOKButton.Click += OKButton_Click;

      // This sets OK's initial state; the strength indicator keeps the layout's initial content
      // until the first text change.
      _CreateAcceptable();
      return aView;
    }

    public override void OnDestroyView()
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

    public override void OnStart()
    {
      // The focus goes to the first field on every start.
      Bot.RequestFocus(Activity, m_aPasswordEditText1);
    }

    private void PasswordEditText_TextChanged(object sender, EventArgs e)
    {
      _CreateAcceptable();
      // Strength is shown for the first field only; the second field serves only as confirmation.
      _UpdateSecurityIndication(m_aPasswordEditText1.Text);
    }

    private void PasswordEditText2_EditorAction(object aSender, TextView.EditorActionEventArgs e)
    {
      // This submits even while OK is disabled. For example, "abc" and "ab" still reach
      // OKButton_Click, which then shows the mismatch error.
      OKButton_Click(m_aOKButton, EventArgs.Empty);
      e.Handled = true;
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
      m_aStartActivity.BackState();
    }

    private void OKButton_Click(object sender, EventArgs e)
    {
      string sPassword = m_aPasswordEditText1.Text;
      string sPassword2 = m_aPasswordEditText2.Text;
      // Only exact equality counts as a match; the length check that enables OK can pass for
      // different passwords of the same length.
      if (sPassword == sPassword2)
      {
        // Two empty fields also reach this point, with an empty password.
        int nStrength = PasswordGenerator.GetStrength(sPassword);
        PasswordRating nPasswordRating = PasswordGenerator.GetRating(nStrength);
        // Only Weak triggers the warning; every other rating, None included, sets the password at
        // once.
        if (nPasswordRating == PasswordRating.Weak)
        {
          // A weak password is still accepted after the user confirms the warning; SetPassword
          // runs from the callback.
          MsgBoxImpl.ShowWarning(TxtImpl.Get("startactivity_weakpassword"), TxtImpl.Get("startactivity_passwordratingweak"),
            () => { m_aStartActivity.SetPassword(sPassword); }, null);
        }
        else
        {
          m_aStartActivity.SetPassword(sPassword);
        }
      }
      else
      {
        // The error leaves both fields as they are, so the user can correct either one.
        MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_passwordmismatch"), null, null);
      }
    }

    private bool _CreateAcceptable()
    {
      // Only the lengths are compared, so two empty fields also enable OK.
      bool bAcceptable = m_aPasswordEditText1.Length() == m_aPasswordEditText2.Length();
      m_aOKButton.Enabled = bAcceptable;
      return bAcceptable;
    }

    private void _UpdateSecurityIndication(string sPassword)
    {
      string sText;
      int nImageResource;
      // An empty or null first field shows the question-mark image and the "no password" text
      // instead of a rating.
      if (sPassword != null && sPassword != "")
      {
        int nStrength = PasswordGenerator.GetStrength(sPassword);
        PasswordRating nRating = PasswordGenerator.GetRating(nStrength);
        sText = _GetSecurityIndicationText(nRating);
        nImageResource = _GetSecurityIndicationImage(nRating);
      }
      else
      {
        sText = GetString(Resource.String.startactivity_nopassword);
        nImageResource = Resource.Drawable.ic_setpassword_questionmark;
      }
      m_aPasswordStrengthLabel.Text = sText;
      m_aPasswordStrengthImage.SetImageResource(nImageResource);
    }

    private string _GetSecurityIndicationText(PasswordRating nRating)
    {
      // A rating outside the listed cases leaves id 0 for GetString.
      int nStringId = 0;
      // This mapping and the one in _GetSecurityIndicationImage list the same ratings, so the
      // label and the colour agree: None and Weak are red, Medium is orange, Good is yellow and
      // Perfect is green.
      switch (nRating)
      {
        case PasswordRating.None:
        case PasswordRating.Weak:
          nStringId = Resource.String.startactivity_passwordratingweak;
          break;

        case PasswordRating.Medium:
          nStringId = Resource.String.startactivity_passwordratingmedium;
          break;

        case PasswordRating.Good:
          nStringId = Resource.String.startactivity_passwordratinggood;
          break;

        case PasswordRating.Perfect:
          nStringId = Resource.String.startactivity_passwordratingperfect;
          break;
      }
      return GetString(nStringId);
    }

    private int _GetSecurityIndicationImage(PasswordRating nRating)
    {
      // A rating outside the listed cases returns -1 as the image resource.
      int nResourceId = -1;
      // This matches _GetSecurityIndicationText case for case; a rating added in one switch but
      // not the other would leave the image and label out of step.
      switch (nRating)
      {
        case PasswordRating.None:
        case PasswordRating.Weak:
          nResourceId = Resource.Drawable.ic_setpassword_red;
          break;

        case PasswordRating.Medium:
          nResourceId = Resource.Drawable.ic_setpassword_orange;
          break;

        case PasswordRating.Good:
          nResourceId = Resource.Drawable.ic_setpassword_yellow;
          break;

        case PasswordRating.Perfect:
          nResourceId = Resource.Drawable.ic_setpassword_green;
          break;
      }
      return nResourceId;
    }
  }
}
