/*
 * Drives the start screen's wallet list. It binds a list adapter to the WalletManager, wires the
 * add, cloud, refresh and info buttons and a per-row context menu, and turns taps into opening,
 * pulling, pushing or deleting a wallet through the StartActivity. The wallet being acted on is
 * held in m_aContextWalletInfo across asynchronous cloud work. Meanwhile m_fMergeAfterFindAllFiles
 * and m_fLoginAfterPull tell _AsyncCompleted what to do when the next matching operation finishes.
 * Manager events are subscribed in OnCreateView and removed in OnDestroyView, and m_fDestroyed
 * stops handlers from touching widgets once the view is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.Content.PM;


namespace Galvira
{
    internal class StartActivityListFragment : Galvira.BotUtil.BotFragment
	{
		private const string LOGTAG = "StartActivityListFragment";


		public StartActivityListFragment(StartActivity aStartActivity)
            : base()
		{
			m_aStartActivity = aStartActivity;
			// The manager is captured once, so the same instance is used both to subscribe and to
			// unsubscribe events.
			m_aWalletManager = aStartActivity.WalletManager;
		}


		public override Android.Views.View OnCreateView(Android.Views.LayoutInflater aLayoutInflater, Android.Views.ViewGroup aViewGroup, Android.OS.Bundle aBundle)
		{
			Android.Views.View aView = aLayoutInflater.Inflate(Resource.Layout.start, aViewGroup, false);

			m_aListPromptTextView = (TextView)aView.FindViewById(Resource.Id.textViewListPrompt);
			m_aListView = (ListView)aView.FindViewById(Android.Resource.Id.List);
			m_aCloudConnectionTextView = (TextView)aView.FindViewById(Resource.Id.textViewCloudConnection);
			m_aAddImageButton = (ImageButton)aView.FindViewById(Resource.Id.imageButtonAdd);
			m_aCloudImageButton = (ImageButton)aView.FindViewById(Resource.Id.imageButtonCloud);
			m_aRefreshImageButton = (ImageButton)aView.FindViewById(Resource.Id.imageButtonRefresh);
			m_aInfoImageButton = (ImageButton)aView.FindViewById(Resource.Id.imageButtonInfo);
			m_aCloudConnectionLinearLayout = (LinearLayout)aView.FindViewById(Resource.Id.linearLayoutCloudConnection);

			// Feature flags decide whether creating keychains and connecting a cloud are offered;
			// a disallowed feature removes its button from the layout.
			m_aAddImageButton.Visibility = AppBase.App.IsFeatureAllowed(AppBase.App.Feature.CreateKeychain) ? ViewStates.Visible : ViewStates.Gone;
			m_aCloudImageButton.Visibility = AppBase.App.IsFeatureAllowed(AppBase.App.Feature.ConnectCloud) ? ViewStates.Visible : ViewStates.Gone;

			// the following registers this ListView for ContextMenu events, so OnCreateContextMenu() is called

			Activity.RegisterForContextMenu(m_aListView);
			// The ListView shows this empty view while the adapter reports zero wallets.
			m_aListView.EmptyView = aView.FindViewById(Android.Resource.Id.Empty);

			// The WalletManager itself is passed as the row list, so the adapter reads live data
			// and a refresh only needs NotifyDataSetChanged.
			m_aAdapter = new StartActivityListAdapter(m_aStartActivity, m_aWalletManager);
			m_aListView.Adapter = m_aAdapter;

			// This call writes the cloud-connection widgets, so it has to come after the
			// FindViewById calls above.
			_RefreshListView();

			// hook up events

			m_aListView.ItemClick += ListView_ItemClick;
			m_aAddImageButton.Click += AddImageButton_Click;
			m_aCloudImageButton.Click += CloudImageButton_Click;
			m_aRefreshImageButton.Click += RefreshImageButton_Click;
			m_aInfoImageButton.Click += InfoImageButton_Click;

			// These subscriptions tie the long-lived manager to this fragment; OnDestroyView
			// removes each one.
			m_aWalletManager.AsyncCompleted += WalletManager_AsyncCompleted;
			m_aWalletManager.WalletListChanged += WalletManager_WalletListChanged;
			m_aWalletManager.CloudAuthorizedChanged += WalletManager_CloudAuthorizedChanged;

			return aView;
		}


		/// <summary>
		/// Teardown drops the button handlers, the widget references and the adapter, then detaches
		/// the manager events. Any handler that still runs afterwards sees m_fDestroyed and returns
		/// without using the nulled widgets.
		/// </summary>
		public override void OnDestroyView()
		{
			// unregister event handlers

			m_aListView.ItemClick -= ListView_ItemClick;
			m_aAddImageButton.Click -= AddImageButton_Click;
			m_aCloudImageButton.Click -= CloudImageButton_Click;
			m_aRefreshImageButton.Click -= RefreshImageButton_Click;
			m_aInfoImageButton.Click -= InfoImageButton_Click;

			// null references to widgets	

			m_aListPromptTextView = null;
			m_aListView = null;
			m_aCloudConnectionTextView = null;
			m_aAddImageButton = null;
			m_aCloudImageButton = null;
			m_aRefreshImageButton = null;
			m_aInfoImageButton = null;
			m_aCloudConnectionLinearLayout = null;

			// shut down the adapter

			m_aAdapter.NotifyDataSetInvalidated();
			m_aAdapter.Dispose();
			m_aAdapter = null;

			// detach events

			m_aWalletManager.AsyncCompleted -= WalletManager_AsyncCompleted;
			m_aWalletManager.WalletListChanged -= WalletManager_WalletListChanged;
			m_aWalletManager.CloudAuthorizedChanged -= WalletManager_CloudAuthorizedChanged;

			// let the _AsyncCompleted() know we're been destoyed

			m_fDestroyed = true;
		}


		public override void OnStart()
		{
			BotUtil.Bot.HideSoftInput(this.Activity);
		}


		public override void OnStop()
		{
			// Leaving the screen cancels whatever cloud operation the manager is running.
			m_aWalletManager.CloudCancel();
		}


		/// <summary>
		/// Builds the row menu from startrowsub and records the long-pressed wallet in
		/// m_aContextWalletInfo for OnContextItemSelected. Delete is enabled only for an available
		/// wallet, while rename, change password and both sync items are hidden.
		/// </summary>
		public override void OnCreateContextMenu(Android.Views.IContextMenu aMenu, Android.Views.View aView, Android.Views.IContextMenuContextMenuInfo aMenuInfo)
		{
			base.OnCreateContextMenu(aMenu, aView, aMenuInfo);

            Activity.MenuInflater.Inflate(Resource.Menu.startrowsub, aMenu);

			var aContextMenuInfo = (AdapterView.AdapterContextMenuInfo)aMenuInfo;
			int nPosition = aContextMenuInfo.Position;

			// An out-of-range position returns before any menu item is configured and leaves
			// m_aContextWalletInfo as it was.
			if (nPosition < 0 || nPosition >= m_aWalletManager.Count)
			{
				return;
			}

			m_aContextWalletInfo = m_aWalletManager[nPosition];
			aMenu.SetHeaderTitle(m_aContextWalletInfo.WalletName);


			bool fIsAvailable = m_aContextWalletInfo.IsAvailable;
			bool fIsWalletOrKeychain = m_aContextWalletInfo.IsWalletOrKeychain;

			var aDeleteFileMenuItem = aMenu.FindItem(Resource.Id.menuDeletefileContextrow);
			aDeleteFileMenuItem.SetEnabled(fIsAvailable);

			var aRenameFileMenuItem = aMenu.FindItem(Resource.Id.menuRenamefileContextrow);
			aRenameFileMenuItem.SetVisible(false);

			var aChangePasswordFileMenuItem = aMenu.FindItem(Resource.Id.menuPasswordContextrow);
			aChangePasswordFileMenuItem.SetVisible(false);

			var aCloudSyncUpMenuItem = aMenu.FindItem(Resource.Id.menuCloudSyncUpContextrow);
			aCloudSyncUpMenuItem.SetVisible(false);

			var aCloudSyncDownMenuItem = aMenu.FindItem(Resource.Id.menuCloudSyncDownContextrow);
			aCloudSyncDownMenuItem.SetVisible(false);
		}


		public override bool OnContextItemSelected(IMenuItem aMenuItem)
		{
            // With no recorded wallet, the menu event is reported as unhandled.
            if (m_aContextWalletInfo == null)
			{
				return false;
			}

			Galvira.Util.CloudFile aCloudFile = m_aContextWalletInfo.CloudFile;

			switch (aMenuItem.ItemId)
			{
				case Resource.Id.menuDeletefileContextrow:
					// Delete runs at once with no confirmation dialog; the null arguments are fine
					// because the handler does not read them.
					DeleteMenuItem_OKClicked(null, null);
					return true;

				case Resource.Id.menuRenamefileContextrow:
					m_aStartActivity.ShowRename(m_aContextWalletInfo);
					// Rename and change password hand the wallet over and then clear it, so a
					// later menu event without a new long-press is reported as unhandled.
					m_aContextWalletInfo = null;
					return true;

				case Resource.Id.menuPasswordContextrow:
					m_aStartActivity.StartChangePassword(m_aContextWalletInfo);
					m_aContextWalletInfo = null;
					return true;

				case Resource.Id.menuCloudSyncUpContextrow:
					// A locally outdated wallet first shows the _sync_overwrite confirmation,
					// where OK pushes and Cancel does nothing. In any other state, running cloud
					// work is cancelled and the push starts at once.
					if (m_aContextWalletInfo.SyncState == WalletSyncState.LocalOutdated)
					{
						var aAlert = new AlertDialog.Builder(this.Activity);
						aAlert.SetTitle(m_aContextWalletInfo.WalletName);
						aAlert.SetIcon(Android.Resource.Drawable.IcDialogInfo);
						aAlert.SetPositiveButton(Android.Resource.String.Ok, CloudPushMenuItem_OKClicked);
						aAlert.SetNegativeButton(Android.Resource.String.Cancel, ContextMenuItem_CancelClicked);
						aAlert.SetMessage(Resource.String._sync_overwrite);
						aAlert.Show();
					}
					else
					{
						m_aWalletManager.CloudCancel();
                        m_aStartActivity.CloudPushWallet(m_aContextWalletInfo);
                    }
					return true;
			}

			return base.OnContextItemSelected(aMenuItem);
		}


		/// <summary>
		/// A tap opens the wallet, with three exceptions. Non-wallet rows only show a message. A
		/// keychain tapped while the cloud is still finding all files has its open deferred to
		/// _AsyncCompleted. A wallet that is locally outdated or remote only is pulled first and
		/// opened when the pull completes.
		/// </summary>
		private void ListView_ItemClick(object aSender, AdapterView.ItemClickEventArgs e)
		{
			int nPosition = e.Position;
			if (nPosition < 0 || nPosition >= m_aWalletManager.Count)
			{
				return;
			}

			m_aContextWalletInfo = m_aWalletManager[nPosition];
			if(!m_aContextWalletInfo.IsWalletOrKeychain)
            {
				// model lists need a rework
				Galvira.Util.MsgBox.ShowInfo(Resource.String._remote_merge_failed);
				return;
            }
			if (m_aContextWalletInfo is Quatetec.KeychainInfo)
            {
				if(m_aStartActivity.WalletManager.Cloud != null)
                {
					if(m_aStartActivity.WalletManager.Cloud.State == Galvira.Util.CloudState.FindingAllFiles)
                    {
						// best we can do for now is optimistically assume we will be able to merge after FindAllFiles async has 
						// completed. else if it fails we'll just log it as LocalOnly, which usually resolves itself after the 
						// next cloud connect (even if remote is empty) as LocalOnly there tries to merge anyway.
						m_aStartActivity._ShowProgressDialog(m_aContextWalletInfo.WalletName, Resource.String._cloud_syncing);
						m_fMergeAfterFindAllFiles = true;
						return;
					}
				}
			}

			// Example: tapping a RemoteOnly wallet calls CloudPullMenuItem_YesClicked, which sets
			// m_fLoginAfterPull and starts a pull; when the CloudPullFile completion arrives,
			// _AsyncCompleted selects the wallet. InSync, LocalOnly and other states cancel cloud
			// work and select the wallet directly.
			switch (m_aContextWalletInfo.SyncState)
			{
				case WalletSyncState.LocalOutdated: CloudPullMenuItem_YesClicked(null, null); break;
				case WalletSyncState.RemoteOnly:    CloudPullMenuItem_YesClicked(null, null); break;
				default:
					m_aWalletManager.CloudCancel();
					m_aStartActivity.Select(m_aContextWalletInfo);
					break;
			}
		}


		private void AddImageButton_Click(object sender, System.EventArgs e)
		{
			// The add, cloud and info buttons cancel running cloud work before leaving the list,
			// whereas refresh calls CloudRefresh without cancelling first.
			m_aWalletManager.CloudCancel();
			m_aStartActivity.NewWallet();
		}


		private void CloudImageButton_Click(object sender, System.EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.ShowCloudMenu();
		}


		private void RefreshImageButton_Click(object sender, System.EventArgs e)
		{
			m_aStartActivity.CloudRefresh();
		}


		private void InfoImageButton_Click(object sender, System.EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.ShowAbout();
		}


		/// <summary>
		/// Completions are forwarded only while the view exists, since _AsyncCompleted updates
		/// widgets.
		/// </summary>
		private void WalletManager_AsyncCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (!m_fDestroyed)
			{
				_AsyncCompleted(e);
			}
		}


		private void WalletManager_WalletListChanged(object sender, WalletListChangedEventArgs e)
		{
			if (!m_fDestroyed)
			{
				_RefreshListView();

				// OpenKeychainAfterRefresh is a one-shot request from the activity. It is cleared
				// before the lookup, so it is acted on for one list change even when no keychain
				// matches.
				if((Activity as StartActivity).OpenKeychainAfterRefresh)
                {
					(Activity as StartActivity).OpenKeychainAfterRefresh = false;

					string name = new Quatetec.KeychainHelper().GetDefaultKeychainName();
					// An empty default name means there is nothing to open; otherwise the first
					// KeychainInfo whose name equals it is opened through _OpenWallet.
					if (name != "")
                    {
						var keychains = m_aWalletManager.GetKeychainList(false);
						Quatetec.KeychainInfo kc = null;
						foreach (var info in keychains)
                        {
							if(info.WalletName == name && info is Quatetec.KeychainInfo)
                            {
								kc = (Quatetec.KeychainInfo)info;
								break;
                            }
                        }

						if (kc != null)
							_OpenWallet(kc);
                    }
                }
			}
		}

        /// <summary>
        /// Applies the same checks as ListView_ItemClick, including the deferral while the cloud
        /// finds all files, but then selects the wallet without looking at its sync state.
        /// </summary>
        private void _OpenWallet(WalletInfo info)
        {
            m_aContextWalletInfo = info;
            if (!m_aContextWalletInfo.IsWalletOrKeychain)
            {
                // model lists need a rework
                Galvira.Util.MsgBox.ShowInfo(Resource.String._remote_merge_failed);
                return;
            }
            if (m_aContextWalletInfo is Quatetec.KeychainInfo)
            {
                if (m_aStartActivity.WalletManager.Cloud != null)
                {
                    if (m_aStartActivity.WalletManager.Cloud.State == Galvira.Util.CloudState.FindingAllFiles)
                    {
                        // best we can do for now is optimistically assume we will be able to merge after FindAllFiles async has 
                        // completed. else if it fails we'll just log it as LocalOnly, which usually resolves itself after the 
                        // next cloud connect (even if remote is empty) as LocalOnly there tries to merge anyway.
                        m_aStartActivity._ShowProgressDialog(m_aContextWalletInfo.WalletName, Resource.String._cloud_syncing);
                        m_fMergeAfterFindAllFiles = true;
                        return;
                    }
                }
            }

                m_aStartActivity.Select(m_aContextWalletInfo);
        }

        private void WalletManager_CloudAuthorizedChanged(object sender, EventArgs e)
		{
			if (!m_fDestroyed)
			{
				_RefreshListView();
			}
		}


		private void DeleteMenuItem_OKClicked(object sender, EventArgs e)
		{
			if (m_aContextWalletInfo != null)
			{
				m_aWalletManager.DeleteWallet(m_aContextWalletInfo, false);
				m_aContextWalletInfo = null;
			}
		}


		private void CloudPushMenuItem_OKClicked(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			// Unlike the pull-and-open path, this leaves m_aContextWalletInfo set and raises no
			// flag, so the push completion only refreshes the list.
			m_aStartActivity.CloudPushWallet(m_aContextWalletInfo);
		}


		private void CloudPullMenuItem_OKClicked(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.CloudPullWallet(m_aContextWalletInfo);
		}


		/// <summary>
		/// Pulls the wallet and marks it to be opened once the CloudPullFile completion reaches
		/// _AsyncCompleted.
		/// </summary>
		private void CloudPullMenuItem_YesClicked(object sender, EventArgs e)
		{
			m_fLoginAfterPull = true;
			m_aWalletManager.CloudCancel();
			m_aStartActivity.CloudPullWallet(m_aContextWalletInfo);
		}
		

		private void CloudPullMenuItem_NoClicked(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.Select(m_aContextWalletInfo);
			m_aContextWalletInfo = null;
		}


		/// <summary>
		/// Cancelling the overwrite dialog takes no action and leaves the recorded wallet in place.
		/// </summary>
		private void ContextMenuItem_CancelClicked(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Handles every manager completion, and the spinner is always hidden first. A cancelled or
		/// failed operation clears the wallet and both flags and logs any error. A successful one
		/// refreshes the list, then advances whichever pending open matches the completion type and
		/// leaves the flags untouched for other types.
		/// </summary>
		private void _AsyncCompleted(AsyncCompletedEventArgs e)
		{
			m_aStartActivity.ShowProgressSpinner(false);

			if (e.Cancelled || e.Error != null)
			{
				m_aContextWalletInfo = null;
				m_fLoginAfterPull = false;
				m_fMergeAfterFindAllFiles = false;

				if (e.Error != null)
				{
					Android.Util.Log.Error(LOGTAG, e.Error.Message);
				}
			}
			else
			{
				_RefreshListView();

				bool fIsFindAllFiles = e is Galvira.Util.CloudFindAllFilesAsyncCompletedEventArgs;
				bool fIsPullFile = e is Galvira.Util.CloudPullFileAsyncCompletedEventArgs;

				if (m_fMergeAfterFindAllFiles && fIsFindAllFiles)
				{
					// best effort sync of header to pull keychain details like tabs, icons, flag,... (we won't need a full pull)
					m_fMergeAfterFindAllFiles = false;
					// Example: a keychain tapped during FindingAllFiles gets its header synced
					// here. If no remote match is found it opens locally right away. Otherwise
					// m_fLoginAfterPull is set and the pulling dialog is shown, and the wallet
					// opens when a later CloudPullFile completion arrives.
					bool fMatched = m_aStartActivity.WalletManager.SyncKeychainHeader(m_aContextWalletInfo, true);
					if (!fMatched)
					{
						m_aStartActivity.Select(m_aContextWalletInfo);
						m_aContextWalletInfo = null;
					}
					else
					{
						// open the keychain still pending grid update later in _AsyncCompleted(e)
						m_fLoginAfterPull = true;
						m_aStartActivity.ShowProgressSpinner(true);
						m_aStartActivity._ShowProgressDialog(m_aContextWalletInfo.WalletName, Resource.String._cloud_pulling);
                    }
				}
				else if (m_fLoginAfterPull && fIsPullFile)
				{
					m_fLoginAfterPull = false;
					m_aStartActivity.Select(m_aContextWalletInfo);
					m_aContextWalletInfo = null;
				}
			}
		}


		/// <summary>
		/// Refreshes the rows from the live manager list. It shows the cloud-connection bar with
		/// the service's display name while a cloud service is set, and hides the bar otherwise.
		/// </summary>
		private void _RefreshListView()
		{
			m_aAdapter.NotifyDataSetChanged();

			Galvira.Util.ICloudService aICloudService = m_aWalletManager.Cloud;
			if (aICloudService != null)
			{
				m_aCloudConnectionTextView.Text = string.Format(GetString(Resource.String._cloud_connection), aICloudService.DisplayName);
				m_aCloudConnectionLinearLayout.Visibility = ViewStates.Visible;
			}
			else
			{
				m_aCloudConnectionLinearLayout.Visibility = ViewStates.Gone;
			}
		}


		private StartActivity m_aStartActivity;
		private StartActivityListAdapter m_aAdapter;
		private WalletManager m_aWalletManager;
		private TextView m_aListPromptTextView;
		private ListView m_aListView;
		private TextView m_aCloudConnectionTextView;
		private ImageButton m_aAddImageButton;
		private ImageButton m_aCloudImageButton;
		private ImageButton m_aRefreshImageButton;
		private ImageButton m_aInfoImageButton;
		/// <summary>
		/// Wallet targeted by the last tap or long-press. It is kept across async cloud operations
		/// and cleared by several of the paths that finish with it, as well as on any failed or
		/// cancelled operation.
		/// </summary>
		private WalletInfo m_aContextWalletInfo;
		/// <summary>
		/// Set when a pull was started in order to open a wallet; _AsyncCompleted consumes it on
		/// the next CloudPullFile completion.
		/// </summary>
		private bool m_fLoginAfterPull;
		/// <summary>
		/// Set when a keychain was tapped during FindingAllFiles; consumed on the next
		/// CloudFindAllFiles completion.
		/// </summary>
		private bool m_fMergeAfterFindAllFiles;
		/// <summary>
		/// Set at the end of OnDestroyView and checked by each of the three manager event handlers.
		/// </summary>
		private bool m_fDestroyed;
		private LinearLayout m_aCloudConnectionLinearLayout;
    }
}
