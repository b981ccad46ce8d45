/*
 * Shows a FormFragment as a full-screen activity, taking the form, button mode and title from
 * static fields set before launch. The constructor copies those fields and resets them, so each
 * launch uses one set. OnCreate puts the fragment in place, applies the title and wires the OK and
 * Cancel buttons. It keeps the OK button's enabled state in step with the form's Acceptable flag
 * through FormAcceptableEvent. OK, Cancel and Back ask the form first and only close the activity
 * when it agrees, with OK setting Result.Ok and Cancel setting Result.Canceled.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Android.Views;

using Galvira.BotUtil;

namespace Galvira.Forms
{
    /// <summary>Displays a form as a activity.</summary>
    [Activity(Theme="@style/formactivity", WindowSoftInputMode=SoftInput.StateHidden | SoftInput.AdjustResize, ConfigurationChanges=~(ConfigChanges)0, Name="galvira.FormActivity")]
    public class FormActivity : BotFragmentActivity
    {
        private FormFragment    m_aForm;
        private FormMode        m_nMode;
        private string          m_sTitle;
        private Button          m_aOKButton;
        private Button          m_aCancelButton;

        /// <summary>
        /// Launch parameters: the caller sets these before starting the activity, and the
        /// constructor reads them.
        /// </summary>
        public static FormFragment  FormParam;
        public static FormMode      ModeParam;
        public static string        TitleParam;

        #region Construction

        public FormActivity():base()
        {
            m_aForm = FormParam;
            m_nMode = ModeParam;
            m_sTitle = TitleParam;
            // Resetting to defaults keeps a later launch that sets nothing from showing the
            // previous form again; the mode default is OkCancel.
            FormParam = null;
            ModeParam = FormMode.OkCancel;
            TitleParam = null;
        }

        #endregion

        #region Properties

        protected void SetForm(FormFragment aForm)
        {
            m_aForm = aForm;
        }

        #endregion

        #region BotFragmentActivity Overrides

        protected override void OnCreate(Bundle aBundle)
        {
            if (ActionBar != null)
            {
                ActionBar.Hide();
            }

            base.OnCreate(aBundle);

            Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.AskDark));

            // Recreated by the system after the process ended, the activity has no form: the
            // static parameter was lost with the process, so there is nothing to show.
            if (m_aForm == null)
            {
                Finish();
                return;
            }

            // The fragment view must exist before the title and the OK and Cancel buttons can be
            // looked up in it.
            View aFragmentView = ReplaceFragment(0, m_aForm);

            if (m_sTitle != null)
            {
                // The title goes into the fragment layout's title view if it has one; otherwise it
                // becomes the activity title.
                TextView aCaption = (TextView)aFragmentView.FindViewById(Android.Resource.Id.Title);
                if (aCaption != null)
                {
                    aCaption.Text = m_sTitle;
                }
                else
                {
                    Title = m_sTitle;
                }
            }

            m_aOKButton = (Button)aFragmentView.FindViewById(Resource.Id.FormOKButton);
            m_aCancelButton = (Button)aFragmentView.FindViewById(Resource.Id.FormCancelButton);

            if (m_aOKButton != null)
            {
                // In any mode other than OkCancel, OK is hidden but keeps its space, because it is
                // Invisible and not Gone.
                m_aOKButton.Visibility = (m_nMode == FormMode.OkCancel) ? ViewStates.Visible : ViewStates.Invisible;
                m_aOKButton.Click += OKButton_Click;
            }

            if (m_aCancelButton != null)
            {
                // Only OkCancel shows a Cancel label; every other mode turns this button into a
                // close button.
                m_aCancelButton.Text = GetString((m_nMode == FormMode.OkCancel) ? Android.Resource.String.Cancel : Resource.String.form_close);
                m_aCancelButton.Click += CancelButton_Click;
            }

            // The fragment ran FormAcceptable while its view was built, before the handler below
            // was attached, so OK is brought in line here.
            _UpdateButtons();

            // Events
            m_aForm.FormAcceptableEvent += Form_FormAcceptableEvent;

            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Honeycomb)
            {
                // FLAG_SECURE blocks screenshots and showing the window on non-secure displays.
                Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Message boxes, such as the one FormValidate shows for a missing mandatory item,
            // attach to the activity in front.
            Galvira.Util.MsgBox.SetContext(this);
        }

        #endregion

        public override void OnBackPressed()
        {
            // Back closes only if the form agrees, and sets no result itself.
            if (m_aForm.FormCancel())
            {
                base.OnBackPressed();
            }
        }

        private void OKButton_Click(object aSender, EventArgs e)
        {
            // FormOK validates the items and reads them out; if it fails, the activity stays open
            // with the form as it was.
            if (m_aForm.FormOK())
            {
                SetResult(Result.Ok);
                Finish();
            }
        }

        private void CancelButton_Click(object aSender, EventArgs e)
        {
            if (m_aForm.FormCancel())
            {
                SetResult(Result.Canceled);
                Finish();
            }
        }


        // Event Handlers
        private void Form_FormAcceptableEvent(object sender, EventArgs e)
        {
            _UpdateButtons();
        }


        // Auxiliary
        private void _UpdateButtons()
        {
            if (m_aOKButton != null)
            {
                // With no OK button in the layout, this does nothing.
                m_aOKButton.Enabled = m_aForm.Acceptable;
            }
        }
    }
}
