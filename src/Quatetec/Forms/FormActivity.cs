/*
 * Shows a FormFragment full-screen with OK and Cancel buttons. A caller sets the static FormParam,
 * ModeParam and TitleParam before the activity is created, and the constructor takes them over.
 * OnCreate places the fragment, sets the title and wires the buttons. It also subscribes to the
 * form's acceptability event, so the OK button's enabled state follows form.Acceptable. OK, Cancel
 * and back each ask the form first, and the activity closes only when the form agrees.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Quatetec.BotUtil;
using Quatetec.Util;
using System;

namespace Quatetec.Forms
{
  // --------------------------------------------------------------------------
  [Activity(Name="galvira.FormActivity", Theme = "@style/formactivity", WindowSoftInputMode = SoftInput.AdjustResize | SoftInput.StateHidden, ConfigurationChanges = unchecked((Android.Content.PM.ConfigChanges)(-1)))]
  public class FormActivity : BotFragmentActivity
  {
    // -----------------------------------------------------------------------
    public FormActivity()
    {
      // Copy the static parameters and then reset them, so each set of parameters reaches only the
      // next instance constructed.
      m_aForm = FormParam;
      m_nMode = ModeParam;
      m_sTitle = TitleParam;

      FormParam = null;
      ModeParam = FormMode.OkCancel;
      TitleParam = null;
    }

    // -----------------------------------------------------------------------
    protected void SetForm(FormFragment aForm)
    {
      // Replaces the form taken from FormParam; it affects what is shown only if called before
      // OnCreate runs.
      m_aForm = aForm;
    }

    // -----------------------------------------------------------------------
    protected override void OnCreate(Bundle aBundle)
    {
      //Hide ActionBar
      if (ActionBar != null)
        ActionBar.Hide();

      base.OnCreate(aBundle);

      Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.background));

      // Recreated by the system after the process ended, the activity has no form: the static
      // parameter was lost with the process, so there is nothing to show.
      if (m_aForm == null)
      {
        Finish();
        return;
      }

      // The title view and buttons below are looked up in the view returned here, so they must
      // come from the fragment's layout.
      View aView = ReplaceFragment(0, m_aForm);

      if (m_sTitle != null)
      {
        // If the fragment's layout has no title view, the title goes to the activity instead.
        TextView aTitleView = (TextView)aView.FindViewById(Android.Resource.Id.Title);
        if (aTitleView != null)
        {
          aTitleView.Text = m_sTitle;
        }
        else
        {
          Title = m_sTitle;
        }
      }

      m_aOKButton = (Button)aView.FindViewById(Resource.Id.ok);
      m_aCancelButton = (Button)aView.FindViewById(Resource.Id.cancel);

      if (m_aOKButton != null)
      {
        // In any mode other than OkCancel, OK is hidden and Cancel is relabelled as back.
        // Invisible keeps the button's space in the layout.
        m_aOKButton.Visibility = m_nMode == FormMode.OkCancel ? ViewStates.Visible : ViewStates.Invisible;

        m_aOKButton.Click += OKButton_Click;
      }

      if (m_aCancelButton != null)
      {
        m_aCancelButton.Text = GetString(m_nMode == FormMode.OkCancel ? Android.Resource.String.Cancel : Resource.String.forms_back);

        m_aCancelButton.Click += CancelButton_Click;
      }

      // Sets the initial enabled state before subscribing, since the event only reports later
      // changes.
      _UpdateButtons();

      m_aForm.FormAcceptableEvent += Form_FormAcceptableEvent;

      if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
      {
        Window.SetFlags(Android.Views.WindowManagerFlags.LocalFocusMode, Android.Views.WindowManagerFlags.LocalFocusMode);
      }
    }

    protected override void OnResume()
    {
      base.OnResume();
      // Runs on every resume so message boxes use the activity that is currently in front.
      MsgBoxImpl.SetContext(this, ((AppBase.AppBase)AppBase.AppBase.Singleton).Caption);
    }

    // -----------------------------------------------------------------------
    public override void OnBackPressed()
    {
      // Back closes only if FormCancel agrees. Unlike the Cancel button, it leaves the result to
      // the base class.
      if (m_aForm.FormCancel())
      {
        base.OnBackPressed();
      }
    }

    // -----------------------------------------------------------------------
    private void OKButton_Click(object aSender, EventArgs e)
    {
      if (m_aForm.FormOK())
      {
        SetResult(Result.Ok);
        Finish();
      }
    }

    // -----------------------------------------------------------------------
    private void CancelButton_Click(object aSender, EventArgs e)
    {
      if (m_aForm.FormCancel())
      {
        SetResult(Result.Canceled);
        Finish();
      }
    }

    // -----------------------------------------------------------------------
    private void Form_FormAcceptableEvent(object sender, EventArgs e)
    {
      _UpdateButtons();
    }

    // -----------------------------------------------------------------------
    private void _UpdateButtons()
    {
      if (m_aOKButton != null)
      {
        // Updated even when OK is invisible, which keeps its state consistent if it is shown.
        m_aOKButton.Enabled = m_aForm.Acceptable;
      }
    }

    // -------------------------------------------------------------------------
    private FormFragment m_aForm;
    private FormMode m_nMode;
    private string m_sTitle;
    private Button m_aOKButton;
    private Button m_aCancelButton;

    // -----------------------------------------------------------------------
    public static FormFragment FormParam;
    /// <summary>
    /// Resetting this in the constructor restores the OkCancel default for the next caller.
    /// </summary>
    public static FormMode ModeParam;
    public static string TitleParam;
  }
}
