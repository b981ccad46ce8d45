/*
 * Presents a SeekBar as a form item whose text is the current progress as an integer string.
 * ValueChanged is raised on every progress change, including changes made through the Value
 * setter. Value writes are clamped to the bar's range.
 */
#region usings

using System;

using Android.Widget;

#endregion

namespace Galvira.Forms
{
	public class FormItemSeekBarController : FormItemController
	{
        #region fields

        private SeekBar m_aSeekBar;

        #endregion

        #region Constructor

        public FormItemSeekBarController(FormFragment aForm, SeekBar aSeekBar)
            : base(aForm)
        {
            m_aSeekBar = aSeekBar;
            // ProgressChanged fires for both user drags and code assignments, so setting Value
            // also raises ValueChanged.
            m_aSeekBar.ProgressChanged += SeekBar_ProgressChanged;
        }

        #endregion

        #region events

        void SeekBar_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            OnValueChanged(EventArgs.Empty);
        }

        #endregion

        #region FormItemController

        protected override string GetText()
        {
            return m_aSeekBar.Progress.ToString();
        }

        protected override void SetText(string sText)
        {
            int nValue;
            // Text that is not an integer is ignored, and the progress keeps its old value.
            if (Int32.TryParse(sText, out nValue))
            {
                Value = nValue;
            }
        }

        public override bool Enabled
        {
            get
            {
                return m_aSeekBar.Enabled;
            }
            set
            {
                m_aSeekBar.Enabled = value;
            }
        }

        #endregion

        #region properties

        public int Value
        {
            get
            {
                return m_aSeekBar.Progress;
            }
            set
            {
                // The value is clamped to 0..Max before it is assigned. For example, with Max 10,
                // setting 15 gives 10 and setting -3 gives 0.
                int nValue = value;
                if (nValue < 0)
                    nValue = 0;
                if (nValue > m_aSeekBar.Max)
                    nValue = m_aSeekBar.Max;
                m_aSeekBar.Progress = nValue;
            }
        }

        #endregion

        #region events

        protected internal virtual void OnValueChanged(EventArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        public event EventHandler ValueChanged;

        #endregion
    }
}
