/*
 * Wraps a CheckBox as a form item whose text is "true" or "false" and forwards each checked-state
 * change as CheckedChanged.
 */
using System;
using Android.Views;
using Android.Widget;

namespace Galvira.Forms
{
    /// <summary>Provides access to a form item that belongs to a form.</summary>
    public class FormItemCheckBoxController : FormItemController
    {
        private CheckBox    m_aCheckBox;

        /// <summary>Occurs when the checked state has changed.</summary>
        public event EventHandler CheckedChanged;

        #region Construction

        /// <summary>Initializes the FormItemCheckBoxController.</summary>
        public FormItemCheckBoxController(FormFragment aForm, CheckBox aCheckBox) : base(aForm)
        {
            // This runs before m_aCheckBox is set, and the setter calls the form's FormAcceptable.
            // That is harmless because this controller is not yet in the form's item list. Since
            // GetText never returns empty, a mandatory check box always passes Acceptable and
            // Validate.
            Mandatory = true;
            m_aCheckBox = aCheckBox;
            m_aCheckBox.CheckedChange += CheckBox_CheckedChange;
        }

        private void CheckBox_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            OnCheckedChanged(EventArgs.Empty);
        }

        #endregion

        #region FormItemController Overrides
        
        protected override string GetText()
        {
            return m_aCheckBox.Checked ? "true" : "false";
        }

        protected override void SetText(string sText)
        {
            // Any text other than exactly "true", null included, unchecks the box.
            m_aCheckBox.Checked = (sText == "true");
        }

        public override bool Enabled
        {
            get {return m_aCheckBox.Enabled;}
            set {m_aCheckBox.Enabled = value;}
        }

        #endregion

        public bool Checked
        {
            get {return m_aCheckBox.Checked;}
            set {m_aCheckBox.Checked = value;}
        }

        /// <summary>Raises the CheckedChanged event.</summary>
        protected internal virtual void OnCheckedChanged(EventArgs e)
        {
            if (CheckedChanged != null)
            {
                CheckedChanged(this, e);
            }
        }
    }
}
