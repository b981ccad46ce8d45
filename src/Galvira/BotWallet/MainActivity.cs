/*
 * Shows the current wallet as a browsable list of folders and entries, and routes every user
 * action to the shared MainState taken from Main. Navigation, search typing, deletion and resume
 * all end in _UpdateView. It toggles the search and info bars, refreshes the action bar and sets a
 * new MainActivityListAdapter for the current folder. Refreshing the action bar invalidates the
 * options menu, so OnPrepareOptionsMenu recomputes which create actions fit the folder. The
 * context menu stores the long-pressed object in MainState.ContextObject, and the delete
 * confirmation later reads it back from there.
 */
#region Usings

using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using Android.Util;

using Galvira.AppBase;
using Galvira.BotUtil;
using Galvira.BranoRel;
using Galvira.BranoRel.Model;
using Galvira.Util;

#endregion

namespace Galvira.BotWallet
{
    /// <summary>
    /// The 'MainActivity.cs' class implements the main (first) activity of 'SPM' app.
    /// </summary>
    [Activity(Name = "galvira.MainActivity", Theme = "@style/mainactivity", ConfigurationChanges = unchecked((Android.Content.PM.ConfigChanges)(-1)),  WindowSoftInputMode = Android.Views.SoftInput.StateAlwaysHidden)]
    public class MainActivity : Activity
    {
        #region Private Data Members

        private const string LOGTAG = "MainActivity";
        /// <summary>
        /// Taken from Main in OnCreate; holds the current wallet, folder, selection and context
        /// object that every handler here reads or changes.
        /// </summary>
        private MainState m_aMainState;
        private LinearLayout m_aSearchBarLayout;
        private LinearLayout m_aInfoBarLayout;
        private TextView m_aInfoTextView;
        private EditText m_aSearchEditText;
        private ListView m_aListView;

        #endregion

        #region Activity Overrides

        /// <summary>
        /// The <see cref="OnCreate"/> method is called when the MainActivity instance is created.
        /// </summary>

