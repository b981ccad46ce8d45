using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;

using Android.Widget;
using Android.Views;
using Android.Views.InputMethods;

using Galvira.BotUtil;

namespace Galvira.Forms
{
    /// <summary>Displays a fragment that accepts form input.</summary>
    public abstract class FormFragment : BotFragment
    {
        private int m_nLayoutResID;
        private string m_sLastLabelText;
        /// <summary>
        /// Margins are in dp and converted with Bot.ScaleDP when layout parameters are created.
        /// Changing them affects only views added afterwards.
        /// </summary>
        private int m_nVMargin = VMARGIN_DEFAULT;
        private int m_nHMargin = HMARGIN_DEFAULT;
        private List<FormItemController> m_vFormItems;
        private bool m_fEnabled;
        /// <summary>
        /// This starts as true so the form counts as acceptable before its view has been created.
        /// </summary>
        private bool m_fAcceptable;

        private View m_aFragmentView;
        private ViewGroup m_aFormLayout;
        private LinearLayout m_aRowLayout;
        /// <summary>
        /// While m_aRowLayout is set, each view added fills the next slot of m_vnRowWidths. After
        /// the last slot, rows end automatically.
        /// </summary>
        private int[] m_vnRowWidths;
        private int m_nRowCurrentPosition;

        
        public const int TEXTSIZE_CAPTION = 20;
        public const int TEXTSIZE_HEADING = 18;
        public const int TEXTSIZE_LABEL = 12;
        public const int TEXTSIZE_NORMAL = 18;
        public const int TEXTSIZE_MEDIUM = 16;
        public const int TEXTSIZE_SMALL = 14;
        public const int VMARGIN_CAPTIONDEFAULT = 16;
        public const int VMARGIN_HEADINGDEFAULT = 16;
        public const int VMARGIN_LABELDEFAULT = 8;
        public const int VMARGIN_TEXTDEFAULT = 8;
        public const int VMARGIN_DEFAULT = 4;
        public const int HMARGIN_DEFAULT = 16;
        

        #region Construction

        /// <summary>Initializes the FormFragment.</summary>
        protected FormFragment(int nLayoutResID = Resource.Layout.FormFragment)
        {
            m_nLayoutResID = nLayoutResID;
            m_vFormItems = new List<FormItemController>();
            m_fEnabled = true;
            m_fAcceptable = true;
        }

        public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
        {
            m_aFragmentView = aLayoutInflater.Inflate(m_nLayoutResID, aViewGroup, false);
            m_aFormLayout = (ViewGroup)m_aFragmentView.FindViewById(Resource.Id.FormLayout);
            // A view made again on this instance gets new controllers; those of the old view go.
            m_vFormItems.Clear();
            
            // Items are created first and then filled with data. Acceptability is only computed
            // once both have run, so it reflects the loaded values.
            OnFormCreate(aLayoutInflater, m_aFragmentView, m_aFormLayout);
            OnFormFillIn(m_vFormItems);

            FormAcceptable();

            // A form disabled before its view existed is applied here. FormEnable skips widget
            // updates while there is no view.
            if (!m_fEnabled)
            {
                foreach (FormItemController aItemController in m_vFormItems)
                {
                    aItemController.Enabled = false;
                }
                OnFormEnable(m_vFormItems, false);
            }

            return m_aFragmentView;
        }

        #endregion

        #region Properties

        /// <summary>Gets whether the form is enabled.</summary>
        public bool Enabled
        {
            get {return m_fEnabled;}
        }

        /// <summary>Gets whether the form can be OK'd in its current state.</summary>
        public bool Acceptable
        {
            get {return m_fAcceptable;}
        }


        /// <summary>Enables or disables all form items.</summary>
        public void FormEnable(bool fEnable)
        {
            m_fEnabled = fEnable;

            // Before the view exists, only the flag is stored. OnCreateView applies it later.
            // FormEnableEvent is not raised in that case.
            if (m_aFragmentView != null)
            {
                foreach (FormItemController aItemController in m_vFormItems)
                {
                    aItemController.Enabled = fEnable;
                }

                OnFormEnable(m_vFormItems, fEnable);
                OnFormEnableEvent(EventArgs.Empty);
            }
        }

