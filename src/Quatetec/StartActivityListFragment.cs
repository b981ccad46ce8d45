/*
 * Lists the WalletManager's wallets and keychains, and turns taps, toolbar buttons and a context
 * menu into open, delete and cloud push or pull actions on StartActivity. The adapter reads the
 * manager directly, so a refresh is NotifyDataSetChanged plus updating the cloud status bar and
 * the empty-view text. Opening a keychain can take several steps: the fragment sets
 * m_fMergeAfterFindAllFiles or m_fLoginAfterPull, and _AsyncCompleted continues when the matching
 * completion arrives, with m_aContextWalletInfo carrying the wallet between steps. Handlers
 * attached in OnCreateView are detached in OnDestroyView, and m_fDestroyed stops late manager
 * events from touching released views.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Encryption;
using Quatetec.Util;

namespace Quatetec
{
	internal class StartActivityListFragment : BotFragment
	{
		private const string LOGTAG = "StartActivityListFragment";

		private StartActivity              m_aStartActivity;
		private StartActivityListAdapter   m_aAdapter;
		private WalletManager              m_aWalletManager;
		private TextView                   m_aListPromptTextView;
		private ListView                   m_aListView;
		private TextView                   m_aCloudConnectionTextView;
		private ImageButton                m_aAddImageButton;
		private ImageButton                m_aCloudImageButton;
		private ImageButton                m_aRefreshImageButton;
		private ImageButton                m_aInfoImageButton;
		/// <summary>
		/// Wallet that the current context menu, tap or pending async step refers to; it is cleared
		/// when a step ends or fails.
		/// </summary>
		private WalletInfo                 m_aContextWalletInfo;

		/// <summary>
		/// Set when a pull is started whose completion should go on to select the wallet.
		/// </summary>
		private bool m_fLoginAfterPull;
		/// <summary>
		/// Set when a keychain is opened while the cloud is not logged in; the next find-all-files
		/// completion then runs the merge.
		/// </summary>
		private bool m_fMergeAfterFindAllFiles;
		/// <summary>
		/// Set in OnDestroyView and checked by the WalletManager event handlers, which can still
		/// fire after the views are released.
		/// </summary>
		private bool m_fDestroyed;

		/// <summary>
		/// Cloud connection view.
		/// </summary>
		private LinearLayout m_aCloudConnectionLinearLayout;

		public StartActivityListFragment(StartActivity aStartActivity)
		{
			m_aStartActivity = aStartActivity;
			m_aWalletManager = aStartActivity.WalletManager;
		}

		public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup,
										  Bundle         aBundle)
		{
			View aView = aLayoutInflater.Inflate(
				Resource.Layout.StartActivityListLayout, aViewGroup, false);

			m_aListPromptTextView =
				(TextView)aView.FindViewById(Resource.Id.startActivityListPrompt_TextView);
			m_aListView = (ListView)aView.FindViewById(Android.Resource.Id.List);

			m_aCloudConnectionTextView =
				(TextView)aView.FindViewById(Resource.Id.startActivityCloud_TextView);

			m_aAddImageButton =
				(ImageButton)aView.FindViewById(Resource.Id.startActivityAdd_ImageButton);
			m_aCloudImageButton =
				(ImageButton)aView.FindViewById(Resource.Id.startActivityCloud_ImageButton);
			m_aRefreshImageButton =
				(ImageButton)aView.FindViewById(Resource.Id.startActivityRefresh_ImageButton);
			m_aInfoImageButton =
				(ImageButton)aView.FindViewById(Resource.Id.startActivityInfo_ImageButton);
			m_aCloudConnectionLinearLayout = (LinearLayout)aView.FindViewById(Resource.Id.cloudConnectionLinearLayout);

			// Hide buttons and function if not in appropriate mode
			m_aAddImageButton.Visibility = AppBase.AppBase.IsFeatureAllowed(AppBase.AppBase.Feature.eCreateWallet)
											   ? ViewStates.Visible
											   : ViewStates.Gone;
			m_aCloudImageButton.Visibility = AppBase.AppBase.IsFeatureAllowed(AppBase.AppBase.Feature.eCloudSync)
												 ? ViewStates.Visible
												 : ViewStates.Gone;

			// The WalletManager itself is passed as the adapter's item list, so rows follow the
			// manager's contents with no copy kept here.
			m_aAdapter = new StartActivityListAdapter(m_aStartActivity, m_aWalletManager);

			// The empty view appears when the manager holds no wallets; _RefreshListView casts it
			// to TextView to set the welcome text.
			m_aListView.EmptyView = aView.FindViewById(Android.Resource.Id.Empty);
			m_aListView.Adapter   = m_aAdapter;

			Activity.RegisterForContextMenu(m_aListView);

			// The first refresh sets the cloud bar and empty text before any event can arrive.
			_RefreshListView();

			m_aListView.ItemClick       += ListView_ItemClick;
			m_aAddImageButton.Click     += AddImageButton_Click;
			m_aCloudImageButton.Click   += CloudImageButton_Click;
			m_aRefreshImageButton.Click += RefreshImageButton_Click;
			m_aInfoImageButton.Click    += InfoImageButton_Click;

			// These subscriptions must be removed in OnDestroyView; otherwise the manager would go
			// on calling into this fragment after its views are gone.
			m_aWalletManager.AsyncCompleted += WalletManager_AsyncCompleted;
			m_aWalletManager.WalletListChanged  += WalletManager_WalletListChanged;
			m_aWalletManager.CloudAuthorizedChanged += WalletManager_CloudAuthorizedChanged;

			return (aView);
		}

		/// <summary>
		/// View destroyed.
		/// </summary>
		public override void OnDestroyView()
		{
			m_aListView.ItemClick       -= ListView_ItemClick;
			m_aAddImageButton.Click     -= AddImageButton_Click;
			m_aCloudImageButton.Click   -= CloudImageButton_Click;
			m_aRefreshImageButton.Click -= RefreshImageButton_Click;
			m_aInfoImageButton.Click    -= InfoImageButton_Click;

			m_aListPromptTextView          = null;
			m_aListView                    = null;
			m_aCloudConnectionTextView     = null;
			m_aAddImageButton              = null;
			m_aCloudImageButton            = null;
			m_aRefreshImageButton          = null;
			m_aInfoImageButton             = null;
			m_aCloudConnectionLinearLayout = null;

			m_aAdapter.NotifyDataSetInvalidated();
			m_aAdapter.Dispose();
			m_aAdapter = null;

			m_aWalletManager.AsyncCompleted         -= WalletManager_AsyncCompleted;
			m_aWalletManager.WalletListChanged      -= WalletManager_WalletListChanged;
			m_aWalletManager.CloudAuthorizedChanged -= WalletManager_CloudAuthorizedChanged;

			m_fDestroyed = true;
		}

		public override void OnStart()
		{
			Bot.HideSoftInput(Activity);
		}

		public override void OnStop()
		{
			// Leaving the screen cancels any cloud operation the manager is running.
			m_aWalletManager.CloudCancel();
		}

		public override void OnCreateContextMenu(IContextMenu aMenu, View aView,
												 IContextMenuContextMenuInfo aMenuInfo)
		{
			base.OnCreateContextMenu(aMenu, aView, aMenuInfo);

			Activity.MenuInflater.Inflate(Resource.Menu.StartActivityListContextMenu, aMenu);

			AdapterView.AdapterContextMenuInfo aInfo = (AdapterView.AdapterContextMenuInfo)aMenuInfo;
			int                                nPosition = aInfo.Position;

			// An out-of-range position leaves the menu without a header, and leaves
			// m_aContextWalletInfo at its earlier value.
			if (nPosition < 0 || nPosition >= m_aWalletManager.Count)
			{
				return;
			}

			m_aContextWalletInfo = m_aWalletManager[nPosition];

			aMenu.SetHeaderTitle(m_aContextWalletInfo.WalletName); // Set context menu header

			// Enable/disable functions matching its state
			bool   fIsAvailable     = m_aContextWalletInfo.IsAvailable;
			bool   fIsWalletOrKeyChain = m_aContextWalletInfo.IsWalletOrKeychain;
			IMenuItem aDeleteMenuItem = aMenu.FindItem(Resource.Id.deleteMenuItem);
			// Delete is enabled only for available wallets; rename, change password, push and pull
			// are hidden, so of these items only delete is shown.
			aDeleteMenuItem.SetEnabled(fIsAvailable);
			IMenuItem aRenameMenuItem = aMenu.FindItem(Resource.Id.renameMenuItem);
			aRenameMenuItem.SetVisible(false);
			IMenuItem menuItem = aMenu.FindItem(Resource.Id.changePasswordMenuItem);
			menuItem.SetVisible(false);
			IMenuItem cloudPushMenuItem = aMenu.FindItem(Resource.Id.cloudPushMenuItem);
			cloudPushMenuItem.SetVisible(false);
			IMenuItem cloudOpenMenuItem = aMenu.FindItem(Resource.Id.cloudPullMenuItem);
			cloudOpenMenuItem.SetVisible(false);
		}

		/// <summary>
		/// Context menu selection changed.
		/// </summary>
		/// <param name="aMenuItem"></param>
		public override bool OnContextItemSelected(IMenuItem aMenuItem)
		{
			// Without a captured wallet there is nothing to act on, and the selection is reported
			// as not handled.
			if (m_aContextWalletInfo == null)
			{
				return (false);
			}

			CloudFile aCloudFile = m_aContextWalletInfo.CloudFile;

			switch (aMenuItem.ItemId)
			{
				case Resource.Id.deleteMenuItem:
				{
					// Deletion runs at once, without a confirmation dialog, and removes only the
					// local copy because fDeleteFromCloud is false.
					DeleteMenuItem_OKClicked(null, null);
					break;
				}
				case Resource.Id.renameMenuItem:
				{
					m_aStartActivity.ShowRename(m_aContextWalletInfo);
					m_aContextWalletInfo = null;
					break;
				}

				case Resource.Id.changePasswordMenuItem:
				{
					m_aStartActivity.StartChangePassword(m_aContextWalletInfo);
					m_aContextWalletInfo = null;
					break;
				}

				case Resource.Id.cloudPushMenuItem:
				{
					// A divergent wallet needs confirmation before its cloud copy is overwritten;
					// OK runs CloudPushMenuItem_OKClicked and Cancel does nothing.
					if (m_aContextWalletInfo.SyncState == WalletSyncState.eDivergent)
					{
						AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

						builder.SetTitle(m_aContextWalletInfo.WalletName);
						builder.SetIcon(Android.Resource.Drawable.IcDialogAlert);
						builder.SetPositiveButton(Android.Resource.String.Ok, CloudPushMenuItem_OKClicked);
						builder.SetNegativeButton(Android.Resource.String.Cancel, ContextMenuItem_CancelClicked);
						builder.SetMessage(Resource.String.cloudpushquestion_divergent);

						builder.Create().Show();
					}
					else
					{
						// Any running cloud operation is cancelled before the push starts, as in
						// the other push and pull paths.
						m_aWalletManager.CloudCancel();
						m_aStartActivity.CloudPushWallet(m_aContextWalletInfo);
					}

					break;
				}

				default:
				{
					// Unknown item ids are passed to the base class, and its result is returned.
					return (base.OnContextItemSelected(aMenuItem));
				}
			}

			return (true);
		}

		private void ListView_ItemClick(object aSender, AdapterView.ItemClickEventArgs e)
		{
			int nPosition = e.Position;

			if (nPosition < 0 || nPosition >= m_aWalletManager.Count)
			{
				return;
			}

			m_aContextWalletInfo = m_aWalletManager[nPosition];

			if (!m_aContextWalletInfo.IsWalletOrKeychain)
			{
				MsgBoxImpl.ShowInfo(TxtImpl.Get("startactivity_nosubfile"));
				return;
			}

			// A keychain with a cloud service that is not logged in is not opened yet: a progress
			// dialog is shown and the merge flag is set, and _AsyncCompleted continues on the next
			// CloudFindAllFilesAsyncCompletedEventArgs.
			if (m_aContextWalletInfo is KeychainInfo && m_aStartActivity.WalletManager.Cloud != null &&
				m_aStartActivity.WalletManager.Cloud.State == CloudState.eNotLoggedIn)
			{
				m_aStartActivity._ShowProgressDialog(m_aContextWalletInfo.WalletName,
													 Resource.String.mergeprepare);
				m_fMergeAfterFindAllFiles = true;
				return;
			}

			// Outdated or divergent wallets are pulled first, and m_fLoginAfterPull makes the
			// pull's completion select them; other states cancel cloud work and select at once.
			switch (m_aContextWalletInfo.SyncState)
			{
				case WalletSyncState.eOutdated:
				case WalletSyncState.eDivergent: CloudPullMenuItem_YesClicked(null, null); break;
				default:                         m_aWalletManager.CloudCancel();

					m_aStartActivity.Select(m_aContextWalletInfo);
					break;
			}
		}

		private void AddImageButton_Click(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.NewWallet();
		}

		private void CloudImageButton_Click(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.ShowCloudMenu();
		}

		private void RefreshImageButton_Click(object sender, EventArgs e)
		{
			// Unlike the other buttons, refresh does not cancel a running cloud operation first.
			m_aStartActivity.CloudRefresh();
		}

		private void InfoImageButton_Click(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();
			m_aStartActivity.ShowAbout();
		}

		/// <summary>
		/// Slot for m_aWalletManager AsyncCompleted event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void WalletManager_AsyncCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// Events can arrive after OnDestroyView; the flag keeps them from reaching the nulled
			// views and adapter.
			if (!m_fDestroyed)
			{
				_AsyncCompleted(e);
			}
		}

		/// <summary>
		/// Slot for m_aWalletManager WalletListChanged event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void WalletManager_WalletListChanged(object sender, WalletListChangedEventArgs e)
		{
			if (!m_fDestroyed)
			{
				_RefreshListView();

				// OpenKeychainAfterRefresh is a one-shot request: it is cleared before the lookup,
				// so only this list change acts on it.
				if ((Activity as StartActivity).OpenKeychainAfterRefresh)
				{
					(Activity as StartActivity).OpenKeychainAfterRefresh = false;
					KeychainHelper aKeychainHelper = new KeychainHelper();
					string         sKeychainName   = aKeychainHelper.GetDefaultKeychainName();
					
					if (sKeychainName != "")
					{
						// Keychains in error are left out; the first KeychainInfo whose name
						// equals the default keychain name is opened, and if none matches nothing
						// happens.
						var filteredWalletList = m_aWalletManager.GetKeychainList(fIncludeError: false);
						KeychainInfo info = null;

						foreach (var wallet in filteredWalletList)
						{
							if (wallet.WalletName == sKeychainName && wallet is KeychainInfo)
							{
								info = (KeychainInfo) wallet;
								break;
							}
						}

						if (info != null)
						{
							_OpenWallet(info);
						}
					}
				}
			}
		}

		/// <summary>
		/// Open selected wallet.
		/// </summary>
		/// <param name="info"></param>
		private void _OpenWallet(WalletInfo info)
		{
			// Same checks as ListView_ItemClick, but with no sync-state branch, so an outdated
			// keychain is selected without a pull.
			m_aContextWalletInfo = info;

			if (!m_aContextWalletInfo.IsWalletOrKeychain)
			{
				MsgBoxImpl.ShowInfo(TxtImpl.Get("startactivity_nosubfile"));
				return;
			}

			if (m_aContextWalletInfo is KeychainInfo && m_aStartActivity.WalletManager.Cloud != null &&
				m_aStartActivity.WalletManager.Cloud.State == CloudState.eNotLoggedIn)
			{
				m_aStartActivity._ShowProgressDialog(m_aContextWalletInfo.WalletName,
													 Resource.String.mergeprepare);
				m_fMergeAfterFindAllFiles = true;
				return;
			}

			m_aStartActivity.Select(m_aContextWalletInfo);
		}

		/// <summary>
		/// Slot for m_aWalletManager CloudAuthorizedChanged.
		/// </summary>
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
				m_aWalletManager.DeleteWallet(m_aContextWalletInfo, fDeleteFromCloud: false);
				m_aContextWalletInfo = null;
			}
		}

		private void CloudPushMenuItem_OKClicked(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();

			m_aStartActivity.CloudPushWallet(m_aContextWalletInfo);
		}

		private void CloudPullMenuItem_OKClicked(object sender, EventArgs e)
		{
			m_aWalletManager.CloudCancel();

			m_aStartActivity.CloudPullWallet(m_aContextWalletInfo);
		}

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

		private void ContextMenuItem_CancelClicked(object sender, EventArgs e)
		{
		}

		private void _AsyncCompleted(AsyncCompletedEventArgs e)
		{
			// The spinner is hidden on every completion, including failures and cancellations.
			m_aStartActivity.ShowProgressSpinner(false);

			// A failed or cancelled step clears the pending flags and the wallet, so a later
			// completion does not act on a stale selection; only errors are logged.
			if (e.Cancelled || e.Error != null)
			{
				m_aContextWalletInfo     = null;
				m_fLoginAfterPull        = false;
				m_fMergeAfterFindAllFiles = false;

				if (e.Error != null)
				{
					Android.Util.Log.Error(LOGTAG, e.Error.Message);
				}

				return;
			}

			_RefreshListView();

			bool fFindAll  = e is CloudFindAllFilesAsyncCompletedEventArgs;
			bool fPullFile = e is CloudPullFileAsyncCompletedEventArgs;

			// Trace: a keychain tapped while logged out sets the merge flag, and find-all
			// completes. SyncKeychainHeader false means no merge was needed and the keychain is
			// selected; true sets m_fLoginAfterPull and shows the waitpull dialog, and the later
			// pull completion selects it.
			if (m_fMergeAfterFindAllFiles && fFindAll)
			{
				m_fMergeAfterFindAllFiles = false;

				bool fMerged = m_aStartActivity.WalletManager.SyncKeychainHeader(
					m_aContextWalletInfo, true);

				if (!fMerged)
				{
					m_aStartActivity.Select(m_aContextWalletInfo);
					m_aContextWalletInfo = null;
				}
				else
				{
					m_fLoginAfterPull = true;

					m_aStartActivity.ShowProgressSpinner(true);
					m_aStartActivity._ShowProgressDialog(m_aContextWalletInfo.WalletName,
														 Resource.String.waitpull);
				}
			}
			else

			if (m_fLoginAfterPull && fPullFile)
			{
				// The flag is cleared before selecting, so one pull completion causes only one
				// Select.
				m_fLoginAfterPull = false;

				m_aStartActivity.Select(m_aContextWalletInfo);
				m_aContextWalletInfo = null;
			}
		}

		private void _RefreshListView()
		{
			// The adapter reads the manager directly, so notifying is enough to show added or
			// removed wallets.
			m_aAdapter.NotifyDataSetChanged();

			ICloudService aCloudService = m_aWalletManager.Cloud;

			// With a cloud service set, the status bar shows "connected" formatted with its
			// display name and the empty view says welcome_connected; otherwise the bar is hidden
			// and the plain welcome text is used.
			if (aCloudService != null)
			{
				m_aCloudConnectionTextView.Text = string.Format(GetString(Resource.String.connected), aCloudService.DisplayName);
				m_aCloudConnectionLinearLayout.Visibility = ViewStates.Visible;
				(m_aListView.EmptyView as TextView).Text = TxtImpl.Get("welcome_connected");
			}
			else
			{
				m_aCloudConnectionLinearLayout.Visibility = ViewStates.Gone;
				(m_aListView.EmptyView as TextView).Text = TxtImpl.Get("welcome");
			}
		}
	}
}