        protected override void OnCreate(Bundle aBundle)
        {
            base.OnCreate(aBundle);

            // MainState must be fetched before the handlers attached below can run, because each
            // of them dereferences it.
            m_aMainState = Main.MainState;

            SetContentView(Resource.Layout.mainactivity);

            m_aSearchBarLayout = (LinearLayout) FindViewById(Resource.Id.layoutSearchBar);
            m_aSearchEditText = (EditText) FindViewById(Resource.Id.editTextSearch);
            m_aInfoBarLayout = (LinearLayout) FindViewById(Resource.Id.layoutInfoBar);
            m_aInfoTextView = (TextView) FindViewById(Resource.Id.textViewVersion);
            // The list uses the platform list id, so the layout must declare its ListView with
            // that id.
            m_aListView = (ListView) FindViewById(Android.Resource.Id.List);
            // The text handler reruns the wallet search and redraws the list on each edit.
            m_aSearchEditText.AfterTextChanged += SearchEditText_AfterTextChanged;
            m_aListView.ItemClick += ListView_ItemClick;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
            {
                // The Secure flag keeps the window content out of screenshots and non-secure
                // displays.
                Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
            }

            // Txt.GetFavTitle, used here for titles and by the adapter for row text, needs this
            // context.
            Txt.Context = ApplicationContext;

            // Resets the search box and clears any earlier search results in the wallet before the
            // first display.
            _AddSearchEntry();
            // A long-press on a row then leads to OnCreateContextMenu.
            RegisterForContextMenu(m_aListView);
            Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.accent_color));
        }

        /// <summary>
        /// Runs on first display and on return from the preview, form and folder screens, so the
        /// list is rebuilt here to show changes made there; MsgBox is pointed at this activity so
        /// its dialogs attach to a live window.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            MsgBox.SetContext(this);
            _UpdateView();
        }

        /// <summary>
        /// Back first climbs one folder level; only when MainState cannot move up does the default
        /// behaviour close the activity.
        /// </summary>
        public override void OnBackPressed()
        {
            if (m_aMainState.NavigateUp())
            {
                _UpdateView();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Always consumes the search request; inside the search folder it does nothing, so the
        /// text already typed stays.
        /// </summary>
        public override bool OnSearchRequested()
        {
            if (m_aMainState.CurrentFolder.OID != WalletFolder.LINKSFOLDER_OID_SEARCH)
            {
                _StartNewSearch();
            }
            return true;
        }

        #endregion

        #region Activity Context Menu Handling

        /// <summary>
        /// No menu is built for rows inside a meta folder. Each action is shown only when allowed
        /// for the object's type and enabled only when the current wallet is a KeychainWallet, so
        /// an item can be visible yet greyed out.
        /// </summary>
        public override void OnCreateContextMenu(IContextMenu aMenu, View aView, IContextMenuContextMenuInfo aMenuInfo)
        {
            base.OnCreateContextMenu(aMenu, aView, aMenuInfo);
            MainActivityListAdapter     aAdapter;
            AdapterView.AdapterContextMenuInfo aItemInfo;
            int                         nIndex;
            if (WalletModel.IsMetaFolderOID(m_aMainState.CurrentFolder.OID))
            {
                return;
            }
            aAdapter = (MainActivityListAdapter)m_aListView.Adapter;
            aItemInfo = (AdapterView.AdapterContextMenuInfo)aMenuInfo;
            nIndex = aItemInfo.Position;
            if (nIndex < 0 || nIndex > aAdapter.Count)
            {
                Android.Util.Log.Error(LOGTAG, "OnCreateContextMenu: Impossible index!");
                return;
            }
            // Kept on MainState because the item callback and the delete confirmation run later
            // and need the same object.
            m_aMainState.ContextObject = aAdapter.GetObject(nIndex);
            if (m_aMainState.ContextObject == null)
            {
                Android.Util.Log.Error(LOGTAG, "OnCreateContextMenu: No object at index!");
                return;
            }
            MenuInflater.Inflate(Resource.Menu.maincontextmenu, aMenu);
            IWalletObject       aContextObject;
            aContextObject = m_aMainState.ContextObject;

            aMenu.SetHeaderTitle(Txt.GetFavTitle(aContextObject.Name, this));

            bool    bIsFeatureEnabled;
            // Delete rule: folders need DeleteFolder, records need DeleteEntry; any other type and
            // any meta object hide the item.
            bIsFeatureEnabled = !WalletModel.IsMetaFolderOID(aContextObject.OID);
            if (bIsFeatureEnabled)
            {
                if (aContextObject.ObjectType == WalletObjectType.Folder)
                {
                    bIsFeatureEnabled = App.IsFeatureAllowed(App.Feature.DeleteFolder);
                }
                else if (aContextObject.ObjectType == WalletObjectType.Record)
                {
                    bIsFeatureEnabled = App.IsFeatureAllowed(App.Feature.DeleteEntry);
                }
                else
                {
                    bIsFeatureEnabled = false;
                }
            }
            IMenuItem   aContextMenuItem;
            aContextMenuItem = aMenu.FindItem(Resource.Id.actionDelete);
            // Enabled state and visibility are decided separately: enabled by wallet type, visible
            // by feature rules.
            aContextMenuItem.SetEnabled(m_aMainState.CurrentWallet is Quatetec.KeychainWallet);
            aContextMenuItem.SetVisible(bIsFeatureEnabled);

            // Rename rule: only non-meta folders with RenameFolder allowed show the item.
            bIsFeatureEnabled = !WalletModel.IsMetaFolderOID(aContextObject.OID);
            if (bIsFeatureEnabled)
            {
                if (aContextObject.ObjectType == WalletObjectType.Folder)
                {
                    bIsFeatureEnabled = App.IsFeatureAllowed(App.Feature.RenameFolder);
                }
                else
                {
                    bIsFeatureEnabled = false;
                }
            }
            aContextMenuItem = aMenu.FindItem(Resource.Id.actionRename);
            aContextMenuItem.SetEnabled(m_aMainState.CurrentWallet is Quatetec.KeychainWallet);
            aContextMenuItem.SetVisible(bIsFeatureEnabled);
        }

        public override bool OnContextItemSelected(IMenuItem aMenuItem)
        {
            // No captured object, for example when OnCreateContextMenu returned early, means
            // nothing is handled here.
            if (m_aMainState.ContextObject == null)
            {
                return false;
            }

            switch (aMenuItem.ItemId)
            {
                case Resource.Id.actionDelete:
                    // Deletion waits for the warning dialog; ListView_ItemDelete runs as its
                    // callback and reads ContextObject again.
                    MsgBox.ShowWarning(Resource.String.delete, m_aMainState.ContextObject.Name,
                                                ListView_ItemDelete, false);
                    return true;
                case Resource.Id.actionRename:
                    return true;
            }
            return base.OnContextItemSelected(aMenuItem);
        }

        #endregion

        #region Activity Options Menu Handling

        public override bool OnCreateOptionsMenu(IMenu aMenu)
        {
            MenuInflater.Inflate(Resource.Menu.mainoptionsmenu, aMenu);
            return true;
        }

        /// <summary>
        /// Called again after each InvalidateOptionsMenu from _UpdateActionBar, so the create
        /// actions follow the folder on view.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu aMenu)
        {
            base.OnPrepareOptionsMenu(aMenu);

            IMenuItem   aActionNewRecord;
            IMenuItem   aActionNewFolder;
            IMenuItem   aActionPwdGenerator;
            IMenuItem   aActionSearch;

            aActionNewRecord = aMenu.FindItem(Resource.Id.actionNewRecord);
            aActionNewFolder = aMenu.FindItem(Resource.Id.actionNewFolder);
            aActionPwdGenerator = aMenu.FindItem(Resource.Id.actionPwdGenerator);
            aActionSearch = aMenu.FindItem(Resource.Id.actionSearch);
            // The password generator and search entries are always hidden in this menu.
            aActionPwdGenerator.SetVisible(false);
            aActionSearch.SetVisible(false);

            bool       bIsSpecialFolder;
            bIsSpecialFolder = WalletModel.IsCategoriesSubFolder(m_aMainState.CurrentFolder);
            // The non-short-circuit | evaluates both checks; meta folders and category subfolders
            // get no create actions at all.
            if (WalletModel.IsMetaFolderOID(m_aMainState.CurrentFolder.OID) | bIsSpecialFolder)
            {
                aActionNewRecord.SetVisible(false);
                aActionNewFolder.SetVisible(false);
                return true;
            }

            WalletObjectType    aParentType;
            bool    bIsWalletFolder;
            aParentType = m_aMainState.CurrentFolder.ObjectType;
            // True for any container type other than Folder or Links, for example a Table. Such a
            // container shows only New Record; a Folder or Links container shows only New Folder.
            bIsWalletFolder = !(aParentType == WalletObjectType.Folder || aParentType == WalletObjectType.Links);
            if (bIsWalletFolder)
            {
                bool    bIsFeatureEnabled;
                // New Record needs both the CreateEntry feature and a KeychainWallet.
                bIsFeatureEnabled = App.IsFeatureAllowed(App.Feature.CreateEntry) && m_aMainState.CurrentWallet is Quatetec.KeychainWallet;
                aActionNewRecord.SetVisible(bIsFeatureEnabled);
                aActionNewFolder.SetVisible(false);
            }
            else
            {
                aActionNewRecord.SetVisible(false);
                aActionNewFolder.SetVisible(App.IsFeatureAllowed(App.Feature.CreateFolder));
            }
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem aMenuItem)
        {
            switch (aMenuItem.ItemId)
            {
                // The action bar's up arrow mirrors back: climb one level, or finish the activity
                // at the top.
                case Android.Resource.Id.Home:
                    if (m_aMainState.NavigateUp())
                    {
                        _UpdateView();
                    }
                    else
                    {
                        Finish();
                    }
                    return true;
                case Resource.Id.actionSearch:
                    _StartNewSearch();
                    return true;
                case Resource.Id.actionNewRecord:
                    _NewRecord();
                    return true;
                case Resource.Id.actionNewFolder:
                    _NewFolder();
                    return true;
            }
            return base.OnOptionsItemSelected(aMenuItem);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The <see cref="ListView_ItemClick"/> event handler is called whenever any item of the ListView is clicked.
        /// </summary>
        private void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Folders open in place by moving MainState and redrawing, and Navigate returns false
            // when the folder is already current, which skips the redraw. Any other object becomes
            // the selection and opens in PreviewActivity.
            MainActivityListAdapter aAdapter;
            IWalletObject           aObject;
            aAdapter = (MainActivityListAdapter)m_aListView.Adapter;
            aObject = aAdapter.GetObject(e.Position);
            if (aObject != null)
            {
                if (WalletModel.IsFolderObjectType(aObject.ObjectType))
                {
                    if (m_aMainState.Navigate((WalletFolder)aObject))
                    {
                        _UpdateView();
                    }
                }
                else
                {
                    m_aMainState.SelectObject((WalletObject)aObject);
                    StartActivity(typeof(PreviewActivity));
                }
            }
        }

        /// <summary>
        /// Called from a row's action icon. It selects the object as a row click does, then picks
        /// the viewer by URL. A non-empty URL opens WebViewActivity; a null or empty URL, or any
        /// exception while reading it, leads to PreviewActivity.
        /// </summary>
        public void SelectRecordDetails(WalletObject aObject)
        {
            m_aMainState.SelectObject(aObject);

            bool bIsWeblink = false;
            try
            {
                string sURL = m_aMainState.CurrentObject.URL;
                bIsWeblink = sURL != "" && sURL != null;
            }
            catch (System.Exception) { }

            if (bIsWeblink)
            {
                StartActivity(typeof(WebViewActivity));
            }
            else
            {
                StartActivity(typeof(PreviewActivity));
            }
        }

        /// <summary>
        /// Confirm callback for delete. The object is removed from the current folder by OID and
        /// the list is redrawn first. After that the keychain files are merged and, when the
        /// manager reports NeedsCloudSync, a cloud merge is started.
        /// </summary>
        private void ListView_ItemDelete(object sender, DialogClickEventArgs e)
        {
            if (m_aMainState.ContextObject == null)
            {
                return;
            }
            m_aMainState.CurrentFolder.DeleteObject(m_aMainState.ContextObject.OID);
            _UpdateView();
            Main.WalletManager.MergeKeychainFiles(Main.KeychainInfo, null);
            if (Main.WalletManager.NeedsCloudSync)
            {
                Main.WalletManager.CloudStartMergeKeychainEntries();
            }
        }

        /// <summary>
        /// Runs on every edit, so the wallet search and the list rebuild happen on each keystroke.
        /// </summary>
        private void SearchEditText_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            if (m_aSearchEditText.Text != null)
            {
                m_aMainState.CurrentWallet.Search(m_aSearchEditText.Text);
            }
            _UpdateView();
        }

        private void _AddSearchEntry()
        {
            m_aSearchEditText.Text = null;
            m_aMainState.CurrentWallet.Search(null);
        }

        private void _StartNewSearch()
        {
            m_aSearchEditText.Text = null;
            // Search(null) returns the search links folder; navigating there makes _UpdateView
            // show the search bar, which then receives focus.
            WalletLinkFolder aFolder = m_aMainState.CurrentWallet.Search(null);
            m_aMainState.Navigate(aFolder);
            _UpdateView();
            _FocusSearchBar();
        }

        private void _NewRecord()
        {
            // NewObject creates the record in the current folder and makes it CurrentObject.
            m_aMainState.NewObject();
            // FormParam is a static slot read by FormActivity, so it must be set before the
            // activity starts.
            Forms.FormActivity.FormParam = new RecordFragment();
            Intent aIntent = new Intent(this, typeof(Forms.FormActivity));
            aIntent.SetAction(Intent.ActionInsert);
            StartActivity(aIntent);
        }

        private void _NewFolder()
        {
            // The new folder's info, carrying the current folder's OID as parent, is prepared on
            // MainState before FolderActivity starts.
            m_aMainState.NewFolder();
            Intent aIntent = new Intent(this, typeof(FolderActivity));
            aIntent.SetAction(Intent.ActionInsert);
            StartActivity(aIntent);
        }

        private void _PwdGenerator()
        {
            Forms.FormActivity.FormParam = new PwdGenFragment(true, null, "");
            Intent aIntent = new Intent(this, typeof(Forms.FormActivity));
            aIntent.SetAction(Intent.ActionEdit);
            StartActivityForResult(aIntent, 0);
        }

        private void _Rename()
        {
            Forms.FormActivity.FormParam = new RenameFragment();
            Intent aIntent = new Intent(this, typeof(Forms.FormActivity));
            aIntent.SetAction(Intent.ActionEdit);
            StartActivityForResult(aIntent, 0);
        }

        /// <summary>
        /// Rebuilds everything that depends on the current folder. The search bar appears only in
        /// the search folder, and the info bar only at root while KeychainInfo exists, filled with
        /// the keychain entry count. A fresh adapter is set each time because an adapter copies the
        /// folder content when built.
        /// </summary>
        private void _UpdateView()
        {
            WalletFolder aCurrentFolder = m_aMainState.CurrentFolder;

            if (aCurrentFolder.OID == WalletFolder.LINKSFOLDER_OID_SEARCH)
            {
                m_aSearchBarLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                m_aSearchBarLayout.Visibility = ViewStates.Gone;
            }

            if (aCurrentFolder.OID == WalletFolder.LINKSFOLDER_OID_ROOT && Main.KeychainInfo != null)
            {
                m_aInfoBarLayout.Visibility = ViewStates.Visible;
                m_aInfoTextView.Text = string.Format(Text.GetStringByName("mainactivity_infotext"), Main.KeychainInfo.Keychain.Entries.Count);
            }
            else
            {
                m_aInfoBarLayout.Visibility = ViewStates.Gone;
            }

            _UpdateActionBar();

            MainActivityListAdapter aAdapter;
            aAdapter = new MainActivityListAdapter(this, aCurrentFolder);
            m_aListView.Adapter = aAdapter;
        }

        /// <summary>
        /// From Honeycomb on, the up arrow is enabled at every level and the background is
        /// reapplied. The options menu is invalidated so OnPrepareOptionsMenu reruns, and the title
        /// follows the current folder name.
        /// </summary>
        private void _UpdateActionBar()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
            {
                ActionBar    aActionBar;
                aActionBar = ActionBar;
                if (aActionBar != null)
                {
                    aActionBar.SetDisplayHomeAsUpEnabled(true);
                    Android.Graphics.Drawables.Drawable aDrawable;
#pragma warning disable CS0618 // Type or member is obsolete
                    aDrawable = Resources.GetDrawable(Resource.Drawable.action_background);
#pragma warning restore CS0618 // Type or member is obsolete
                    aActionBar.SetBackgroundDrawable(aDrawable);
                    InvalidateOptionsMenu();
                    if (m_aMainState.CurrentFolder != null)
                    {
                        aActionBar.Title = Txt.GetFavTitle(m_aMainState.CurrentFolder.Name, this);
                    }
                }
            }
        }

        private void _FocusSearchBar()
        {
            Bot.RequestFocus(this, m_aSearchEditText);
        }

        #endregion
    }
}
