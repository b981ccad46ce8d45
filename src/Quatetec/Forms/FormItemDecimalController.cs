/*
 * Runs an EditText as a decimal amount field in a form, parsing and formatting with the invariant
 * culture. Each text change asks the form to recheck acceptability and then raises TextChanged. On
 * focus loss, non-empty text is reformatted to Decimals places. Validate accepts empty text only
 * when the field is not mandatory. It rejects negative or unparsable text, zero when NonZero is
 * set, and more fractional digits than Decimals. Unparsable text is carried as decimal.MinValue,
 * so the negative checks catch it too.
 */
#region usings

using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using Quatetec.Util;

#endregion

namespace Quatetec.Forms
{
    public class FormItemDecimalController : FormItemController
    {
        #region fields

        /// <summary>
        /// Invariant format, set once in the static constructor. "1,234.5" parses as 1234.5
        /// whatever the device locale.
        /// </summary>
        private static IFormatProvider g_aCulture;

        private EditText m_aEditText;
        /// <summary>
        /// Defaults to 0, so until it is set amounts format with "F0" and Validate rejects any
        /// fraction.
        /// </summary>
        private int m_nDecimals;
        private bool m_fNonZero;

        #endregion

        #region constructor

        static FormItemDecimalController()
        {
            g_aCulture = System.Globalization.NumberFormatInfo.InvariantInfo;
        }

        public FormItemDecimalController(FormFragment aForm, EditText aEditText)
            : base(aForm)
        {
            m_aEditText = aEditText;
            aEditText.SetSingleLine(true);
            aEditText.SetSelectAllOnFocus(true);
            // Asks for a numeric keyboard that also offers a decimal point.
            aEditText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            aEditText.Gravity = GravityFlags.Right;
            aEditText.TextChanged += EditText_TextChanged;
            aEditText.FocusChange += EditText_FocusChange;
        }

        #endregion

        #region properties

        public decimal Amount
        {
            get
            {
                return _ParseAmount(m_aEditText.Text);
            }
            set
            {
                _SetAmount(value);
                // The text is rewritten through _SetAmount, so zero or a negative value clears a
                // non-mandatory field, before the form re-evaluates.
                Form.FormAcceptable();
            }
        }

        /// <summary>
		/// Set number of valid decimals.
        /// </summary>
        public int Decimals
        {
            get
            {
                return m_nDecimals;
            }
            set
            {
                m_nDecimals = value;
            }
        }

        /// <summary>
        /// Set whether it is ok to have a zero amount.
        /// 
        /// Use cases:
        /// - Mandatory                 -- amount must be non-zero
        /// - !Mandatory && !NonZero    -- zero amount means: empty, ignore (e.g. for date changes)
        /// - !Mandatory && NonZero     -- zero amount means: NaN
        /// </summary>
        public bool NonZero
        {
            get
            {
                return m_fNonZero;
            }
            set
            {
                m_fNonZero = value;
            }
        }


        #endregion

        #region events

        void EditText_TextChanged(object sender, TextChangedEventArgs e)
        {
            Form.FormAcceptable();
            OnTextChanged(e);
        }

        void EditText_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus)
            {
                string sText = GetText();
                // Empty text is left alone. Otherwise, with Decimals 2, "3.5" becomes "3.50", and
                // unparsable text parses to MinValue, which _SetAmount turns into an empty field.
                if (sText != "")
                {
                    decimal nAmount = _ParseAmount(sText);
                    _SetAmount(nAmount);
                }
                Form.FormAcceptable();
                OnLostFocus(e);
            }
        }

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

	    #region FormItemController

        protected override string GetText()
        {
            string sText = m_aEditText.Text;
            if (sText != null)
                return sText.Trim();
            return "";
        }

        protected override void SetText(string sText)
        {
            m_aEditText.Text = (sText == null ? "" : sText.Trim());
        }

        public override bool Enabled
        {
            get
            {
                return m_aEditText.Enabled;
            }
            set
            {
                m_aEditText.Enabled = value;
            }
        }

	    public override bool Validate()
	    {
            string sText = GetText();

            // An empty field is acceptable only when it is not mandatory.
            if (sText == "")
                return !Mandatory;

            decimal nAmount = _ParseAmount(sText);
            // This also rejects unparsable text, because _ParseAmount returns decimal.MinValue for
            // it.
            if (nAmount < 0)
                return false;
            if (nAmount == 0 && m_fNonZero)
                return false;
            // With Decimals 2, "1.234" has 3 places and fails. "1.230" counts as 2 places, because
            // the count stops once the remainder is zero, so it passes.
            if (_DecimalPlaces(nAmount) > m_nDecimals)
                return false;

            return true;
        }

        public override void Select()
        {
            m_aEditText.RequestFocus();
        }

        #endregion

        #region FormItemController

        protected override void OnMandatoryChanged()
        {
            // Reparses the current text and writes it back under the new Mandatory setting. A zero
            // amount then shows formatted when mandatory and is cleared when not.
            _SetAmount(_ParseAmount(m_aEditText.Text));
        }

        #endregion

        #region private members

        void _SetAmount(decimal nAmount)
        {
            // Negative amounts, including the unparsable marker, always clear the field. Zero
            // clears it only when the field is not mandatory.
            if (nAmount < 0 || (nAmount == 0 && !Mandatory))
            {
                m_aEditText.Text = null;
                return;
            }

            m_aEditText.Text = _FormatAmount(nAmount);
        }

        /// <summary>
        /// Get an amount. An empty EditText field returns 0.00.
        /// An unparsable text returns a negative amount.
        /// </summary>
        /// <param name="sAmount">The Amount text.</param>
        /// <returns>The amount or a negative amount if not parsable or 0.00 if empty input.</returns>
        decimal _ParseAmount(string sAmount)
        {
			decimal nAmount = 0;

            if (sAmount != null)
                sAmount = sAmount.Trim();

            if (sAmount != null && sAmount != "")
            {
                try
                {
                    // Accepts a leading sign, a '.' decimal point and ',' thousands separators.
                    // Exponents, currency symbols and inner spaces make Parse throw. Outer spaces
                    // were already trimmed.
                    nAmount = decimal.Parse(sAmount, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands, g_aCulture);
                }
				catch
				{
                    // decimal.MinValue serves as the negative marker for text that cannot be
                    // parsed.
                    nAmount = decimal.MinValue;
				}
            }

            return nAmount;
        }

        string _FormatAmount(decimal nAmount)
        {
            // Builds a format such as "F2", so 3.456 formats as "3.46" and 3 formats as "3.00".
            string sFormat = "F" + m_nDecimals.ToString();
            return nAmount.ToString(sFormat, g_aCulture);
        }

        /// <summary>
        /// Counts fractional digits by repeatedly dropping the integer part and multiplying by ten.
        /// For 0.25: 0.25 becomes 2.5 (count 1), then 0.5 becomes 5.0 (count 2), then the remainder
        /// is 0, giving 2. Because Truncate moves toward zero, negative amounts count the same way.
        /// </summary>
        static int _DecimalPlaces(decimal nAmount)
        {
            int nCount = 0;

            while (true)
            {
                nAmount -= decimal.Truncate(nAmount);
                if (nAmount == 0) break;
                nAmount *= 10;
                nCount++;
            }

            return nCount;
        }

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
