/*
 * Shows the URL entries of a keychain for an autofill request, filtered by title through a search
 * box, and hands the tapped entry to the hosting AutofillStartActivity, which is then finished.
 * Each text change re-runs _UpdateList, which queries the keychain and replaces the adapter's item
 * list. When the filter matches nothing, every URL entry is listed instead, so the list is not
 * left empty. The filter passed to the constructor is placed in the search box when the view is
 * created.
 */
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Encryption;
using Quatetec.Encryption.Keychain;
using Quatetec.Util;

namespace Quatetec
{
	internal class StartActivityAutofillSelectFragment : BotFragment
	{
		private const string LOGTAG = "StartActivityListFragment";

		private StartActivity              m_aStartActivity;
		private StartActivityAutofillSelectAdapter m_aAdapter;
		private KeychainEx                 m_aKeychain;
		private TextView                   m_aListPromptTextView;
		private ListView                   m_aListView;
		private TextView                   m_aCloudConnectionTextView;
		private EditText                   m_aSearchEditText;
		private WalletInfo                 m_aContextWalletInfo;

		private bool m_fLoginAfterPull;
		private bool m_fMergeAfterFindAllFiles;
		private bool m_fDestroyed;

		/// <summary>
		/// Cloud connection view.
		/// </summary>
		private LinearLayout m_aCloudConnectionLinearLayout;

		private string m_sFilter;

		/// <summary>
		/// The initial filter is only stored here; it reaches the search box and the query in
		/// OnCreateView.
		/// </summary>
		public StartActivityAutofillSelectFragment(StartActivity aStartActivity, KeychainEx aKeychain, string sInitialFIlter)
		{
			m_aStartActivity = aStartActivity;
			m_aKeychain      = aKeychain;
			m_sFilter = sInitialFIlter;
		}

		public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup,
										  Bundle         aBundle)
		{
			View aView = aLayoutInflater.Inflate(
				Resource.Layout.StartActivityAutofillSelectLayout, aViewGroup, false);

			m_aListPromptTextView =
				(TextView)aView.FindViewById(Resource.Id.startActivityListPrompt_TextView);
			m_aListView = (ListView)aView.FindViewById(Android.Resource.Id.List);

			m_aCloudConnectionTextView =
				(TextView)aView.FindViewById(Resource.Id.startActivityCloud_TextView);
			m_aCloudConnectionLinearLayout = (LinearLayout)aView.FindViewById(Resource.Id.cloudConnectionLinearLayout);
			
			m_aSearchEditText = (EditText)aView.FindViewById(Resource.Id.itemsFilter_EditText);
			m_aSearchEditText.AfterTextChanged += SearchEditText_AfterTextChanged;
			// Setting Text fires AfterTextChanged, but m_aAdapter is still null at this point, so
			// _UpdateList returns early; the real first fill happens at the _UpdateList call after
			// the adapter is created.
			m_aSearchEditText.Text = m_sFilter;

			m_aAdapter = new StartActivityAutofillSelectAdapter(m_aStartActivity);
			m_aListView.Adapter = m_aAdapter;

			Activity.RegisterForContextMenu(m_aListView);

			_UpdateList();

			m_aListView.ItemClick += ListView_ItemClick;

			return (aView);
		}

		/// <summary>
		/// Filter for searching.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SearchEditText_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			_UpdateList();
		}

		/// <summary>
		/// View destroyed.
		/// </summary>
		public override void OnDestroyView()
		{
			m_aListView.ItemClick -= ListView_ItemClick;

			m_aListPromptTextView          = null;
			m_aListView                    = null;
			m_aCloudConnectionTextView     = null;
			m_aCloudConnectionLinearLayout = null;

			// The list is told its data is invalid before the adapter is disposed, so it drops
			// views bound to that adapter.
			m_aAdapter.NotifyDataSetInvalidated();
			m_aAdapter.Dispose();
			m_aAdapter = null;

			m_fDestroyed = true;
		}

		public override void OnStart()
		{
			Bot.HideSoftInput(Activity);
		}

		public override void OnStop()
		{
		}

		private void ListView_ItemClick(object aSender, AdapterView.ItemClickEventArgs e)
		{
			int aPosition = e.Position;
			// The position indexes the adapter's current Items, which _UpdateList replaced on the
			// last filter change. The host must be an AutofillStartActivity for RespondToAutofill
			// to receive the entry.
			GenericEntry aEntry = m_aAdapter.Items[aPosition];
			
			(m_aStartActivity as AutofillStartActivity).RespondToAutofill(aEntry);

			m_aStartActivity.Finish();			
		}

		/// <summary>
		/// Update list.
		/// </summary>
		private void _UpdateList()
		{
			if (m_aAdapter == null)
			{
				return;
			}

			// The filter is read back from the box on every call, so m_sFilter follows what the
			// user typed.
			m_sFilter = m_aSearchEditText.Text;
			List<GenericEntry> vFiltered = m_aKeychain.GetEntriesFiltered(GenericEntry.EntryType.eUrl, "", m_sFilter,
			                                                              fTitleOnly: true);

			// Example: filter "xyz" with no matching title yields 0 entries, so the unfiltered URL
			// list is queried and shown.
			if (vFiltered.Count == 0)
			{
				vFiltered = m_aKeychain.GetEntriesFiltered(GenericEntry.EntryType.eUrl, "", "", fTitleOnly: true);
			}

			m_aAdapter.Items = vFiltered;
			// The adapter's Count reads the new list, and NotifyDataSetChanged makes the ListView
			// redraw its rows.
			m_aAdapter.NotifyDataSetChanged();
		}
	}
}
