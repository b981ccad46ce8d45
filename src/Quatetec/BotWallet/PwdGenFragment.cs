/*
 * Builds a password-generator form: an edit field with a generate button, a length seek bar with
 * its label, a strength icon and text, and a charset mode spinner. The constructor clamps the
 * length limits from an optional schema field and picks the starting length from the old password.
 * OnFormCreate lays out the controls and generates a password only when there is no old one. The
 * seek bar stores length minus the minimum, and the PasswordLength property converts both ways.
 * Each generation updates the strength text and icon before filling the field, and OnFormReadOut
 * can copy the result to the clipboard.
 */
using System;
using System.Collections.Generic;

using Quatetec.Forms;
using Quatetec.BotUtil;
using Quatetec.Util;
using Quatetec.BranoRel.Model;

using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Text;

namespace Quatetec.BotWallet
{
    /// <summary>
    /// The controls are created in OnFormCreate, so Password and PasswordLength cannot be read
    /// before it runs.
    /// </summary>
    class PwdGenFragment : FormFragment
    {
        #region Member Vars

        FormItemTextController m_aPwdEditTextCtrl;
        TextView m_aTxtSeekBarValue;
        FormItemSeekBarController m_aPwdLengthController;
        TextView m_aTxtPwdStrength;
        FormItemSpinnerController m_aSpinnerController;
        ImageView m_aPwdStrengthImg;

        const int MINLENGTH = 1;
        const int MAXLENGTH = 48;
        /// <summary>
        /// Charset from the schema field; when set it replaces the mode charsets and locks the
        /// spinner.
        /// </summary>
        string m_sCharset;
        string m_sOldText;
        /// <summary>
        /// Starting length for the seek bar and its label; 8 unless the old password or the limits
        /// change it.
        /// </summary>
        int m_nLabelPwdLength = 8;
        /// <summary>
        /// Read only in OnFormReadOut.
        /// </summary>
        bool m_fCopyToClipboard;
        int m_nMinLength = MINLENGTH;
        int m_nMaxLength = MAXLENGTH;

        #endregion // Member Vars


        #region Constructors

        /// <summary>
        /// The clamp order matters: min is raised to 1, max is cut to 48 (a max of 0 means no limit),
        /// then min is capped at max. Example: a schema with 0..60 becomes 1..48. A schema with
        /// 50..60 becomes 48..48.
        /// </summary>
        public PwdGenFragment(bool fCopyToClipboard = false, WalletSchemaField aField = null, string sOldText = "")
            : base(Resource.Layout.pwdgen_fragment)
        {
            // Get password parameters from pattern item or use defaults below if not given
            if (aField != null)
            {
                // These replace the defaults only when a field is given; without one the range
                // stays 1 to 48 and the charset stays null.
                m_nMinLength = aField.MinLength;
                m_nMaxLength = aField.MaxLength;
                m_sCharset = aField.Charset;

                if (m_nMinLength < MINLENGTH)
                {
                    m_nMinLength = MINLENGTH;
                }

                if (m_nMaxLength > MAXLENGTH || m_nMaxLength < MINLENGTH)
                {
                    m_nMaxLength = MAXLENGTH;
                }

                if (m_nMinLength > m_nMaxLength)
                {
                    m_nMinLength = m_nMaxLength;
                }
            }

            m_sOldText = sOldText;

            // Label seekbar with length of old pwd
            if (!string.IsNullOrEmpty(m_sOldText))
            {
                m_nLabelPwdLength = m_sOldText.Length;
            }

            // The starting length is clamped to the final range: a 60-character old password with
            // limits 1..48 starts at 48, and an empty old password with limits 10..20 raises the
            // default 8 to 10.
            if (m_nLabelPwdLength > m_nMaxLength)
            {
                m_nLabelPwdLength = m_nMaxLength;
            }

            if (m_nLabelPwdLength < m_nMinLength)
            {
                m_nLabelPwdLength = m_nMinLength;
            }

            // Copy/GenOnly
            m_fCopyToClipboard = fCopyToClipboard;
        }

        #endregion // Constructors


        #region Fragment Overridables

