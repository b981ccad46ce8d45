/*
 * Lists the contents of the wallet folder that the shared MainState marks as current, and
 * navigates through folders, search results and records. Every change of folder, search text or
 * content ends in _UpdateView. _UpdateView toggles the search and info bars, refreshes the action
 * bar and builds a new MainActivityListAdapter over the folder. MainState.Navigate and NavigateUp
 * move between folders, and back or Up finishes the activity when no move happens. Search results
 * live in the folder with OID_Search, filled by CurrentWallet.Search. The context menu stores the
 * pressed item in MainState.ContextObject, which the delete confirmation reads later.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Text;
using Android.Util;
using Quatetec.Util;
using Quatetec.BranoRel.Model;
using Quatetec.Forms;
using Quatetec.BotUtil;

namespace Quatetec.BotWallet
{
  [Activity( Theme = "@style/mainactivity", ConfigurationChanges=Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Orientation, Name="galvira.MainActivity", WindowSoftInputMode = SoftInput.StateAlwaysHidden )]
  public class MainActivity : Activity
  {
    private const string LOGTAG = "MainActivity";

    private MainState m_aMainState;
    private LinearLayout m_aSearchBarLayout;
    private LinearLayout m_aInfoBarLayout;
    private TextView m_aInfoTextView;
    private EditText m_aSearchEditText;
    private ListView m_aListView;

    protected override void OnCreate ( Bundle aBundle )
    {
      base.OnCreate (aBundle);

      // MainState is shared with the other activities; the current folder, the current object and
      // the context object all live there.
      m_aMainState = Quatetec.Main.MainState;
      SetContentView( Resource.Layout.main );

      m_aSearchBarLayout = FindViewById<LinearLayout>( Resource.Id.mainSearchBarLayout );
      m_aSearchEditText = FindViewById<EditText>( Resource.Id.mainSearchText );

      m_aInfoBarLayout = FindViewById<LinearLayout>( Resource.Id.mainInfoLinerLayout );
      m_aInfoTextView = FindViewById<TextView>( Resource.Id.mainInfoTextView );

      m_aListView = FindViewById<ListView>( Android.Resource.Id.List );

      this.m_aSearchEditText.AfterTextChanged += new System.EventHandler<Android.Text.AfterTextChangedEventArgs>(SearchEditText_AfterTextChanged);
      this.m_aListView.ItemClick += new System.EventHandler<Android.Widget.AdapterView.ItemClickEventArgs>(ListView_ItemClick);

      if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
      {
        Window.SetFlags (Android.Views.WindowManagerFlags.Secure, Android.Views.WindowManagerFlags.Secure);
      }


      // Text lookups through TxtImpl need an application context, so it is set before any list or
      // info text is produced.
      Quatetec.Util.TxtImpl.Context = this.ApplicationContext;

      // The search handler is already attached, so clearing the text here also runs it, which
      // searches and rebuilds the list.
      _AddSearchEntry();
      // Long-pressing a list row opens the menu built in OnCreateContextMenu.
      this.RegisterForContextMenu( m_aListView );

      Window.SetNavigationBarColor (this.Resources.GetColor (Resource.Color.theme_color_accent));
    }

    protected override void OnResume()
    {
      base.OnResume();

      // Message boxes are pointed at this activity again on every resume.
      MsgBoxImpl.SetContext( this, AppBase.AppBase.Singleton.Caption );
      // Rebuilding on resume shows changes made by the forms opened from here.
      this._UpdateView();
    }

    public override void OnBackPressed()
    {
      // When NavigateUp reports a move, the list is redrawn for the parent folder. Otherwise the
      // default back handling closes the activity.
      if( m_aMainState.NavigateUp() )
      {
        this._UpdateView();
      }
      else
      {
        base.OnBackPressed();
      }
    }

    public override bool OnSearchRequested()
    {
      // Returning true consumes the search request. When the search folder is already shown
      // nothing changes, so the typed text stays.
      if( m_aMainState.CurrentFolder.OID != WalletModel.OID_Search )
      {
        this._StartNewSearch();
      }
      return true;
    }
    
    public override void OnCreateContextMenu( IContextMenu aMenu, View aView, IContextMenuContextMenuInfo aMenuInfo )
    {
      base.OnCreateContextMenu( aMenu, aView, aMenuInfo );
      // Meta folders get no context menu at all.
      if( WalletModel.IsMetaFolderOID( m_aMainState.CurrentFolder.OID ) )
      {
        return;
      }

      MainActivityListAdapter aListAdapter = (MainActivityListAdapter)m_aListView.Adapter;
      AdapterView.AdapterContextMenuInfo aMenuItemInfo = (AdapterView.AdapterContextMenuInfo)aMenuInfo;

      int nIndex = aMenuItemInfo.Position;
      // GetObject returns null for positions outside the content, and the null check below handles
      // that case.
      if( nIndex < 0 || nIndex > aListAdapter.Count )
      {
        Log.Error( LOGTAG, "OnCreateContextMenu: Impossible index!" );
        return;
      }

      // The pressed object is kept in MainState so that the menu choice and the later delete
      // confirmation both act on it.
      m_aMainState.ContextObject = aListAdapter.GetObject( nIndex );
      if( m_aMainState.ContextObject == null )
      {
        Log.Error( LOGTAG, "OnCreateContextMenu: No object at index!" );
        return;
      }

      MenuInflater.Inflate( Resource.Menu.main_floatmenu, aMenu );
      IWalletObject aObject = m_aMainState.ContextObject;
      aMenu.SetHeaderTitle( Quatetec.Util.Txt.GetFavTitle( aObject.Name ) );

      // Delete is shown only for records when the Move feature is allowed and for record groups
      // when GroupMove is allowed. It is enabled only in a KeychainWallet.
      bool bVisible = !WalletModel.IsMetaFolderOID( aObject.OID );

      // special checks
      if( bVisible )
      {
        if( aObject.ObjectType == WalletObjectType.RecordGroup )
        {
          bVisible = AppBase.AppBase.IsFeatureAllowed( AppBase.AppBase.Feature.GroupMove );
        }
        else if( aObject.ObjectType == WalletObjectType.Record )
        {
          bVisible = AppBase.AppBase.IsFeatureAllowed( AppBase.AppBase.Feature.Move );
        }
        else
        {
          bVisible = false;
        }
      }

      IMenuItem aMenuItem = aMenu.FindItem( Resource.Id.main_floatmenu_delete );
      aMenuItem.SetEnabled( m_aMainState.CurrentWallet is KeychainWallet );
      aMenuItem.SetVisible( bVisible );


      // Rename is shown only for record groups, gated on the PasswordGenerator feature, and is
      // likewise enabled only in a KeychainWallet.
      bVisible = !WalletModel.IsMetaFolderOID( aObject.OID );
      if( bVisible )
      {
        if( aObject.ObjectType == WalletObjectType.RecordGroup )
        {
          bVisible = AppBase.AppBase.IsFeatureAllowed( AppBase.AppBase.Feature.PasswordGenerator );
        }
        else
        {
          bVisible = false;
        }
      }
      aMenuItem = aMenu.FindItem( Resource.Id.main_floatmenu_rename );
      aMenuItem.SetEnabled( m_aMainState.CurrentWallet is KeychainWallet );
      aMenuItem.SetVisible( bVisible );
    }

    public override bool OnContextItemSelected( IMenuItem aMenuItem )
    {
      if( m_aMainState.ContextObject == null )
      {
        return false;
      }

      switch( aMenuItem.ItemId )
      {
        case Resource.Id.main_floatmenu_delete:
          // The delete runs only from the warning's confirm callback, ListView_ItemDelete, which
          // reads ContextObject again at that point.
          MsgBoxImpl.ShowWarning( Quatetec.Util.TxtImpl.Get( "mainactivity_confirmdelete" ), m_aMainState.ContextObject.Name, this.ListView_ItemDelete, null );
          return true;

        case Resource.Id.main_floatmenu_rename:
          // Rename is consumed here with no further action.
          return true;

        default:
          break;
      }
      return base.OnContextItemSelected( aMenuItem );
    }

    public override bool OnCreateOptionsMenu ( IMenu aMenu )
    {
      MenuInflater.Inflate( Resource.Menu.main_optionmenu, aMenu );
      return true;
    }

    public override bool OnPrepareOptionsMenu ( IMenu aMenu )
    {
      base.OnPrepareOptionsMenu( aMenu );

      IMenuItem aMenuItem = aMenu.FindItem( Resource.Id.main_optionmenu_new_record );
      IMenuItem aMenuItemFolder = aMenu.FindItem( Resource.Id.main_optionmenu_new_folder );
      IMenuItem aMenuItemPwdGen = aMenu.FindItem( Resource.Id.main_optionmenu_pwdgen );
      IMenuItem aMenuItemSearch = aMenu.FindItem( Resource.Id.main_optionmenu_search );

      // The password generator and search entries are hidden in every folder.
      aMenuItemPwdGen.SetVisible( false );
      aMenuItemSearch.SetVisible( false );

      bool bCategoriesSubFolder = WalletModel.IsCategoriesSubFolder( m_aMainState.CurrentFolder );
      // Both tests are evaluated because | does not short-circuit. Meta folders and category
      // subfolders offer neither new entry.
      if( WalletModel.IsMetaFolderOID( m_aMainState.CurrentFolder.OID ) | bCategoriesSubFolder )
      {
        aMenuItem.SetVisible( false );
        aMenuItemFolder.SetVisible( false );

        return true;
      }

      WalletObjectType eFolderObjectType = m_aMainState.CurrentFolder.ObjectType;
      // True when the folder is neither a record group nor a favorite group. Such folders offer
      // only a new record, which needs EditRecords and a KeychainWallet; all other folders offer
      // only a new group.
      bool bGroupFolder = (eFolderObjectType != WalletObjectType.RecordGroup) && (eFolderObjectType != WalletObjectType.FavoriteGroup);
      bool bVisible;

      if( bGroupFolder )
      {
        // new record
        bVisible = AppBase.AppBase.IsFeatureAllowed( AppBase.AppBase.Feature.EditRecords ) &&
                   (m_aMainState.CurrentWallet is KeychainWallet);
        aMenuItem.SetVisible( bVisible );
        aMenuItemFolder.SetVisible( false );

        return true;
      }

      // new group
      aMenuItem.SetVisible( false );
      aMenuItemFolder.SetVisible( AppBase.AppBase.IsFeatureAllowed( AppBase.AppBase.Feature.Groups ) );
      return true;
    }

    public override bool OnOptionsItemSelected ( IMenuItem aMenuItem )
    {
      switch( aMenuItem.ItemId )
      {
        // Up climbs one folder level and finishes the activity at the top, like the back key.
        case Android.Resource.Id.Home: // Up, back
          if( m_aMainState.NavigateUp() )
          {
            _UpdateView();
          }
          else
          {
            Finish();
          }
          return true;

        case Resource.Id.main_optionmenu_search:
          this._StartNewSearch();
          return true;

        case Resource.Id.main_optionmenu_new_record:
          this._NewRecord();
          return true;

        case Resource.Id.main_optionmenu_new_folder:
          this._NewFolder();
          return true;
      }

      return base.OnOptionsItemSelected(aMenuItem);
    }
    
    private void ListView_ItemClick( object sender, Android.Widget.AdapterView.ItemClickEventArgs e )
    {
      MainActivityListAdapter aListAdapter = (MainActivityListAdapter)m_aListView.Adapter;
      // Folders are entered in place; every other object is selected in MainState and opened in
      // PreviewActivity.
      IWalletObject aObject = aListAdapter.GetObject( e.Position );
      if( aObject != null )
      {
        if( WalletModel.IsFolderObjectType( aObject.ObjectType ) )
        {
          if( m_aMainState.Navigate( (WalletFolder)aObject ) )
          {
            _UpdateView();
          }
        }
        else
        {
          m_aMainState.SelectObject( (WalletObject)aObject );
          StartActivity( typeof( PreviewActivity ) );
        }
      }
    }

    /// <summary>
    /// Called from the list adapter's detail icon. The object is selected first, because
    /// WebViewActivity reads it from MainState. A record with a valid URL opens in WebViewActivity
    /// and any other in PreviewActivity, and an exception from HasValidURL counts as no valid URL.
    /// </summary>
    public void SelectRecordDetails( WalletObject aObject )
    {
      this.m_aMainState.SelectObject(aObject);
      
      bool bValidURL = false;
      try
      {
        bValidURL = m_aMainState.CurrentObject.HasValidURL;
      }
      catch (Exception)
      {
        
      }

      if (bValidURL)
      {
        this.StartActivity(typeof(WebViewActivity));
      }
      else
      {
        this.StartActivity(typeof(PreviewActivity));
      }
    }

    private void ListView_ItemDelete()
    {
      if (m_aMainState.ContextObject == null)
        return;

      // The object is removed by OID from the current folder, and the list is rebuilt before the
      // keychain files are merged.
      this.m_aMainState.CurrentFolder.DeleteObject( this.m_aMainState.ContextObject.OID );
      _UpdateView();

      // Mege keychain files, that could failed before. Upload merged file.
      MainBase.WalletManager.MergeKeychainFiles( MainBase.KeychainInfo, null );
      if( MainBase.WalletManager.NeedsCloudSync )
      {
        MainBase.WalletManager.CloudStartMergeKeychainEntries();
      }
    }

    private void SearchEditText_AfterTextChanged( object sender, Android.Text.AfterTextChangedEventArgs e )
    {
      // Each text change reruns the wallet search and redraws the list, so the results follow the
      // typing.
      if( this.m_aSearchEditText.Text != null )
      {
        this.m_aMainState.CurrentWallet.Search( this.m_aSearchEditText.Text );
      }
      this._UpdateView();
    }

    private void _AddSearchEntry()
    {
      // Clearing the text and calling Search(null) empties the search results.
      m_aSearchEditText.Text = null;
      this.m_aMainState.CurrentWallet.Search( null );
    }

    private void _StartNewSearch()
    {
      m_aSearchEditText.Text = null;
      // Search(null) returns the search link folder. It is entered so that _UpdateView shows the
      // search bar before focus is requested.
      WalletLinkFolder aLinkFolder = this.m_aMainState.CurrentWallet.Search( null );
      this.m_aMainState.Navigate( aLinkFolder );
      _UpdateView();
      _FocusSearchBar();
    }

    private void _NewRecord()
    {
      // A fresh object is created in MainState before the form opens, and ActionInsert marks the
      // form as creating rather than editing.
      m_aMainState.NewObject();
      FormActivity.FormParam = new RecordFragment();

      Intent aIntent = new Intent( this, typeof( FormActivity ) );
      aIntent.SetAction( Intent.ActionInsert );

      this.StartActivity( aIntent );
    }

    private void _NewFolder()
    {
      // MainState.NewFolder is called before FolderActivity starts with ActionInsert.
      m_aMainState.NewFolder();

      Intent aIntent = new Intent( this, typeof( FolderActivity ) );
      aIntent.SetAction( Intent.ActionInsert );

      this.StartActivity( aIntent );
    }

    private void _PwdGenerator()
    {
      FormActivity.FormParam = new PwdGenFragment( true, null, "" );

      Intent aIntent = new Intent( this, typeof( FormActivity ) );
      aIntent.SetAction( Intent.ActionEdit );

      this.StartActivityForResult( aIntent, 0 );
    }

    private void _Rename()
    {
      FormActivity.FormParam = new RenameFragment();

      Intent aIntent = new Intent( this, typeof( FormActivity ) );
      aIntent.SetAction( Intent.ActionEdit );

      this.StartActivityForResult( aIntent, 0 );
    }

    private void _UpdateView()
    {
      WalletFolder aFolder = m_aMainState.CurrentFolder;
      // The search bar is visible only inside the search folder.
      if( aFolder.OID == WalletModel.OID_Search )
      {
        this.m_aSearchBarLayout.Visibility = ViewStates.Visible;
      }
      else
      {
        this.m_aSearchBarLayout.Visibility = ViewStates.Gone;
      }

      // The info bar appears only in the records folder while keychain info is loaded. It shows
      // the keychain's entry count through the formatted info text.
      if( aFolder.OID == WalletModel.OID_Records && MainBase.KeychainInfo != null )
      {
        m_aInfoBarLayout.Visibility = ViewStates.Visible;
        m_aInfoTextView.Text = String.Format(TxtImpl.Get("mainactivity_infotext"), MainBase.KeychainInfo.Keychain.Entries.Count);
      }
      else
      {
        m_aInfoBarLayout.Visibility = ViewStates.Gone;
      }
      
      this._UpdateActionBar();
      // A new adapter on each update rereads the folder's content, so deletions and search results
      // appear at once.
      MainActivityListAdapter aListAdapter = new MainActivityListAdapter( this, aFolder );

      m_aListView.Adapter = aListAdapter;
    }

    private void _UpdateActionBar()
    {
      if( Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb )
      {
        ActionBar aActionBar = ActionBar;
        if( aActionBar != null )
        {
          aActionBar.SetDisplayHomeAsUpEnabled( true );// Add Back
          Drawable aActionBarBackground = this.Resources.GetDrawable( Resource.Drawable.action_bar );
          aActionBar.SetBackgroundDrawable( aActionBarBackground );

          this.InvalidateOptionsMenu();

          // update title
          if( m_aMainState.CurrentFolder != null )
          {
            // The title is the folder's favorite title and stays unchanged when there is no
            // current folder.
            aActionBar.Title = Quatetec.Util.Txt.GetFavTitle( m_aMainState.CurrentFolder.Name );
          }
        }
      }
    }

    private void _FocusSearchBar()
    {
      Bot.RequestFocus( this, this.m_aSearchEditText );
    }
  }


}
