/*
 * Runs an EditText as a text field in a form. Password fields use a monospace font, show their
 * characters while focused and mask them again when focus leaves. On focus loss, the text is
 * assigned back trimmed, with spaces removed when Squeeze is set, before LostFocus is raised.
 * Validate adds minimum length, maximum length and allowed-character rules after the base checks.
 * The widget is enabled only while Enabled is true and ReadOnly is false.
 */
#region usings

using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Widget;
using Quatetec.Util;

#endregion

namespace Quatetec.Forms
{
	public class FormItemTextController : FormItemController
	{
        #region fields

        private EditText m_aEditText;
        private bool m_fPassword;
        /// <summary>
        /// A value of 0, the default, means no minimum. For MaxLength, 0 or less means no maximum.
        /// </summary>
        private int m_nMinLength;
        private int m_nMaxLength;
        /// <summary>
        /// Null means any character is allowed. Otherwise every character of the trimmed text must
        /// occur in this string.
        /// </summary>
        private string m_sCharset;
        /// <summary>
        /// Kept apart from the widget's own enabled state, which also reflects ReadOnly, so Enabled
        /// reports what callers set.
        /// </summary>
        private bool m_fEnabled;
        private bool m_fReadOnly;
        private bool m_fSqueeze;

        #endregion

        #region Constructor

        public FormItemTextController(FormFragment aForm, EditText aEditText, bool fPassword = false)
            : base(aForm)
        {
            m_aEditText = aEditText;
            m_fPassword = fPassword;
            m_fEnabled = true;

            // Only password fields get the monospace font; every field gets the listeners.
            if (fPassword)
            {
                aEditText.SetTypeface(Typeface.Monospace, TypefaceStyle.Normal);
            }
            aEditText.TextChanged += EditText_TextChanged;
            aEditText.FocusChange += EditText_FocusChange;
        }

        #endregion

        #region events

        private void EditText_TextChanged(object sender, TextChangedEventArgs e)
        {
            Form.FormAcceptable();
            OnTextChanged(e);
        }

        private void EditText_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (m_fPassword)
            {
                TextView aEditText = m_aEditText;
                var nInputType = aEditText.InputType;
                // The variation is a value stored in a masked field, not an independent flag, so
                // the old variation bits are cleared before the new one is set.
                nInputType &= ~InputTypes.MaskVariation;
                if (e.HasFocus)
                    nInputType |= InputTypes.TextVariationVisiblePassword;
                else
                    nInputType |= InputTypes.TextVariationPassword;
                aEditText.InputType = nInputType;
            }
            if (!e.HasFocus)
            {
                // The text is assigned back already trimmed, and squeezed when Squeeze is set,
                // before LostFocus subscribers run.
                Text = GetTrimmedText();
                OnLostFocus(e);
            }
        }


        #endregion

        #region FormItemController

        protected override string GetText()
        {
            return EditText.Text;
        }

        protected override void SetText(string sText)
        {
            EditText.Text = sText;
        }

        public override bool Enabled
        {
            get
            {
                return m_fEnabled;
            }
            set
            {
                m_fEnabled = value;
                // Both setters combine the two flags the same way, so ReadOnly keeps the widget
                // disabled even while Enabled is true.
                EditText.Enabled = m_fEnabled && !m_fReadOnly;
            }
        }

        public override ViewStates Visibility
        {
            get
            {
                return EditText.Visibility;
            }
            set
            {
                EditText.Visibility = value;
            }
        }

        #endregion

        #region accessors

        public int MinLength
        {
            get
            {
                return m_nMinLength;
            }
            set
            {
                m_nMinLength = value;
            }
        }

        public int MaxLength
        {
            get
            {
                return m_nMaxLength;
            }
            set
            {
                m_nMaxLength = value;
            }
        }

        public string Charset
        {
            get
            {
                return m_sCharset;
            }
            set
            {
                m_sCharset = value;
            }
        }

        public InputTypes InputType
        {
            get
            {
                return EditText.InputType;
            }
            set
            {
                EditText.InputType = value;
            }
        }

        public string Hint
        {
            get
            {
                return EditText.Hint;
            }
            set
            {
                EditText.Hint = value;
            }
        }

        public bool ReadOnly
        {
            get
            {
                return m_fReadOnly;
            }
            set
            {
                m_fReadOnly = value;
                EditText.Enabled = m_fEnabled && !m_fReadOnly;
            }
        }

        public bool Squeeze
        {
            get
            {
                return m_fSqueeze;
            }
            set
            {
                m_fSqueeze = value;
            }
        }

        #endregion

        #region public members

        public string GetTrimmedText()
        {
            string sText = EditText.Text;

            // Removes only the space character, not tabs or other whitespace. For example, "1234
            // 5678 " becomes "12345678".
            if (m_fSqueeze)
                sText = sText.Replace(" ", "");

            return sText.Trim();
        }

        #endregion


        #region FormItemController

        public override bool Validate()
        {
            if (!base.Validate())
                return false;

            string sText = GetTrimmedText();
            if (sText != null)
            {
                // Lengths are measured after trimming and squeezing. With MinLength 4 and Squeeze
                // set, "ab c" becomes "abc", which has length 3 and fails.
                if (sText.Length < m_nMinLength)
                    return false;
                if (m_nMaxLength > 0 && sText.Length > m_nMaxLength)
                    return false;
                if (m_sCharset != null)
                {
                    for (int i = 0; i < sText.Length; i++)
                    {
                        // Each character is looked up in Charset, and the first one not found
                        // fails the whole text.
                        if (m_sCharset.IndexOf(sText[i]) < 0)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        public override void Select()
        {
            EditText.RequestFocus();
        }

        #endregion

        #region events

        /// <summary>
        /// Raised after the form has rechecked acceptability, and this controller is passed as the
        /// sender.
        /// </summary>
        protected internal virtual void OnTextChanged(EventArgs e)
        {
            if (TextChanged != null)
                TextChanged(this, e);
        }

        protected internal virtual void OnLostFocus(EventArgs e)
        {
            if (LostFocus != null)
                LostFocus(this, e);
        }

        public event EventHandler TextChanged;
        public event EventHandler LostFocus;

		#endregion
		
		#region accessors
		
		public EditText EditText
		{
			get
			{
				return m_aEditText;
			}
		}

		#endregion
	}
}