        protected override void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout)
        {
            FormAddLabel(Resource.String.pwdgenfragment_password_label, 8);

            // Starts a row holding the edit field and a 48 dp generate button.
            FormBeginRow(new int[] { 0, Bot.ScaleDP(Activity, 48) });

            m_aPwdEditTextCtrl = FormAddEditText(Android.Text.InputTypes.Null, false);
            // The old password is preselected so typing replaces it.
            m_aPwdEditTextCtrl.Text = m_sOldText;
            m_aPwdEditTextCtrl.EditText.SelectAll();

            // Built in code as a 48 by 48 dp button, centered vertically, with a transparent
            // background.
            ImageButton aGenButton = new ImageButton(Activity);
            LinearLayout.LayoutParams aImageButtonLayout = new LinearLayout.LayoutParams(Bot.ScaleDP(Activity, 48), Bot.ScaleDP(Activity, 48));
            aImageButtonLayout.Gravity = GravityFlags.CenterVertical;
            aGenButton.LayoutParameters = aImageButtonLayout;
            aGenButton.SetImageResource(Resource.Drawable.settings);
            aGenButton.SetScaleType(ImageView.ScaleType.Center);
            aGenButton.SetBackgroundResource(Resource.Drawable.widget_imagebutton); // Transparent
            aGenButton.Click += GenButton_Clicked;
            FormAddView(aGenButton);


            // Formatted with the starting length here, since the initial seek bar value set below
            // does not update the label.
            m_aTxtSeekBarValue = FormAddLabel(string.Format(GetString(Resource.String.pwdgenfragment_description), m_nLabelPwdLength.ToString()), 8);
            // The seek bar spans only the gap between the limits: limits 1..48 give a maximum of
            // 47, and a value of 7 means length 8.
            int nSeekBarMax = m_nMaxLength - m_nMinLength;
            m_aPwdLengthController = FormAddSeekBar(nSeekBarMax, MINLENGTH);
            // Set before ValueChanged is subscribed, so this value does not pass through
            // PwdLengthSeekBar_ValueChanged.
            PasswordLength = m_nLabelPwdLength;
            m_aPwdLengthController.ValueChanged += PwdLengthSeekBar_ValueChanged;


            // Password Strength Indicator
            // PasswordStrengthLayout -->
            m_aPwdStrengthImg = new ImageView(Activity);
            LinearLayout.LayoutParams aPwdStrengthLayout = new LinearLayout.LayoutParams(Bot.ScaleDP(Activity, 48), Bot.ScaleDP(Activity, 48));
            aPwdStrengthLayout.Gravity = GravityFlags.CenterVertical;
            m_aPwdStrengthImg.LayoutParameters = aImageButtonLayout;
            m_aPwdStrengthImg.SetScaleType(ImageView.ScaleType.Center);
            m_aPwdStrengthImg.SetBackgroundResource(Resource.Drawable.widget_imagebutton); // Transparent
            // The strength text first rates the old password; for a new record it is replaced when
            // a password is generated at the end of OnFormCreate.
            int nOldPwdStrength = PasswordGenerator.GetStrength(m_sOldText);

            m_aTxtPwdStrength = new TextView(Activity);
            LinearLayout.LayoutParams aTxtPwdStrengthLayout = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            aTxtPwdStrengthLayout.Gravity = GravityFlags.CenterVertical;
            m_aTxtPwdStrength.LayoutParameters = aTxtPwdStrengthLayout;
            m_aTxtPwdStrength.TextSize = 18;
            m_aTxtPwdStrength.Text = String.Format(GetString(Resource.String.globals_WithoutSpecialChar_PasswordStrength), nOldPwdStrength);
            // --  PasswordStrengthLayout
            LinearLayout aPasswordStrengthLayout = new LinearLayout(Activity);
            aPasswordStrengthLayout.LayoutParameters = this.FormCreateLayoutParams();
            aPasswordStrengthLayout.Orientation = Orientation.Horizontal;
            aPasswordStrengthLayout.AddView(m_aPwdStrengthImg);
            aPasswordStrengthLayout.AddView(m_aTxtPwdStrength);
            // Icon and strength text share one horizontal row, added straight to the form layout
            // rather than through the Form helpers.
            aFormLayout.AddView(aPasswordStrengthLayout);
            // <-- PasswordStrengthLayout


            VMargin = 12;

            // Character Set
            m_aSpinnerController = FormAddSpinner(Resource.Array.pwdgenfragment_chimodeitems);
            m_aSpinnerController.Mandatory = true;

            // When the schema field supplies a charset, the mode is fixed to Normal, the spinner is
            // locked and passwords come from that charset. Otherwise it defaults to HumanReadable.
            if (string.IsNullOrEmpty(m_sCharset))
            {
                // The spinner index equals the PasswordMode value, so the items in
                // pwdgenfragment_chimodeitems must follow the enum's order for _GetMode to read
                // them back.
                m_aSpinnerController.SelectedIndex = ((int)PasswordMode.HumanReadable);
            }
            else
            {
                m_aSpinnerController.SelectedIndex = ((int)PasswordMode.Normal);
                m_aSpinnerController.Enabled = false;
            }
            // Margin returns to 4 after being raised to 12 for the spinner.
            VMargin = 4;


            // Set Initial Icon:
            _UpdatePasswordStrengthImageView(m_sOldText);

            // Only generate new password if no old password is given (i.e. new wallet record)
            if (string.IsNullOrEmpty(m_sOldText))
            {
                // Generation needs the seek bar and spinner built above, which is why it comes
                // last.
                _GeneratePassword();
            }
        }
        #endregion // Fragment Overridables


        #region Properties

        /// <summary>
        /// Returns whatever the edit field holds, including changes typed after generation.
        /// </summary>
        internal string Password
        {
            get
            {
                return m_aPwdEditTextCtrl.Text;
            }
        }
        #endregion // Properties


        #region Event Handlers

        void PwdLengthSeekBar_ValueChanged(object sender, EventArgs e)
        {
            // Only the label changes; a new password is made only when the generate button is
            // pressed.
            m_aTxtSeekBarValue.Text = String.Format(GetString(Resource.String.pwdgenfragment_description), PasswordLength.ToString());
        }


