using System;
using Android.Views;
using Android.Widget;

namespace Galvira.Forms
{
    /// <summary>Controls access to a button form item.</summary>
    public class FormItemButtonController : FormItemController
    {
        private Button  m_aButton;

        /// <summary>Occurs when the button is clicked.</summary>
        public event EventHandler Click;

        #region Construction

        /// <summary>Initializes the FormItemButtonController.</summary>
        public FormItemButtonController(FormFragment aForm, Button aButton) : base(aForm)
        {
            m_aButton = aButton;
            // This forwards the Android click so that listeners receive the controller, not the
            // raw Button, as the sender.
            m_aButton.Click += Button_Click;
        }

        private void Button_Click(object sender, EventArgs e)
        {
            OnClick(e);
        }

        #endregion

        /// <summary>Raises the Click event.</summary>
        protected internal virtual void OnClick(EventArgs e)
        {
            if (Click != null)
            {
                Click(this, e);
            }
        }

        #region FormItemController Overrides
        
        protected override string GetText()
        {
            return m_aButton.Text;
        }

        protected override void SetText(string sText)
        {
            m_aButton.Text = sText;
        }


        public override bool Enabled
        {
            get {return m_aButton.Enabled;}
            set {m_aButton.Enabled = value;}
        }

        public override ViewStates Visibility
        {
            get {return m_aButton.Visibility;}
            set {m_aButton.Visibility = value;}
        }

        public override void Select()
        {
            // If the button cannot take focus, focus moves to the nearest focusable view above it,
            // if there is one.
            if (!m_aButton.RequestFocus())
            {
                m_aButton.FocusSearch(FocusSearchDirection.Up)?.RequestFocus();
            }
        }

        #endregion
    }
}