        /// <summary>Checks whether the form can be OK'd in its current state.</summary>
        public bool FormAcceptable()
        {
            // The form is acceptable only if every enabled item is acceptable and the subclass
            // agrees. Disabled items are ignored. The loop stops at the first failure, and the
            // subclass check is then skipped.
            m_fAcceptable = true;

            foreach (FormItemController aItemController in m_vFormItems)
            {
                if (aItemController.Enabled && !aItemController.Acceptable())
                {
                    m_fAcceptable = false;
                    break;
                }
            }

            if (m_fAcceptable)
            {
                m_fAcceptable = OnFormAcceptable(m_vFormItems);
            }

            // FormAcceptableEvent is raised on every check, even when the result did not change.
            // The activity uses it to update the OK button.
            OnFormAcceptableEvent(EventArgs.Empty);
            return m_fAcceptable;
        }

        /// <summary>Reacts to the form being OK'd.</summary>
        /// <returns>True if the readouts provided are valid.</returns>
        public bool FormOK()
        {
            // Validate
            if (m_fEnabled && FormValidate())
            {
                OnFormReadOut(m_vFormItems);
                OnFormOKEvent(EventArgs.Empty);
                return true;
            }
            return false;
        }

        /// <summary>Reacts to the form being cancelled.</summary>
        /// <returns>True if the form is ready to cancel.</returns>
        public bool FormCancel()
        {
            return true;
        }

        /// <summary>Validates the form item readout values when the form is OK'd.</summary>
        public bool FormValidate()
        {
            // Only the first invalid enabled item is reported. It gets focus and a message naming
            // it, and the subclass validation does not run.
            foreach (FormItemController aItemController in m_vFormItems)
            {
                if (aItemController.Enabled)
                {
                    if (!aItemController.Validate())
                    {
                        string sNameText;

                        if (aItemController.Name != null)
                        {
                            // Name is usually the text of the label placed just before the item,
                            // or the check box text.
                            sNameText = Activity.GetString(Resource.String.form_nameismandatory, new Java.Lang.Object[] {aItemController.Name});
                        }
                        else
                        {
                            sNameText = GetString(Resource.String.form_unnamedismandatory);
                        }

                        aItemController.Select();
                        Util.MsgBox.ShowInfo(sNameText);
                        return false;
                    }
                }
            }
            return OnFormValidate(m_vFormItems);
        }


        /// <summary>Gets or sets the vertical margin between form items.</summary>
        protected int VMargin
        {
            get {return m_nVMargin;}
            set {m_nVMargin = value;}
        }


        /// <summary>Gets or sets the horizontal margin between the view border and form items.</summary>
        protected int HMargin
        {
            get {return m_nHMargin;}
            set {m_nHMargin = value;}
        }

        #endregion

        #region Protected API

        /// <summary>Adds a caption to the form.</summary>
        protected TextView FormAddCaption(string sCaption, int nVMargin = VMARGIN_CAPTIONDEFAULT)
        {
            TextView aCaption = new TextView(Activity);
            LinearLayout.LayoutParams aLP = FormCreateLayoutParams(nVMargin);
            aCaption.LayoutParameters = aLP;
            aCaption.SetTextColor(Resources.GetColor(Resource.Color.AskLight));
            aCaption.TextSize = TEXTSIZE_CAPTION;
            aCaption.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold);
            aCaption.Text = sCaption;
            FormAddView(aCaption);
            // The caption is remembered so the next controller added can use it as its Name in
            // validation messages.
            m_sLastLabelText = sCaption;
            return aCaption;
        }

        /// <summary>Adds a caption to the form.</summary>
        protected TextView FormAddCaption(int nResID, int nVMargin = VMARGIN_CAPTIONDEFAULT)
        {
            // A resource ID of 0 means no text. Null is passed on rather than looking up resource
            // 0.
            string sCaption = (nResID != 0 ? GetString(nResID) : null);
            return FormAddCaption(sCaption, nVMargin);
        }


        /// <summary>Adds a heading to the form.</summary>
        protected TextView FormAddHeading(string sHeading, int nVMargin = VMARGIN_HEADINGDEFAULT)
        {
            TextView aHeading = new TextView(Activity);
            LinearLayout.LayoutParams aLP = FormCreateLayoutParams(nVMargin);
            aHeading.LayoutParameters = aLP;
            aHeading.SetTextColor(Resources.GetColor(Resource.Color.AskHeading));
            aHeading.TextSize = TEXTSIZE_HEADING;
            aHeading.SetTypeface(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold);
            aHeading.Text = sHeading;
            FormAddView(aHeading);
            m_sLastLabelText = sHeading;
            return aHeading;
        }

        /// <summary>Adds a heading to the form.</summary>
        protected TextView FormAddHeading(int nResID, int nVMargin = VMARGIN_HEADINGDEFAULT)
        {
            string sHeading = (nResID != 0 ? GetString(nResID) : null);
            return FormAddHeading(sHeading, nVMargin);
        }


