/*
 * Lets the user pick one password entry from a keychain to answer an autofill request. The search
 * box text is the filter: each edit rebuilds the adapter's list from the keychain, falling back to
 * every password entry when the filter matches nothing. Tapping a row hands that entry to the
 * hosting autofill activity and closes it. The adapter also serves as the ready flag, since
 * _UpdateList does nothing while it is null.
 */
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Content;
using Android.Widget;
using Android.Content.PM;
using static Quatetec.Encryption.Keychain;
using Android.Text;

namespace Galvira
{
	internal class StartActivityAutofillSelectFragment : Galvira.BotUtil.BotFragment
	{
		private const string LOGTAG = "StartActivityListFragment";


		public StartActivityAutofillSelectFragment(StartActivity aStartActivity, Quatetec.KeychainEx aKeychain, string sInitialFIlter)
            : base()
		{
			m_aStartActivity = aStartActivity;
			m_aKeychain = aKeychain;
			m_sFilter = sInitialFIlter;
		}


		public override Android.Views.View OnCreateView(Android.Views.LayoutInflater aLayoutInflater, Android.Views.ViewGroup aViewGroup, Android.OS.Bundle aBundle)
		{
			Android.Views.View aView = aLayoutInflater.Inflate(Resource.Layout.select, aViewGroup, false);

			m_aListPromptTextView = (TextView)aView.FindViewById(Resource.Id.textViewListPrompt);
			m_aListView = (ListView)aView.FindViewById(Android.Resource.Id.List);
			m_aCloudConnectionTextView = (TextView)aView.FindViewById(Resource.Id.textViewCloudConnection);
			m_aCloudConnectionLinearLayout = (LinearLayout)aView.FindViewById(Resource.Id.linearLayoutCloudConnection);

			m_aSearchEditText = (EditText)aView.FindViewById(Resource.Id.editTextSearch);
			m_aSearchEditText.AfterTextChanged += SearchEditText_AfterTextChanged;
			// Setting Text fires AfterTextChanged before the adapter exists, so _UpdateList
			// returns early at that point; the explicit call below fills the list once the adapter
			// is attached.
			m_aSearchEditText.Text = m_sFilter;

			m_aAdapter = new StartActivityAutofillSelectAdapter(m_aStartActivity);
			m_aListView.Adapter = m_aAdapter;
			// the following registers this ListView for ContextMenu events, so OnCreateContextMenu() is called
			this.Activity.RegisterForContextMenu(m_aListView);

			_UpdateList();

			m_aListView.ItemClick += ListView_ItemClick;

			return aView;
		}


		private void SearchEditText_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
		{
			_UpdateList();
		}


		public override void OnDestroyView()
		{
			// unregister event handlers

			m_aListView.ItemClick -= ListView_ItemClick;

			// null references to widgets	

			m_aListPromptTextView = null;
			m_aListView = null;
			m_aCloudConnectionTextView = null;
			m_aCloudConnectionLinearLayout = null;

			// shut down the adapter

			m_aAdapter.NotifyDataSetInvalidated();
			// Once the adapter is null, any later text-change event that reaches _UpdateList
			// returns at its null check instead of touching the disposed adapter.
			m_aAdapter.Dispose();
			m_aAdapter = null;

			// let the _AsyncCompleted() know we're been destoyed

			m_fDestroyed = true;
		}


		public override void OnStart()
		{
			BotUtil.Bot.HideSoftInput(this.Activity);
		}


		public override void OnStop()
		{
		}


		private void ListView_ItemClick(object aSender, AdapterView.ItemClickEventArgs e)
		{
			int nPosition = e.Position;
			GenericEntry aItem = m_aAdapter.Items[nPosition];

            // The host must be an AutofillStartActivity; the entry at the tapped position is
            // passed to it and the activity is finished, which ends the selection.
            AutofillStartActivity aActivity = m_aStartActivity as AutofillStartActivity;
            aActivity.RespondToAutofill(aItem);

            m_aStartActivity.Finish();
		}


		private void _UpdateList()
		{
			if (m_aAdapter == null)
			{
				return;
			}

			// The filter is read from the box on every rebuild, which keeps m_sFilter in step with
			// the text the current list was built from.
			m_sFilter = m_aSearchEditText.Text;

			// only keychain and keyfile password entries

			List<GenericEntry> aEntryList = m_aKeychain.GetEntriesFiltered(GenericEntry.EntryType.Password, "", m_sFilter, true);
			if (aEntryList.Count == 0)
			{
				// Example: a filter of "bank" that matches no entry gives an empty list, so the
				// query is repeated with an empty filter and the full password list is shown
				// instead of an empty one.
				aEntryList = m_aKeychain.GetEntriesFiltered(GenericEntry.EntryType.Password, "", "", true);
			}
			m_aAdapter.Items = aEntryList;
			m_aAdapter.NotifyDataSetChanged();
		}


		private StartActivity m_aStartActivity;
		private StartActivityAutofillSelectAdapter m_aAdapter;
		private Quatetec.KeychainEx m_aKeychain;
		private TextView m_aListPromptTextView;
		private ListView m_aListView;
		private TextView m_aCloudConnectionTextView;
		private EditText m_aSearchEditText;
		private WalletInfo m_aContextWalletInfo;
		private bool m_fLoginAfterPull;
		private bool m_fMergeAfterFindAllFiles;
		private bool m_fDestroyed;
		private string m_sFilter;
		private LinearLayout m_aCloudConnectionLinearLayout;
    }
}
