/*
 * Shows a wallet record's web page in an embedded WebView and fills the page's login form.
 * OnCreate wires the views and buttons, creates a CustWebViewClient that is given this activity,
 * and reads a fill script from a raw resource into m_sScript. OnResume calls _UpdateView, which
 * loads the intent's EXTRA_URL or else the current record's URL. The public OnPageStarted,
 * OnPageFinished and OnLoadResource handlers drive the progress bar and the back and forward
 * arrows. When a finished page's host matches the record's URL, they also run the script with the
 * record's user name and password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Text;
using Android.Util;
using Android.Net;
using Galvira.Util;
using Galvira.BranoRel.Model;
using Galvira.Forms;
using Galvira.AppBase;
using Quatetec;


namespace Galvira.BotWallet
{
  /// <summary>
  /// Keyboard, orientation and screen size changes are declared as handled, so rotating the device
  /// keeps this activity and its page instead of recreating them.
  /// </summary>
  [Activity( Theme = "@style/mainactivity", ConfigurationChanges=Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, Name="galvira.WebViewActivity", WindowSoftInputMode = SoftInput.StateAlwaysHidden )]
  public class WebViewActivity : Activity
  {
    private const string LOGTAG = "WebViewActivity";
    /// <summary>The address to open (an intent extra); without it the record's URL is opened.</summary>
    public const string EXTRA_URL = "QUATETEC_EXTRA_URL";

    /// <summary>
    /// Shared application state. Its CurrentObject is the record shown here, and it is read again
    /// on every resume and every finished page.
    /// </summary>
    private MainState m_aMainState;
    private ImageButton m_aEditImageButton;
    private ImageButton m_aLeftArrowImageButton;
    private ImageButton m_aRightArrowImageButton;
    private ImageButton m_aReloadImageButton;
    private ImageButton m_aShareImageButton;
    private WebView m_aWebView;
    private CustWebViewClient m_aWebClient;
    private ProgressBar m_aProgress;
    /// <summary>
    /// Set each time the share dialog opens. When the clipboard service is unavailable it is null,
    /// and the copy option is left out of the dialog.
    /// </summary>
    private Android.Text.ClipboardManager m_aClipboard;
    /// <summary>
    /// Action ids of the open share dialog, in the same order as its captions. It is null when no
    /// dialog choice is pending.
    /// </summary>
    private int[] m_vnActionIds;
    /// <summary>
    /// Fill script read from the AutoFill raw resource. It stays null if reading fails, and C# then
    /// concatenates it as an empty string, so only the fill call itself is injected.
    /// </summary>
    private string m_sScript;

    /// <summary>
    /// The wallet state is shared through Main.MainState; the object shown here is whatever
    /// it holds as current when the activity resumes.
    /// </summary>
    protected override void OnCreate ( Bundle aBundle )
    {
      base.OnCreate( aBundle );

      m_aMainState = Main.MainState;
      SetContentView( Resource.Layout.webview );

      m_aEditImageButton = FindViewById<ImageButton>( Resource.Id.webviewEditImageButton );
      m_aLeftArrowImageButton = FindViewById<ImageButton>( Resource.Id.webviewImageButtonLeftArrow );
      m_aRightArrowImageButton = FindViewById<ImageButton>( Resource.Id.webviewImageButtonRightArrow );
      m_aReloadImageButton = FindViewById<ImageButton>( Resource.Id.webviewImageButtonReload );
      m_aShareImageButton = FindViewById<ImageButton>( Resource.Id.webviewImageButtonShare );

      // The edit button appears only when keychain info is loaded and the EditEntry feature is
      // allowed. Gone removes it from the layout instead of leaving a gap.
      this.m_aEditImageButton.Visibility = (Main.KeychainInfo != null && App.IsFeatureAllowed(App.Feature.EditEntry)) ? ViewStates.Visible : ViewStates.Gone;
      
      m_aWebView = FindViewById<WebView>( Resource.Id.webviewImageWebView );
      // JavaScript must be enabled for the injected fill script to run at all.
      m_aWebView.Settings.JavaScriptEnabled = true;
      m_aWebView.Settings.BuiltInZoomControls = true;
      m_aWebView.Settings.UseWideViewPort = true;
      m_aWebView.Settings.DisplayZoomControls = false;
      m_aWebView.Settings.DomStorageEnabled = true;

      m_aWebClient = new CustWebViewClient();
      m_aWebClient.Activity = this;
      m_aWebView.SetWebViewClient( m_aWebClient );
      
      this.m_aEditImageButton.Click += new System.EventHandler(EditImageButton_Click);
      this.m_aLeftArrowImageButton.Click += new System.EventHandler(LeftArrowImageButton_Click);
      this.m_aRightArrowImageButton.Click += new System.EventHandler(RightArrowImageButton_Click);
      this.m_aReloadImageButton.Click += new System.EventHandler(ReloadImageButton_Click);
      this.m_aShareImageButton.Click += new System.EventHandler(ShareImageButton_Click);

      ActionBar aActionBar = ActionBar;
      Drawable aActionBarBackground = this.Resources.GetDrawable( Resource.Drawable.action_bar );
      aActionBar.SetBackgroundDrawable( aActionBarBackground );

      LayoutInflater aInflater = LayoutInflater.From( this );
      // An indeterminate progress layout is placed at the right end of the action bar as a custom
      // view.
      View aViewCustomActionBar = aInflater.Inflate( Resource.Layout.progress_indeterminate, null );
      aActionBar.SetCustomView( aViewCustomActionBar, new ActionBar.LayoutParams( ActionBar.LayoutParams.WrapContent, ActionBar.LayoutParams.WrapContent, GravityFlags.Right ) );
      aActionBar.SetDisplayShowCustomEnabled( true );

      m_aProgress = FindViewById<ProgressBar>( Resource.Id.webviewProgressBar );
      m_aProgress.Indeterminate = true;
      
      //load script
      try
      {
        // The script is read once per activity instance. Any failure is swallowed and leaves
        // m_sScript null, while pages still load normally.
        var aStream = this.Resources.OpenRawResource(Resource.Raw.AutoFill);
        var aReader = new StreamReader(aStream);
        this.m_sScript = aReader.ReadToEnd();
      }
      catch (Exception)
      {
        
      }

      if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
      {
        // FLAG_SECURE keeps the window content out of screenshots and the recent-apps preview
        // while record passwords may be on the page.
        Window.SetFlags (Android.Views.WindowManagerFlags.Secure, Android.Views.WindowManagerFlags.Secure);
      }
      
      Window.SetNavigationBarColor (this.Resources.GetColor (Resource.Color.theme_color_accent));
  }

    /// <summary>
    /// Every resume reloads the address given to the activity, or else the record's URL, so coming
    /// back from the edit form starts again on that page.
    /// </summary>
    protected override void OnResume()
    {
      base.OnResume();

      MsgBox.SetContext( this );
      this._UpdateView();
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      GC.Collect();
    }

    public override bool OnOptionsItemSelected( IMenuItem aMenuItem )
    {
      int nItemId = aMenuItem.ItemId;

      if( nItemId == Android.Resource.Id.Home )
      {
        // Up in the action bar finishes this activity, returning to whichever activity started it.
        this.Finish();
        return true;
      }
      return base.OnOptionsItemSelected( aMenuItem );
    }

    /// <summary>
    /// For a resource whose URL starts with quatetec:, the text after the first eleven characters
    /// is unescaped and loading is stopped. Every other URL is left alone.
    /// </summary>
    public void OnLoadResource(WebView view, string url)
    {
      if (url.StartsWith("quatetec:"))
      {
        // Eleven characters are skipped, which is more than the length of "quatetec:", so the
        // payload is expected after a longer prefix; a shorter URL that still starts with
        // "quatetec:" throws here.
        var sOut = url.Substring(11);
        sOut = System.Uri.UnescapeDataString(sOut);
        
        // Stopping here keeps the WebView from trying to fetch the custom-scheme address.
        m_aWebView.StopLoading();
      }
    }

    public void OnPageStarted(WebView view, string url)
    {
      // The progress bar is shown when a page starts and hidden again in OnPageFinished.
      this.m_aProgress.Visibility = ViewStates.Visible;
    }

    /// <summary>
    /// Makes a value usable inside a single-quoted JavaScript string literal. Backslashes are
    /// doubled first so that the backslashes added before quotes are not doubled again: a'b\c
    /// becomes a\'b\\c. The reverse order would turn the quote into \\', which ends the literal.
    /// </summary>
    private static string EscapeToJavascript(string s)
    {
      s = s.Replace("\\", "\\\\");
      s = s.Replace("'", @"\'");
      return s;
    }

    private static bool IsMatchingSite(string sPageUrl, string sRecordUrl)
    {
      var aPageUri = new System.Uri(sPageUrl);
      var aRecordUri = new System.Uri(sRecordUrl);

      if (aRecordUri.Scheme == System.Uri.UriSchemeHttps && aPageUri.Scheme != System.Uri.UriSchemeHttps)
      {
        return false;
      }

      string sPageHost = aPageUri.Host.ToLowerInvariant();
      string sRecordHost = aRecordUri.Host.ToLowerInvariant();
      if (sRecordHost.StartsWith("www."))
      {
        sRecordHost = sRecordHost.Substring(4);
      }

      if (sRecordHost.Length == 0)
      {
        return false;
      }

      // The leading dot in the suffix test separates lookalike hosts: for record host example.com,
      // badexample.com fails while a.example.com passes.
      return sPageHost == sRecordHost || sPageHost.EndsWith("." + sRecordHost);
    }
    
    /// <summary>
    /// Hides the progress bar and updates the arrows for each finished page. It then fills the
    /// login form when the current record allows autofill and the page is on the record's site. Any
    /// exception while reading fields, matching hosts or injecting is caught and dropped, leaving
    /// the page unfilled.
    /// </summary>
    public void OnPageFinished(WebView view, string url)
    {
      m_aProgress.Visibility = ViewStates.Gone;

      // Invisible rather than Gone keeps the arrow slots in place, so the other buttons do not
      // shift.
      m_aLeftArrowImageButton.Visibility = m_aWebView.CanGoBack() ? ViewStates.Visible : ViewStates.Invisible;
      m_aRightArrowImageButton.Visibility = m_aWebView.CanGoForward() ? ViewStates.Visible : ViewStates.Invisible;

      WalletObject aObject = this.CurrentObject;
      if (aObject == null)
        return;

      try
      {
        //login data
        string sUserName;
        string sPassword;
        string sUserFieldName;
        string sPwdFieldName;
        bool bAutofillRecord;
        bool bAutofillEnabled;

        // Keychain records and other wallet records keep the same login data under different field
        // names.
        if (aObject is KeychainWalletRecordObject)
        {
          sUserName = aObject["username"];
          sPassword = aObject["password"];
          sUserFieldName = aObject["Username_field"];
          sPwdFieldName = aObject["Password_field"];
          // A record with autofill settings ("autofill") is filled only while its autofill is
          // enabled; a record without them is filled.
          bAutofillRecord = aObject["autofill"] == "1";
          bAutofillEnabled = aObject["autofillenabled"] == "1";
        }
        else
        {
          sUserName = aObject["UserID"];
          sPassword = aObject["Password"];
          sUserFieldName = aObject["UsernameId"];
          sPwdFieldName = aObject["PasswordId"];
          bAutofillRecord = aObject["Autofill"] == "1";
          bAutofillEnabled = aObject["AutofillEnabled"] == "1";
        }

        //check if autofill is wanted and if we are on the right page
        if ((bAutofillRecord && !bAutofillEnabled) || !IsMatchingSite(url, aObject.URL))
        {
          return;
        }


        // The script text is followed by a call carrying both escaped values, so the values become
        // string literals in the executed code.
        string sJavaScript = m_sScript +  " Quatetec_fill('" + EscapeToJavascript(sUserName)+ "', '" + EscapeToJavascript(sPassword) + "'); ";

        // EvaluateJavascript exists from API level 19 (KitKat). Older versions run the same code
        // through a javascript: URL instead.
        if ((int)Build.VERSION.SdkInt < 19) //KitKat
        {
          this.m_aWebView.LoadUrl("javascript: {" + sJavaScript + "}");
        }
        else
        {
          this.m_aWebView.EvaluateJavascript(sJavaScript, null);
        }

        var aActionBar = this.ActionBar;
        // The title changes only after a successful fill. Otherwise it keeps the favorite title
        // set in _UpdateView.
        aActionBar.Title = this.m_aWebView.Title;
      }
      catch (System.Exception exception)
      {
        var slog = exception.Message;
      }
    }

    /// <summary>
    /// Runs the share choice the user picked. ShareImageButton_Click filled m_vnActionIds in the
    /// same order as the captions, so position 0 is the clipboard action when a clipboard exists
    /// and the web page action otherwise.
    /// </summary>
    private void ActionDialog_DialogClick( object sender, DialogClickEventArgs e )
    {
      int nWhich = e.Which;
      // A null id array or an out-of-range position does nothing, but the ids are still cleared
      // below.
      if( m_vnActionIds != null && nWhich >= 0 && nWhich < m_vnActionIds.Length )
      {
        int nAction = m_vnActionIds[nWhich];
        string sAction = null;
        string sData = null;

        switch( nAction )
        {
          case Resource.String.cpToClipBoard:
            this.m_aClipboard.Text = m_aWebView.Url;
            Toast.MakeText( this.ApplicationContext, this.GetString( Resource.String.CopyPasswordToClipboard ).Replace( "Passwort", "Text" ), ToastLength.Short ).Show();
            break;

          case Resource.String.cpWebPage:
            sAction = "android.intent.action.VIEW";
            sData = m_aWebView.Url;
            if( !sData.StartsWith( "http:" ) && !sData.StartsWith( "https:" ) )
            {
              sData = "http://" + sData;
            }
            break;
        }

        if( sAction != null )
        {
          try
          {
            // ACTION_VIEW lets the system pick an app for the URL. If starting it fails, the error
            // is logged and the dialog simply closes.
            Intent aIntent = new Intent( sAction, Android.Net.Uri.Parse( sData ) );
            this.StartActivity( aIntent );
          }
          catch( Exception e2 )
          {
            Log.Error( LOGTAG, "StartActivity failed!" );
            Log.Error( LOGTAG, e2.Message );
          }
        }
      }
      // The ids are cleared after every click, whether handled or not, so a later dialog never
      // acts on stale ids.
      m_vnActionIds = null;
    }

    private void EditImageButton_Click( object sender, EventArgs e )
    {
      // The record form is passed to FormActivity through its static FormParam, which is set just
      // before the activity starts.
      FormActivity.FormParam = new RecordFragment();

      Intent aIntent = new Intent( this, typeof( FormActivity ) );
      aIntent.SetAction( Intent.ActionEdit );

      this.StartActivity( aIntent );
    }

    private void LeftArrowImageButton_Click( object sender, EventArgs e )
    {
      this.m_aWebView.GoBack();
    }

    private void RightArrowImageButton_Click( object sender, EventArgs e )
    {
      this.m_aWebView.GoForward();
    }

    private void ReloadImageButton_Click( object sender, EventArgs e )
    {
      this.m_aWebView.Reload();
    }

    private void ShareImageButton_Click( object sender, EventArgs e )
    {
      List<string> vCaptions = new List<string>();
      List<int> vnActionIds = new List<int>();

      // The clipboard service is fetched each time the dialog opens. When it is null, the copy
      // option is omitted and the web page option becomes position 0.
      this.m_aClipboard = (Android.Text.ClipboardManager)GetSystemService( ClipboardService );
      if( m_aClipboard != null )
      {
        vCaptions.Add( this.GetString( Resource.String.cpToClipBoard ) );
        vnActionIds.Add( Resource.String.cpToClipBoard );
      }

      vCaptions.Add( this.GetString( Resource.String.cpWebPage ) );
      vnActionIds.Add( Resource.String.cpWebPage );

      m_vnActionIds = vnActionIds.ToArray();

      AlertDialog.Builder aBuilder = new AlertDialog.Builder( this );

      aBuilder.SetTitle( Resource.String.cpDlgActionTitle );
      aBuilder.SetItems( vCaptions.ToArray(), this.ActionDialog_DialogClick );

      AlertDialog aDialog = aBuilder.Create();
      aDialog.Show();
    }

    /// <summary>
    /// A link object stands for another record, so its LinkTarget is returned instead. Only one
    /// level of link is resolved, and the cast requires the target to be a WalletObject.
    /// </summary>
    private WalletObject CurrentObject
    {
      get
      {
        WalletObject aObject = m_aMainState.CurrentObject;
        if (aObject is WalletLinkObject)
        {
          WalletLinkObject aLinkObject = (WalletLinkObject)aObject;
          aObject = (WalletObject)aLinkObject.LinkTarget;
        }

        return aObject;
      }
    }

    private static string PrepareUrl( string sUrl )
    {
      if( sUrl.StartsWith( "http://" ) || sUrl.StartsWith( "https://" ) || sUrl.StartsWith( "ftp://" ) )
      {
        return sUrl;
      }
     return "http://" + sUrl;
    }
    
    /// <summary>
    /// Refreshes the arrows and title and loads the page on every resume. The current object must
    /// not be null, because its Name is read for the title. Only EXTRA_URL goes through PrepareUrl;
    /// the record's URL is loaded as stored, and nothing is loaded when both are null.
    /// </summary>
    private void _UpdateView()
    {
      WalletObject aObject = this.CurrentObject;
      
      this.m_aLeftArrowImageButton.Visibility = m_aWebView.CanGoBack() ? ViewStates.Visible : ViewStates.Invisible;
      this.m_aRightArrowImageButton.Visibility = m_aWebView.CanGoForward() ? ViewStates.Visible : ViewStates.Invisible;
      
      ActionBar aActionBar = ActionBar;
      aActionBar.Title = Txt.GetFavTitle( aObject.Name, this );

      string sUrl = Intent.GetStringExtra( EXTRA_URL );
      sUrl = sUrl != null ? PrepareUrl( sUrl ) : aObject.URL;
      if (sUrl != null)
      {
        this.m_aWebView.LoadUrl(sUrl);
      }
      
      this._UpdateActionBar();
    }

    private void _UpdateActionBar()
    {
      // Enables the Up arrow handled in OnOptionsItemSelected and asks for the options menu to be
      // rebuilt.
      if( Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb )
      {
        ActionBar aActionBar = ActionBar;
        aActionBar.SetDisplayHomeAsUpEnabled( true );// Add Back
        this.InvalidateOptionsMenu();
      }
    }

  }
}
