/*
 * Shows a name-entry screen for StartActivity, prefilled with its CreateWalletName and used for
 * both creating and renaming, depending on the state passed in. Every text change re-checks
 * whether OK is enabled. OK or the keyboard action hands a non-empty name to
 * StartActivity.SetName, and Cancel calls BackState. Handlers attached in OnCreateView are
 * detached in OnDestroyView, and the widget fields are cleared there, so OnCreateView must run
 * before any handler or OnStart.
 */
using Android.Content;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Util;
using Galvira.SubFS;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Timers;

namespace Quatetec
{
  // --------------------------------------------------------------------------
  internal class StartActivitySetNameFragment : BotFragment
  {
    /// <summary>
    /// Receives the SetName and BackState calls; the fragment only reads CreateWalletName from it.
    /// </summary>
    private StartActivity m_aStartActivity;
    /// <summary>
    /// Only Rename changes the screen; any other state keeps the layout's own title and OK label.
    /// </summary>
    private StartActivityState m_nSetNameState;
    private EditText m_aSetNameEditText;
    private Button m_aCancelButton;
    private Button m_aOKButton;

    public StartActivitySetNameFragment(StartActivity aStartActivity, StartActivityState nSetNameState)
    {
      m_aStartActivity = aStartActivity;
      m_nSetNameState = nSetNameState;
    }

    public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
    {
      View aView = aLayoutInflater.Inflate(Resource.Layout.startactivity_setname, aViewGroup, false);

      m_aSetNameEditText = (EditText)aView.FindViewById(Resource.Id.setname);

      m_aCancelButton = (Button)aView.FindViewById(Resource.Id.cancel);
      m_aOKButton = (Button)aView.FindViewById(Resource.Id.ok);

      // The prefill runs before TextChanged is attached, so it fires no handler; the explicit
      // check below covers it instead.
      m_aSetNameEditText.Text = m_aStartActivity.CreateWalletName;

      m_aSetNameEditText.TextChanged += SetNameEditText_TextChanged;
      m_aSetNameEditText.EditorAction += SetNameEditText_EditorAction;
      m_aCancelButton.Click += CancelButton_Click;
      m_aOKButton.Click += OKButton_Click;

      // Rename reuses the create-name layout and only swaps the title and the OK label.
      if (m_nSetNameState == StartActivityState.Rename)
      {
        TextView aTextView = (TextView)aView.FindViewById(Resource.Id.title);
        aTextView.Text = GetString(Resource.String.startactivity_renamewallettitle);

        m_aOKButton.Text = GetString(Android.Resource.String.Ok);
      }

      // Run once at creation so that OK starts disabled when the prefilled name is empty.
      _SetNameAcceptable();

      return aView;
    }

    public override void OnDestroyView()
    {
      // The handlers are detached before the references are dropped, so the old widgets no longer
      // call back into this fragment.
      m_aSetNameEditText.TextChanged -= SetNameEditText_TextChanged;
      m_aSetNameEditText.EditorAction -= SetNameEditText_EditorAction;
      m_aCancelButton.Click -= CancelButton_Click;
      m_aOKButton.Click -= OKButton_Click;

      m_aSetNameEditText = null;
      m_aCancelButton = null;
      m_aOKButton = null;
    }

    public override void OnStart()
    {
      // Runs on every start, so the name field gets the focus again when the fragment returns.
      Bot.RequestFocus(Activity, m_aSetNameEditText);
    }

    private void SetNameEditText_TextChanged(object sender, EventArgs e)
    {
      _SetNameAcceptable();
    }

    /// <summary>
    /// The keyboard action acts as OK; it is marked handled so the editor does not also apply its
    /// default action.
    /// </summary>
    private void SetNameEditText_EditorAction(object aSender, TextView.EditorActionEventArgs e)
    {
      OKButton_Click(m_aOKButton, EventArgs.Empty);
      e.Handled = true;
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
      // Goes back without passing on the typed text.
      m_aStartActivity.BackState();
    }

    private void OKButton_Click(object sender, EventArgs e)
    {
      string sName = m_aSetNameEditText.Text;
      // This guards the keyboard path, which bypasses the disabled OK button.
      if (sName == null || sName == "")
      {
        return;
      }

      // The text is passed exactly as typed, with no trimming, so a name of only spaces, such as "
      // ", is accepted.
      m_aStartActivity.SetName(sName);
    }

    private bool _SetNameAcceptable()
    {
      // This is the same condition as the empty check in OKButton_Click: any character, whitespace
      // included, enables OK.
      bool bAcceptable = m_aSetNameEditText.Length() > 0;
      m_aOKButton.Enabled = bAcceptable;
      return bAcceptable;
    }
  }
}