        /// <summary>Adds a label to the form.</summary>
        protected TextView FormAddLabel(string sLabel, int nVMargin = VMARGIN_LABELDEFAULT)
        {
            TextView aLabel = new TextView(Activity);
            LinearLayout.LayoutParams aLP = FormCreateLayoutParams(nVMargin);
            aLabel.LayoutParameters = aLP;
            aLabel.SetTextColor(Resources.GetColor(Resource.Color.AskLabel));
            aLabel.TextSize = TEXTSIZE_LABEL;
            aLabel.Text = sLabel;
            FormAddView(aLabel);
            m_sLastLabelText = sLabel;
            return aLabel;
        }

        /// <summary>Adds a label to the form.</summary>
        protected TextView FormAddLabel(int nResID, int nVMargin = VMARGIN_LABELDEFAULT)
        {
            string sLabel = (nResID != 0 ? GetString(nResID) : null);
            return FormAddLabel(sLabel, nVMargin);
        }

        /// <summary>
        /// Plain text is not remembered as a label, so it never names the following controller.
        /// </summary>
        protected TextView FormAddText(string sText, int nVMargin = VMARGIN_TEXTDEFAULT, float nTextSize = TEXTSIZE_NORMAL)
        {
            TextView aText = new TextView(Activity);
            LinearLayout.LayoutParams aLP = FormCreateLayoutParams(nVMargin);
            aText.LayoutParameters = aLP;
            aText.SetTextColor(Resources.GetColor(Resource.Color.AskHeading));
            aText.TextSize = nTextSize;
            aText.Text = sText;
            FormAddView(aText);
            return aText;
        }

        protected TextView FormAddText(int nResID, int nVMargin = VMARGIN_TEXTDEFAULT, float nTextSize = TEXTSIZE_NORMAL)
        {
            string sText = (nResID != 0 ? GetString(nResID) : null);
            return FormAddText(sText, nVMargin, nTextSize);
        }


        protected void FormAddController(FormItemController aItemController)
        {
            // An explicit Name wins. The remembered label text is always cleared, so it names only
            // the first controller after it.
            if (aItemController.Name == null && m_sLastLabelText != null)
            {
                aItemController.Name = m_sLastLabelText;
            }

            m_vFormItems.Add(aItemController);
            m_sLastLabelText = null;
        }

        
        /// <summary>Adds an edit text box to the form.</summary>
        protected FormItemTextController FormAddEditText(InputTypes nInputType = InputTypes.ClassText, bool fPassword = false)
        {
            EditText aEditText = new EditText(Activity);
            aEditText.LayoutParameters = FormCreateLayoutParams();
            aEditText.InputType = nInputType;
            FormAddView(aEditText);

            aEditText.SetTextColor(Activity.GetColorStateList(Resource.Color.form_edittext_color));
            aEditText.SetBackgroundResource(Resource.Color.form_edittext);

            FormItemTextController aItemController = new FormItemTextController(this, aEditText, fPassword);
            FormAddController(aItemController);
            return aItemController;
        }


        /// <summary>Adds an edit text box to the form.</summary>
        protected FormItemDecimalController FormAddDecimalEditText(int nDecimals)
        {
            EditText aEditText = new EditText(Activity);
            aEditText.LayoutParameters = FormCreateLayoutParams();
            FormAddView(aEditText);

            FormItemDecimalController aItemController = new FormItemDecimalController(this, aEditText);
            aItemController.Decimals = nDecimals;
            FormAddController(aItemController);
            return aItemController;
        }


        /// <summary>Adds a spinner to the form.</summary>
        protected FormItemSpinnerController FormAddSpinner(string[] vText, object[] vItems)
        {
            Spinner aSpinner = new Spinner(Activity);
            aSpinner.LayoutParameters = FormCreateLayoutParams();
            FormAddView(aSpinner);

            FormItemSpinnerController aItemController = new FormItemSpinnerController(this, aSpinner, vText, vItems);
            FormAddController(aItemController);
            return aItemController;
        }

        protected FormItemSpinnerController FormAddSpinner(int nArrayResID)
        {
            string[] vText = Resources.GetStringArray(nArrayResID);
            // The same strings serve as both display text and item values.
            return FormAddSpinner(vText, vText);
        }

        protected FormItemSpinnerController FormAddSpinner(int nTextResID, int nItemsResID)
        {
            string[] vText = Resources.GetStringArray(nTextResID);
            string[] vItems = Resources.GetStringArray(nItemsResID);
            return FormAddSpinner(vText, vItems);
        }

