/*
 * Builds a password generator form with an editable password and a regenerate button, a length
 * seek bar, a strength icon with a bit count, and a mode spinner. The constructor takes the
 * allowed length range from an optional schema field and the starting length from any existing
 * password. OnFormCreate then builds the controls from those values. The seek bar stores the
 * length minus m_nMinLength, and PasswordLength converts in both directions. Each generation reads
 * the mode and length, then refreshes the strength text, the icon and the edit field. When the
 * form is read out, the password can also be copied to the clipboard.
 */
using System.Collections.Generic;

using Galvira.AppBase;
using Galvira.BotUtil;
using Galvira.Forms;
using Galvira.BranoRel.Model;
using Galvira.Util;

using Android.Content;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;

namespace Galvira.BotWallet
{
    class PwdGenFragment : FormFragment
    {
        // Instance Data
        private FormItemTextController      m_aPwdEditTextCtrl;
        private TextView                    m_aTxtSeekBarValue;
        /// <summary>
        /// The length shown and set on the seek bar at startup: 8 by default, otherwise the old
        /// password's length, clamped into the field range.
        /// </summary>
        private int                         m_nLabelPwdLength = 8;
        private FormItemSeekBarController   m_aPwdLengthController;
        private TextView                    m_aTxtPwdStrength;
        private FormItemSpinnerController   m_aSpinnerController;
        private ImageView                   m_aPwdStrengthImg;
        private const int                   MINLENGTH = 1;
        private const int                   MAXLENGTH = 48;
        private int                         m_nMinLength = MINLENGTH;
        private int                         m_nMaxLength = MAXLENGTH;
        /// <summary>
        /// Set only from a schema field. When present, it overrides the spinner's charset for every
        /// generation.
        /// </summary>
        private string                      m_sCharset;
        private string                      m_sOldText;
        /// <summary>
        /// When true, OnFormReadOut copies the final password to the clipboard.
        /// </summary>
        private bool                        m_fCopyToClipboard;

