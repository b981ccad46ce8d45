/*
 * Lets the user enter a wallet name, preset from StartActivity.CreateWalletName, and passes a
 * non-empty result to StartActivity.SetName; Cancel returns through BackState. The OK button is
 * enabled only while the field holds text, and this is rechecked on every text change. In the
 * Rename state the title and OK label change, but the same SetName call is made.
 */
using Galvira.BotUtil;
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.Annotations;
using Android.Support.V4.App;
using Android.Text;

namespace Galvira
{
	/// <summary>
	/// This class is used for displaying the set name device view.
	/// </summary>
	internal class StartActivitySetNameFragment : BotFragment
		{
		StartActivity m_aStartActivity;
		StartActivityState m_nSetNameState;

		EditText m_aSetNameEditText;
		Button m_aCancelButton;
		Button m_aOKButton;


		public StartActivitySetNameFragment (StartActivity aStartActivity, StartActivityState nSetNameState)
			{
			m_aStartActivity = aStartActivity;
			m_nSetNameState= nSetNameState;
			}


		public override View OnCreateView (LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle)
			{
			View aView = aLayoutInflater.Inflate (Resource.Layout.StartActivitySetNameFragment, aViewGroup, false);

			// create references
			m_aSetNameEditText = (EditText)aView.FindViewById (Resource.Id.SetNameEditText);
			m_aCancelButton = (Button)aView.FindViewById (Resource.Id.CancelButton);
			m_aOKButton = (Button)aView.FindViewById (Resource.Id.OKButton);

			// preset input with next name
			m_aSetNameEditText.Text = m_aStartActivity.CreateWalletName;

			m_aSetNameEditText.TextChanged += SetNameEditText_TextChanged;
			m_aSetNameEditText.EditorAction += SetNameEditText_EditorAction;
			m_aCancelButton.Click += CancelButton_Click;
			m_aOKButton.Click += OKButton_Click;

			// Rename reuses the create layout, swapping only the title and using the system OK
			// label.
			if(m_nSetNameState == StartActivityState.Rename)
				{
				// Update title bar
				TextView aTitleTextView = (TextView)aView.FindViewById (Resource.Id.SetNameTitleTextView);
				aTitleTextView.Text = GetString (Resource.String.renameWalletDialogTitleString);
				m_aOKButton.Text = GetString (Android.Resource.String.Ok);
				}

			// Runs once here because the preset name may already be empty or non-empty before any
			// TextChanged fires.
			_SetNameAcceptable ();
			return aView;
			}


		public override void OnDestroyView ()
			{
			m_aSetNameEditText.TextChanged -= SetNameEditText_TextChanged;
			m_aSetNameEditText.EditorAction -= SetNameEditText_EditorAction;
			m_aCancelButton.Click -= CancelButton_Click;
			m_aOKButton.Click -= OKButton_Click;

			m_aSetNameEditText = null;
			m_aCancelButton = null;
			m_aOKButton = null;
			}


		public override void OnStart ()
			{
			Bot.RequestFocus (Activity, m_aSetNameEditText);
			}


		private void SetNameEditText_TextChanged (object sender, EventArgs e)
			{
			_SetNameAcceptable ();
			}


		/// <summary>
		/// The keyboard action bypasses the button's Enabled state, which is why OKButton_Click
		/// checks for an empty name itself. Setting Handled consumes the action.
		/// </summary>
		private void SetNameEditText_EditorAction (object aSender, TextView.EditorActionEventArgs e)
			{
			OKButton_Click (m_aOKButton, EventArgs.Empty);	// simulate OKButton press
			e.Handled = true;
			}


		private void CancelButton_Click (object sender, EventArgs e)
			{
			m_aStartActivity.BackState ();
			}


		private void OKButton_Click (object sender, EventArgs e)
			{
			string sWalletName = m_aSetNameEditText.Text;
			// A null or empty name is ignored without feedback, and the screen stays open.
			if (sWalletName == null || sWalletName == "")
				{
				return;
				}

			m_aStartActivity.SetName (sWalletName);
			}


		/// <summary>
		/// Returns true and enables OK when the field holds at least one character; an empty field
		/// gives 0 &gt; 0, which is false, so OK is disabled.
		/// </summary>
		private bool _SetNameAcceptable ()
			{
			bool fAcceptable = m_aSetNameEditText.Length () > 0;
			m_aOKButton.Enabled = fAcceptable;

			return fAcceptable;
			}
		}
	}