        protected FormItemSpinnerController FormAddSpinner(object[] vItems)
        {
            // Each item is shown through ToString(). A null item throws here.
            string[] vText = new string[vItems.Length];
            for (int iItem = 0; iItem < vItems.Length; iItem++)
            {
                vText[iItem] = vItems[iItem].ToString();
            }
            return FormAddSpinner(vText, vItems);
        }

        /// <summary>Adds a spinner to the form.</summary>
        protected FormItemSpinnerController FormAddSpinner()
        {
            return FormAddSpinner(new string[0], new object[0]);
        }


        /// <summary>Adds a date picker to the form.</summary>
        protected FormItemDateController FormAddDatePicker()
        {
            // The date picker is a two-slot row: a check box sized to its content (-2 is
            // WrapContent) and a button taking the remaining width (0 shares the width).
            FormBeginRow(LinearLayout.LayoutParams.WrapContent, 0);

            CheckBox aPartialCheckBox = new CheckBox(Activity);
            LinearLayout.LayoutParams aLP = FormCreateLayoutParams();
            // This right margin is added to the row's left margin on the button, and the button's
            // left margin is then cleared, so only one gap separates the two.
            aLP.RightMargin = Bot.ScaleDP(Activity, m_nHMargin);
            aPartialCheckBox.LayoutParameters = aLP;
            FormAddView(aPartialCheckBox);

            Button aButton = new Button(Activity);
            aLP = FormCreateLayoutParams();
            aLP.LeftMargin = 0;
            aButton.LayoutParameters = aLP;
            FormAddView(aButton);

            FormItemDateController aItemController = new FormItemDateController(this, aButton, aPartialCheckBox);
            FormAddController(aItemController);
            return aItemController;
        }


        /// <summary>Adds a seek bar to the form.</summary>
        protected FormItemSeekBarController FormAddSeekBar(int nMax, int nIncrement = 1)
        {
            SeekBar aSeekBar = new SeekBar(Activity);
            aSeekBar.LayoutParameters = FormCreateLayoutParams();
            aSeekBar.Max = nMax;
            aSeekBar.KeyProgressIncrement = nIncrement;
            FormAddView(aSeekBar);

            FormItemSeekBarController aItemController = new FormItemSeekBarController(this, aSeekBar);
            FormAddController(aItemController);
            return aItemController;
        }


        /// <summary>Adds a check box presenting a yes/no option to the form.</summary>
        protected FormItemCheckBoxController FormAddCheckBox(string sText)
        {
            CheckBox aCheckBox = new CheckBox(Activity);
            aCheckBox.LayoutParameters = FormCreateLayoutParams();
            aCheckBox.Text = sText;
            aCheckBox.SetTextColor(Resources.GetColor(Resource.Color.AskHeading));
            FormAddView(aCheckBox);

            FormItemCheckBoxController aItemController = new FormItemCheckBoxController(this, aCheckBox);
            aItemController.Name = sText;
            FormAddController(aItemController);
            return aItemController;
        }

        /// <summary>Adds a check box presenting a yes/no option to the form.</summary>
        protected FormItemCheckBoxController FormAddCheckBox(int nResID)
        {
            string sText = (nResID != 0 ? GetString(nResID) : null);
            return FormAddCheckBox(sText);
        }


        /// <summary>Adds a button to the form.</summary>
        protected FormItemButtonController FormAddButton(string sText)
        {
            Button aButton = new Button(Activity);
            aButton.LayoutParameters = FormCreateLayoutParams();
            aButton.SetText(sText, TextView.BufferType.Normal);
            FormAddView(aButton);

            FormItemButtonController aItemController = new FormItemButtonController(this, aButton);
            FormAddController(aItemController);
            return aItemController;
        }

        /// <summary>Adds a button to the form.</summary>
        protected FormItemButtonController FormAddButton(int nResID)
        {
            string sText = (nResID != 0 ? GetString(nResID) : null);
            return FormAddButton(sText);
        }


        /// <summary>Adds subsequent form items in a row.</summary>
        /// <param name="vnWidths">The widths of the items in dp, use 0 to share.</param>
        protected void FormBeginRow(params int[] vnWidths)
        {
            LinearLayout aLinear = new LinearLayout(Activity);
            // The row's own parameters and its FormAddView call are worked out before m_aRowLayout
            // is set, so the row itself goes into the form layout with normal margins.
            aLinear.LayoutParameters = FormCreateLayoutParams();
            aLinear.Orientation = Orientation.Horizontal;
            aLinear.BaselineAligned = false;
            FormAddView(aLinear);

            m_aRowLayout = aLinear;
            m_vnRowWidths = vnWidths;
        }

