using Android.Views;

namespace Galvira.Forms
{
    /// <summary>Base class for items of FormFragment.</summary>
    public abstract class FormItemController
    {
        private FormFragment    m_aForm;
        private string          m_sName;
        private object          m_aTag;
        private bool            m_fMandatory;

        #region Construction

        /// <summary>Initializes the FormItemController.</summary>
        protected FormItemController(FormFragment aForm)
        {
            m_aForm = aForm;
        }

        #endregion

        #region Properties

        /// <summary>Gets the form that the item belongs to.</summary>
        public FormFragment Form
        {
            get {return m_aForm;}
        }

        /// <summary>Gets or sets a descriptive name for the form item.</summary>
        public string Name
        {
            get {return m_sName;}
            set {m_sName = value;}
        }

        /// <summary>Gets or sets a object to store application data in.</summary>
        public object Tag
        {
            get {return m_aTag;}
            set {m_aTag = value;}
        }

        /// <summary>Gets or sets whether the form item must have input to be acceptable.</summary>
        public bool Mandatory
        {
            get {return m_fMandatory;}
            set
            {
                // The form is only notified on an actual change, because FormAcceptable recomputes
                // the whole form and raises FormAcceptableEvent every time it runs.
                if (value != m_fMandatory)
                {
                    m_fMandatory = value;                    
                    OnMandatoryChanged();
                    // Acceptability is recomputed after the subclass hook runs, so it sees any
                    // changes the hook made.
                    m_aForm.FormAcceptable();
                }
            }
        }

        /// <summary>Gets or sets the text value of the form item.</summary>
        public string Text
        {
            get
            {
                return GetText();
            }
            set
            {
                // Setting Text through this property always triggers a form-wide acceptability
                // check. Changes made directly on the widget do not, unless a subclass reports
                // them.
                SetText(value);
                m_aForm.FormAcceptable();
            }
        }

        #endregion

        protected abstract string GetText();
        protected abstract void SetText(string sText);

        /// <summary>Gets whether the form item is currently acceptable.</summary>
        public virtual bool Acceptable()
        {
            // A mandatory item is unacceptable when its text is null or "". Whitespace counts as
            // input.
            if (m_fMandatory)
            {
                string sText = GetText();
                if (sText == null || sText == "")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Validates the form item when the OK button is pressed.</summary>
        public virtual bool Validate()
        {
            // By default, validating on OK uses the same rule as Acceptable. Subclasses override
            // one or the other to add format checks.
            if (m_fMandatory)
            {
                string sText = GetText();
                if (sText == null || sText == "")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Selects the form item for user editing.</summary>
        public virtual void Select()
        {
        }

        /// <summary>Gets or sets whether the form item is enabled.</summary>
        public virtual bool Enabled
        {
            // Items without a widget report themselves as always enabled and visible and ignore
            // setters, so they always count in FormAcceptable and FormValidate.
            get {return true;}
            set {}
        }

        /// <summary>Gets or sets the visibility.</summary>
        public virtual ViewStates Visibility
        {
            get {return ViewStates.Visible;}
            set {}
        }


        /// <summary>Called when the Mandatory property changes.</summary>
        protected virtual void OnMandatoryChanged()
        {
        }
    }
}