        void GenButton_Clicked(object sender, EventArgs e)
        {
            _GeneratePassword();
        }
        #endregion // Event Handlers


        #region Private Methods

        void _GeneratePassword()
        {
            string sPassword;

            // HumanReadable uses the text generator. All other modes draw from the field's charset,
            // or else from the charset of the selected mode.
            PasswordMode aMode = _GetMode();

            if (aMode == PasswordMode.HumanReadable)
            { 
                sPassword = PasswordGenerator.GenerateText(PasswordLength);
            }
            else
            {
                sPassword = PasswordGenerator.Generate(PasswordLength, string.IsNullOrEmpty(m_sCharset) ? PasswordGenerator.GetCharset(_GetMode()) : m_sCharset);
            }

            // Strength text and icon are computed from the new password before it goes into the
            // field.
            m_aTxtPwdStrength.Text = String.Format(GetString(Resource.String.globals_WithoutSpecialChar_PasswordStrength), PasswordGenerator.GetStrength(sPassword));

            _UpdatePasswordStrengthImageView(sPassword);

            // Set password
            m_aPwdEditTextCtrl.Text = sPassword;
            // Select all text in Pwd field, so user can just hope over and delete it if not satisfied with generated password
            m_aPwdEditTextCtrl.EditText.SelectAll();
        }



        PasswordMode _GetMode()
        {
            PasswordMode aMode;
            // Maps the spinner index back to a mode; any index with no matching case falls back to
            // HumanReadable.
            switch (m_aSpinnerController.SelectedIndex)
            {
                case (int)PasswordMode.Normal:
                    aMode = PasswordMode.Normal;
                    break;

                case (int)PasswordMode.UpperLower:
                    aMode = PasswordMode.UpperLower;
                    break;

                case (int)PasswordMode.UpperLowerDigit:
                    aMode = PasswordMode.UpperLowerDigit;
                    break;

                case (int)PasswordMode.HumanReadable:
                    aMode = PasswordMode.HumanReadable;
                    break;

                default:
                    aMode = PasswordMode.HumanReadable;
                    break;
            }

            return aMode;
        }

        

        void _UpdatePasswordStrengthImageView(string sPassword)
        {
            // Null is turned into an empty string before it is rated.
            sPassword = (sPassword == null ? string.Empty : sPassword);

            int nPwdStrength = PasswordGenerator.GetStrength(sPassword);
            PasswordRating aRating = PasswordGenerator.GetRating(nPwdStrength);
            int nImageRsc = _GetSecurityImage(aRating);

            m_aPwdStrengthImg.SetImageResource(nImageRsc);
        }


        int _GetSecurityImage(PasswordRating nRating)
        {
            // A rating with no case below leaves -1 as the result.
            int nImageRsc = -1;

            switch (nRating)
            {
                case PasswordRating.Insecure:
                case PasswordRating.Lousy:
                    nImageRsc = Resource.Drawable.security_bad;
                    break;

                case PasswordRating.Good:
                    nImageRsc = Resource.Drawable.security_good;
                    break;

                case PasswordRating.Solid:
                    nImageRsc = Resource.Drawable.security_great;
                    break;

                case PasswordRating.Strong:
                    nImageRsc = Resource.Drawable.security_ok;
                    break;

            }

            return nImageRsc;
        }


        #endregion // Private Methods


        /// <summary>
        /// The seek bar stores the offset from the minimum length: with a minimum of 4, a bar value
        /// of 0 means length 4, and setting length 12 stores 8.
        /// </summary>
        int PasswordLength
        {
            get
            {
                return m_aPwdLengthController.Value + m_nMinLength;
            }
            set
            {
                m_aPwdLengthController.Value = value - m_nMinLength;
            }
        }


        #region Fragment Callbacks

        protected override void OnFormFillIn(List<FormItemController> vFormItems)
        {
        }


        /// <summary>
        /// Acts only when the constructor's copy flag is set; it puts the edit field's current
        /// text, generated or typed, on the clipboard through the legacy Text property and shows a
        /// toast.
        /// </summary>
        protected override void OnFormReadOut(List<FormItemController> vFormItems)
        {
            // Copy generated password to clipboard
            if (m_fCopyToClipboard)
            {
                // Add to clipboard
                Android.Text.ClipboardManager clipboard = (Android.Text.ClipboardManager)Activity.GetSystemService(Android.Content.Context.ClipboardService);
                clipboard.Text = m_aPwdEditTextCtrl.Text;
                Toast.MakeText(Activity.ApplicationContext, GetString(Resource.String.pwdgenfragment_clipboard_completed), ToastLength.Short).Show();
            }
        }


        /// <summary>
        /// The form accepts any content, including an empty password.
        /// </summary>
        protected override bool OnFormAcceptable(List<FormItemController> vFormItems)
        {
            return true;
        }


        protected override void OnFormEnable(List<FormItemController> vFormItems, bool fEnable)
        {
        }
        #endregion // Fragment Callbacks
    }
}