        // Constructor
        public PwdGenFragment(bool fCopyToClipboard = false, WalletSchemaField aField = null, string sOldText = "")
            : base(Resource.Layout.pwdgen_formfragment)
        {
            // Field limits are clamped into 1..48 (a max of 0 means no limit) and min is lowered to
            // max when they cross, so the seek bar range is never negative.
            if (aField != null)
            {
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
            // For example, an old password of 60 characters with a max of 48 starts the slider at
            // 48. A 2-character one with a min of 6 starts it at 6.
            if (string.IsNullOrEmpty(m_sOldText) == false)
            {
                m_nLabelPwdLength = m_sOldText.Length;
            }
            if (m_nLabelPwdLength > m_nMaxLength)
            {
                m_nLabelPwdLength = m_nMaxLength;
            }
            if (m_nLabelPwdLength < m_nMinLength)
            {
                m_nLabelPwdLength = m_nMinLength;
            }

            m_fCopyToClipboard = fCopyToClipboard;
        }

        // FormFragment
        protected override void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout)
        {
            // Password
            FormAddLabel(Resource.String.pwdgen_password, VMARGIN_LABELDEFAULT);
            FormBeginRow(new int[] { 0, Bot.ScaleDP(Activity, 48) });
            m_aPwdEditTextCtrl = FormAddEditText(InputTypes.Null, false);
            m_aPwdEditTextCtrl.Text = m_sOldText;
            // Selecting all lets the user type straight over the existing or generated password.
            m_aPwdEditTextCtrl.EditText.SelectAll();


            ImageButton                         aGenButton = new ImageButton(this.Activity);
            LinearLayout.LayoutParams           aImageLayoutParams = new LinearLayout.LayoutParams(Bot.ScaleDP(Activity, 48), Bot.ScaleDP(Activity, 48));

            aImageLayoutParams.Gravity = GravityFlags.CenterVertical;
            aGenButton.LayoutParameters = aImageLayoutParams;
            aGenButton.SetImageResource(Resource.Drawable.ic_action_refresh);
            aGenButton.SetScaleType(ImageView.ScaleType.Center);
            aGenButton.SetBackgroundResource(Resource.Drawable.formMenuBackgroundDrawable);
            aGenButton.Click += this.GenButton_Clicked;
            FormAddView(aGenButton);


            // Length
            m_aTxtSeekBarValue = FormAddLabel(string.Format(GetString(Resource.String.pwdgen_length), m_nLabelPwdLength.ToString()), VMARGIN_LABELDEFAULT);
            // The seek bar spans max minus min. For example, min 6 and max 20 give a range of 14,
            // and each position is offset by the min.
            int nLength = m_nMaxLength - m_nMinLength;
            m_aPwdLengthController = FormAddSeekBar(nLength, MINLENGTH);
            // This has to follow creation of the seek bar controller, because the setter writes
            // into it.
            this.PasswordLength = m_nLabelPwdLength;
            // Hooked after the initial value is set; the label above already shows that length.
            m_aPwdLengthController.ValueChanged += this.PwdLengthSeekBar_ValueChanged;


            // Strength
            m_aPwdStrengthImg = new ImageView(this.Activity);
            LinearLayout.LayoutParams           aLayoutParams = new LinearLayout.LayoutParams(Bot.ScaleDP(Activity, 48), Bot.ScaleDP(Activity, 48));
            aLayoutParams.Gravity = GravityFlags.CenterVertical;
            m_aPwdStrengthImg.LayoutParameters = aLayoutParams;
            m_aPwdStrengthImg.SetScaleType(ImageView.ScaleType.Center);
            m_aPwdStrengthImg.SetBackgroundResource(Resource.Drawable.formMenuBackgroundDrawable);
            // The bit count shown at first is that of the old password, which is empty for a new
            // one.
            int nStrengthBits = PasswordGenerator.GetStrength(m_sOldText);

            m_aTxtPwdStrength = new TextView(this.Activity);
            LinearLayout.LayoutParams           aTextLayoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            aTextLayoutParams.Gravity = GravityFlags.CenterVertical;
            m_aTxtPwdStrength.LayoutParameters = aTextLayoutParams;
            m_aTxtPwdStrength.TextSize = TEXTSIZE_NORMAL;
            m_aTxtPwdStrength.Text = string.Format(GetString(Resource.String.pwdGen_bits), nStrengthBits.ToString());

            LinearLayout aLayout = new LinearLayout(this.Activity);
            aLayout.LayoutParameters = FormCreateLayoutParams(int.MinValue);
            aLayout.Orientation = Android.Widget.Orientation.Horizontal;
            aLayout.AddView(m_aPwdStrengthImg);
            aLayout.AddView(m_aTxtPwdStrength);
            aFormLayout.AddView(aLayout);

            // The wider vertical margin applies to the spinner added next and is restored
            // afterwards.
            this.VMargin = 12;


            // Options
            m_aSpinnerController = FormAddSpinner(Resource.Array.pwdgen_mode);
            m_aSpinnerController.Mandatory = true;
            // With no field charset the spinner starts at index 1, which maps to Text mode. A
            // schema charset forces index 0 and locks the spinner; passwords then come from that
            // charset.
            if (string.IsNullOrEmpty(m_sCharset))
            {
                m_aSpinnerController.SelectedIndex = (int)PasswordMode.Text;
            }
            else
            {
                m_aSpinnerController.SelectedIndex = (int)PasswordMode.Digits;
                m_aSpinnerController.Enabled = false;
            }

            this.VMargin = VMARGIN_DEFAULT;

            this._UpdatePasswordStrengthImageView(m_sOldText);

            // A new entry never opens with an empty password; an existing one is kept until the
            // user asks for a new one.
            if (string.IsNullOrEmpty(m_sOldText) == true)
            {
                this._GeneratePassword();
            }
        }

        internal string  Password
        {
            // Returns whatever the edit field holds, which the user may have typed over after
            // generating.
            get { return m_aPwdEditTextCtrl.Text;  }
        }

        private void PwdLengthSeekBar_ValueChanged(object sender, System.EventArgs e)
        {
            // Changing the length only updates the label; the new length is used the next time a
            // password is generated.
            m_aTxtSeekBarValue.Text = string.Format(GetString(Resource.String.pwdgen_length), this.PasswordLength.ToString());
        }