        /// <summary>Creates Android form item layout parameters using the current vertical and horizontal form margin settings.</summary>
        /// <remarks>Use this method and FormAddView() for low-level construction of a form layout.</remarks>
        protected LinearLayout.LayoutParams FormCreateLayoutParams(int nTopMargin = int.MinValue)
        {
            LinearLayout.LayoutParams aLP = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

            // Inside a row, nTopMargin and the vertical margin are ignored. Slots after the first
            // get the horizontal margin on the left, so with HMargin 16 two items sit 16 dp apart.
            if (m_aRowLayout != null)
            {
                int nWidthDP = m_vnRowWidths[m_nRowCurrentPosition];
                if (nWidthDP > 0)
                {
                    nWidthDP = Bot.ScaleDP(Activity, nWidthDP);
                }
                aLP.Width = nWidthDP;
                // For a shared slot, the width is 0 and the weight is 1. Two 0 slots each take
                // half of what remains.
                if (nWidthDP == 0)
                {
                    aLP.Weight = 1;
                }
                if (m_nRowCurrentPosition > 0)
                {
                    aLP.LeftMargin = Bot.ScaleDP(Activity, m_nHMargin);
                }
                aLP.Gravity = GravityFlags.CenterVertical;
            }
            else
            {
                aLP.TopMargin = Bot.ScaleDP(Activity, (nTopMargin != int.MinValue) ? nTopMargin : m_nVMargin);
                aLP.LeftMargin = aLP.RightMargin = Bot.ScaleDP(Activity, m_nHMargin);
            }
            return aLP;
        }

        /// <summary>Adds a child view to the form.</summary>
        /// <remarks>Use this method and FormCreateLayoutParams() for low-level construction of a form layout.</remarks>
        protected void FormAddView(View aChild)
        {
            if (m_aRowLayout != null)
            {
                m_aRowLayout.AddView(aChild);
                // Each child added uses up one row slot. For FormBeginRow(-2, 0), the second view
                // added ends the row, and the views after it go back to the form layout.
                m_nRowCurrentPosition++;
                if (m_nRowCurrentPosition >= m_vnRowWidths.Length)
                {
                    m_aRowLayout = null;
                    m_vnRowWidths = null;
                    m_nRowCurrentPosition = 0;
                }
            }
            else
            {
                m_aFormLayout.AddView(aChild);
            }
        }

        #endregion

        #region Overridable methods

        /// <summary>Allows the derived class to create the form items.</summary>
        protected abstract void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout);

        /// <summary>Notifies the derived class that the readouts are being set from the data and allows it to fill in the form.</summary>
        protected abstract void OnFormFillIn(List<FormItemController> vFormItems);

        /// <summary>Notifies the derived class that the readouts are to be read out to the data.</summary>
        protected abstract void OnFormReadOut(List<FormItemController> vFormItems);

        /// <summary>Allows the derived class to test its acceptability.</summary>
        /// <returns>True if acceptable.</returns>
        protected virtual bool OnFormAcceptable(List<FormItemController> vFormItems)
        {
            return true;
        }

        /// <summary>Allows the derived class to validate the readouts.</summary>
        /// <returns>True if the information entered is valid.</returns>
        protected virtual bool OnFormValidate(List<FormItemController> vFormItems)
        {
            return true;
        }

        /// <summary>Called when the forms readouts are enabled or disabled.</summary>
        protected virtual void OnFormEnable(List<FormItemController> vFormItems, bool fEnable)
        {
        }

        #endregion

        /// <summary>Occurs when FormAcceptable() is called.</summary>
        public event EventHandler FormAcceptableEvent;

        /// <summary>Raises the FormAcceptableEvent event.</summary>
        protected internal virtual void OnFormAcceptableEvent(EventArgs e)
        {
            if (FormAcceptableEvent != null)
            {
                FormAcceptableEvent(this, e);
            }
        }


        /// <summary>Occurs when enabled state changes.</summary>
        public event EventHandler FormEnableEvent;

        /// <summary>Raises the FormEnableEvent event.</summary>
        protected internal virtual void OnFormEnableEvent(EventArgs e)
        {
            if (FormEnableEvent != null)
            {
                FormEnableEvent(this, e);
            }
        }


        /// <summary>Occurs when the form is OK'd.</summary>
        public event EventHandler FormOKEvent;

        /// <summary>Raises the FormOKEvent event.</summary>
        protected internal virtual void OnFormOKEvent(EventArgs e)
        {
            if (FormOKEvent != null)
            {
                FormOKEvent(this, e);
            }
        }

    }
}