        private void GenButton_Clicked(object sender, System.EventArgs e)
        {
            this._GeneratePassword();
        }

        private void _GeneratePassword()
        {
            string                              sPassword;
            PasswordMode                        nMode = _GetMode();

            if (nMode == PasswordMode.Text)
            {
                sPassword = PasswordGenerator.GenerateText(this.PasswordLength);
            }
            else
            {
                // With a schema charset the spinner is locked at index 0 (Digits), so this branch
                // always runs and uses that charset.
                sPassword = PasswordGenerator.Generate(this.PasswordLength, string.IsNullOrEmpty(m_sCharset) ? PasswordGenerator.GetCharset(_GetMode()) : m_sCharset);
            }

            int nStrengthBits = PasswordGenerator.GetStrength(sPassword);
            m_aTxtPwdStrength.Text = string.Format(GetString(Resource.String.pwdGen_bits), nStrengthBits.ToString());
            this._UpdatePasswordStrengthImageView(sPassword);
            // The strength label and icon are updated before the text is set, so both describe the
            // password being shown.
            this.m_aPwdEditTextCtrl.Text = sPassword;
            m_aPwdEditTextCtrl.EditText.SelectAll();
        }

        private PasswordMode    _GetMode()
        {
            // The spinner indexes follow the PasswordMode values that OnFormCreate casts to set
            // the start index.
            switch (m_aSpinnerController.SelectedIndex)
            {
                case 0:
                    return PasswordMode.Digits;

                case 1:
                    return PasswordMode.Text;

                case 2:
                    return PasswordMode.Random;

                case 3:
                    return PasswordMode.Crazy;

                // Any other index falls back to Text mode.
                default:
                    return PasswordMode.Text;
            }
        }

        private void _UpdatePasswordStrengthImageView(string sPassword)
        {
            // A null password is treated as empty, so the strength lookup always gets a string.
            sPassword = sPassword ?? string.Empty;
            int nStrengthBits = PasswordGenerator.GetStrength(sPassword);
            PasswordRating eRating = PasswordGenerator.GetRating(nStrengthBits);
            int nResourceID = this._GetSecurityImage(eRating);
            m_aPwdStrengthImg.SetImageResource(nResourceID);
        }

        private int _GetSecurityImage(PasswordRating nRating)
        {
            // Stays -1 for any rating not listed below.
            int                                 nRet = -1;

            switch (nRating)
            {
                // No strength and weak strength share the weak icon.
                case PasswordRating.None:
                case PasswordRating.Weak:
                    nRet = Resource.Drawable.ic_security_weak;
                    break;

                case PasswordRating.Medium:
                    nRet = Resource.Drawable.ic_security_medium;
                    break;

                case PasswordRating.Strong:
                    nRet = Resource.Drawable.ic_security_strong;
                    break;

                case PasswordRating.VeryStrong:
                    nRet = Resource.Drawable.ic_security_verystrong;
                    break;
            }

            return nRet;
        }

        private int PasswordLength
        {
            get
            {
                // For example, with min 6 a seek bar value of 4 means length 10, and setting
                // length 10 stores 4.
                return m_aPwdLengthController.Value + m_nMinLength;
            }

            set
            {
                m_aPwdLengthController.Value = value - m_nMinLength;
            }
        }

        protected override void OnFormFillIn(List<FormItemController> vFormItems)
        {
        }

        protected override void OnFormReadOut(List<FormItemController> vFormItems)
        {
            // Copying is optional and runs only when the form's values are read out.
            if (m_fCopyToClipboard)
            {
                Android.Text.ClipboardManager manager = (Android.Text.ClipboardManager)this.Activity.GetSystemService(Android.Content.Context.ClipboardService);
                manager.Text = m_aPwdEditTextCtrl.Text;
                Toast.MakeText(this.Activity.ApplicationContext, GetString(Resource.String.pwdGen_copied), ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// The form places no conditions on accepting the password.
        /// </summary>
        protected override bool OnFormAcceptable(List<FormItemController> vFormItems)
        {
            return true;
        }

        protected override void OnFormEnable(List<FormItemController> vFormItems, bool fEnable)
        {
        }
    }
}
