/*
 * Shows a read-only list of one wallet object's fields and notes, offers actions for a tapped
 * field, and steps through neighbouring objects. PreviewActivity reads the current object from the
 * shared MainState. Every resume or arrow tap builds a new PreviewActivityListAdapter for that
 * object. The adapter lists the preview items first, then a notes row if there are notes, then a
 * padding row, and only the field rows respond to taps. A tap opens a dialog whose chosen index is
 * mapped back through m_vnActionIds to a copy, mail, dial, SMS, browser or in-app web view action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Galvira.AppBase;
using Galvira.BotUtil;
using Galvira.Forms;
using Galvira.BranoRel.Model;
using Galvira.Util;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Webkit;
using Android.Widget;

namespace Galvira.BotWallet
{
    [Activity(
        Theme = "@style/mainactivity",
        WindowSoftInputMode = SoftInput.StateAlwaysHidden,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize,
        Name = "galvira.PreviewActivity")]
    public class PreviewActivity : ListActivity
    {
        // Constants
        private const string LOGTAG = "PreviewActivity";


        // Instance Data
        private MainState           m_aMainState;
        /// <summary>
        /// Shown only when keychain info is present and the EditEntry feature is allowed; otherwise
        /// it is Gone.
        /// </summary>
        private ImageButton         m_aEditImageButton;
        /// <summary>
        /// The arrow buttons move the shared selection in MainState and are hidden with Invisible
        /// rather than Gone at the ends of the sequence.
        /// </summary>
        private ImageButton         m_aLeftArrowImageButton;
        private ImageButton         m_aRightArrowImageButton;
        /// <summary>
        /// Fetched anew on each list tap and read later by the copy action; the copy entry is
        /// offered only when this is non-null.
        /// </summary>
        private Android.Text.ClipboardManager    m_aClipboard;

        /// <summary>
        /// The tapped item and the resource ids of the dialog entries offered for it. Entry i of
        /// the dialog runs action m_vnActionIds[i]. Both are set when the dialog opens and cleared
        /// after any dialog click.
        /// </summary>
        private WalletPreviewItem   m_aActionItem;
        private int[]               m_vnActionIds;


        // Activity
        protected override void OnCreate(Bundle aBundle)
        {
            base.OnCreate(aBundle);

            // The selection lives in the shared MainState, so moving with the arrows here also
            // changes the selection seen by other screens.
            m_aMainState = Main.MainState;

            this.SetContentView(Resource.Layout.preview_activity);

            this.m_aEditImageButton = FindViewById<ImageButton>(Resource.Id.editImageButton);
            this.m_aLeftArrowImageButton = FindViewById<ImageButton>(Resource.Id.leftArrowImageButton);
            this.m_aRightArrowImageButton = FindViewById<ImageButton>(Resource.Id.rightArrowImageButton);

            // Button
            this.m_aEditImageButton.Visibility = (Main.KeychainInfo != null && App.IsFeatureAllowed(App.Feature.EditEntry)) ? ViewStates.Visible : ViewStates.Gone;
            this.m_aEditImageButton.Click += new EventHandler(this.EditImageButton_Click);
            this.m_aLeftArrowImageButton.Click += new EventHandler(this.LeftArrowImageButton_Click);
            this.m_aRightArrowImageButton.Click += new EventHandler(this.RightArrowImageButton_Click);

            // FLAG_SECURE keeps the wallet contents out of screenshots and the recent-apps
            // thumbnail; it is applied only on Honeycomb and later.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
            {
                Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
            }

            Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.taskbarColor));
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Message boxes are pointed at this activity each time it comes to the front, since
            // another screen may have claimed them while this one was in the background.
            MsgBox.SetContext(this);

            // Rebuilding on resume makes changes made in FormActivity after the edit button appear
            // when the user comes back.
            _UpdateView();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            System.GC.Collect();
        }

        // Optionsmenu
        public override bool OnOptionsItemSelected(IMenuItem aMenuItem)
        {
            int nId = aMenuItem.ItemId;

            // Home is the up arrow turned on in _UpdateActionBar; it just closes this screen.
            if (nId == Android.Resource.Id.Home)
            {
                Finish();

                return true;
            }

            return base.OnOptionsItemSelected(aMenuItem);
        }

        protected override void OnListItemClick(ListView l, View v, int nPosition, long id)
        {
            // The adapter is always the PreviewActivityListAdapter set by _UpdateView, so the cast
            // holds.
            PreviewActivityListAdapter          aPreviewActivityListAdapter = (PreviewActivityListAdapter)this.ListAdapter;
            WalletPreviewItem                   aPreviewItem = aPreviewActivityListAdapter.GetPreviewItem(nPosition);
            // GetPreviewItem returns null for the notes and padding rows, and those rows are
            // disabled in any case.
            if(aPreviewItem != null)
            {
                List<string>                        vsItems = new List<string>();
                List<int>                           vnIds = new List<int>();

                // Without a clipboard service the copy entry is left out, and the later copy
                // branch is never reached.
                m_aClipboard = (Android.Text.ClipboardManager)GetSystemService(ClipboardService);

                if(m_aClipboard != null)
                {
                    vsItems.Add(GetString(Resource.String.preview_copy));
                    vnIds.Add(Resource.String.preview_copy);
                }

                // Types not listed here, such as passwords and dates, get only the copy entry.
                switch(aPreviewItem.Type)
                {
                    case WalletFieldType.EMail:
                        vsItems.Add(GetString(Resource.String.preview_mail));
                        vnIds.Add(Resource.String.preview_mail);
                        break;

                    case WalletFieldType.Phone:
                        vsItems.Add(GetString(Resource.String.preview_phone));
                        vnIds.Add(Resource.String.preview_phone);
                        vsItems.Add(GetString(Resource.String.preview_sms));
                        vnIds.Add(Resource.String.preview_sms);
                        break;

                    case WalletFieldType.URL:
                        vsItems.Add(GetString(Resource.String.preview_browser));
                        vnIds.Add(Resource.String.preview_browser);
                        vsItems.Add(GetString(Resource.String.preview_webView));
                        vnIds.Add(Resource.String.preview_webView);
                        break;
                }


                // With no clipboard and a field type that has no actions, no dialog appears at
                // all.
                if(vsItems.Count > 0)
                {
                    m_aActionItem = aPreviewItem;
                    m_vnActionIds = vnIds.ToArray();

                    AlertDialog.Builder         aAlert = new AlertDialog.Builder(this);

                    // The field's value is the dialog title, so the user sees what the action will
                    // act on.
                    aAlert.SetTitle(aPreviewItem.Value);
                    aAlert.SetItems(vsItems.ToArray(), new EventHandler<DialogClickEventArgs>(ActionDialog_DialogClick));

                    AlertDialog                 aDialog = aAlert.Create();
                    aDialog.Show();
                }
            }
        }

        private void ActionDialog_DialogClick(object sender, DialogClickEventArgs e)
        {
            int                                 nWhich = e.Which;

            // Ignores clicks that arrive without a pending item or with an index outside the
            // offered entries.
            if (m_aActionItem != null && m_vnActionIds != null && nWhich >= 0 && nWhich < m_vnActionIds.Length)
            {
                int                                 nId = m_vnActionIds[nWhich];
                string                              sAction = null;
                string                              sUri = null;

                switch(nId)
                {
                    case Resource.String.preview_copy:
                        m_aClipboard.Text = m_aActionItem.Value;
                        // Reuses the password-copied message and replaces the word "Passwort" in
                        // it with "Text".
                        Toast.MakeText(this.ApplicationContext, GetString(Resource.String.record_passwordCopied).Replace("Passwort", "Text"), ToastLength.Short).Show();
                        break;

                    case Resource.String.preview_mail:
                        sAction = Android.Content.Intent.ActionSendto;
                        sUri = "mailto:" + m_aActionItem.Value;
                        break;

                    case Resource.String.preview_phone:
                        sAction = Android.Content.Intent.ActionDial;
                        sUri = "tel:" + m_aActionItem.Value;
                        break;

                    case Resource.String.preview_sms:
                        sAction = Android.Content.Intent.ActionSendto;
                        sUri = "sms:" + m_aActionItem.Value;
                        break;

                    case Resource.String.preview_browser:
                        sAction = Android.Content.Intent.ActionView;
                        sUri = m_aActionItem.Value;
                        if (sUri.StartsWith("http:") == false && sUri.StartsWith("https:") == false)
                        {
                            sUri = "http://" + sUri;
                        }
                        break;

                    case Resource.String.preview_webView:
                        // The in-app web view gets the raw value with no scheme added, and sAction
                        // stays null, so the intent block below is skipped.
                        StartActivity(new Intent(this, typeof(WebViewActivity)).PutExtra(WebViewActivity.EXTRA_URL, m_aActionItem.Value));
                        break;
                }

                // Only the mail, phone, SMS and browser cases set sAction; copy and web view are
                // already finished here.
                if (sAction != null)
                {
                    try
                    {
                        // If no app handles the intent, or the URI cannot be used, StartActivity
                        // throws. The error is logged and the screen stays open.
                        Intent                  aIntent = new Intent(sAction, Android.Net.Uri.Parse(sUri));
                        StartActivity(aIntent);
                    }
                    catch (System.Exception ex)
                    {
                        Android.Util.Log.Error(LOGTAG, "StartActivity failed!");
                        Android.Util.Log.Error(LOGTAG, ex.Message);
                    }
                }
            }
            // Cleared on every click, valid or not, so a later dialog cannot act on a stale item.
            m_aActionItem = null;
            m_vnActionIds = null;
        }

        private void EditImageButton_Click(object sender, EventArgs e)
        {
            // Editing is blocked while the cloud is uploading the wallet file, so the record
            // cannot change during the push.
            if(Main.WalletManager.CloudAuthorized && Main.WalletManager.Cloud.State == CloudState.PushingFile)
            {
                MsgBox.ShowError(Resource.String.alert_wait_for_sync);
            }
            else
            {
                // The form to show is handed to FormActivity through its static FormParam, so it
                // has to be set before the activity starts.
                FormActivity.FormParam = new RecordFragment();
                Intent                          aIntent = new Intent(this, typeof(FormActivity));

                aIntent.SetAction(Intent.ActionEdit);
                this.StartActivity(aIntent);
            }
        }

        private void LeftArrowImageButton_Click(object sender, EventArgs e)
        {
            // The arrows only move the selection; _UpdateView then rebuilds the arrows, the title
            // and the list for the new current object.
            m_aMainState.SelectPrevObject();
            _UpdateView();
        }

        private void RightArrowImageButton_Click(object sender, EventArgs e)
        {
            m_aMainState.SelectNextObject();
            _UpdateView();
        }

        private void _UpdateView()
        {
            // The adapter reads its rows from this object in its constructor.
            WalletObject                    aObject = m_aMainState.CurrentObject;

            // Invisible keeps the arrow's space in the layout, so the other controls do not shift
            // at the first or last object.
            this.m_aLeftArrowImageButton.Visibility = m_aMainState.HasPrevObject ? ViewStates.Visible : ViewStates.Invisible;
            this.m_aRightArrowImageButton.Visibility = m_aMainState.HasNextObject ? ViewStates.Visible : ViewStates.Invisible;

            _UpdateActionBar();

            // A new adapter per update avoids copying state between objects; assigning it makes
            // the list redraw.
            PreviewActivityListAdapter      aAdapter = new PreviewActivityListAdapter(this, aObject);

            ListAdapter = aAdapter;
        }

        private void _UpdateActionBar()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
            {
                ActionBar                   aActionBar = ActionBar;

                if (aActionBar == null)
                {
                    return;
                }

                Drawable aDrawable = Resources.GetDrawable(Resource.Drawable.appBarBackgroundDrawable);

                aActionBar.SetBackgroundDrawable(aDrawable);
                aActionBar.SetDisplayHomeAsUpEnabled(true);

                // Makes the options menu rebuild for the newly shown object.
                InvalidateOptionsMenu();

                // Uses the object's name, or the current folder's name when no object is selected.
                aActionBar.Title = Txt.GetFavTitle(m_aMainState.CurrentObject != null ? m_aMainState.CurrentObject.Name : m_aMainState.CurrentFolder.Name, this);
            }
        }
    }


    /// <summary>
    /// Supplies the preview rows for one wallet object. For n preview items, positions 0 to n-1 are
    /// field rows. Position n is the notes row when notes are non-empty. The last position is a
    /// padding row.
    /// </summary>
    class PreviewActivityListAdapter : BaseAdapter
    {
        // Instance Data
        private PreviewActivity             m_aPreviewActivity;
        private WalletObject                m_aObject;
        /// <summary>
        /// Never null after construction; a null result from GetPreviewItems becomes an empty
        /// array.
        /// </summary>
        private WalletPreviewItem[]         m_vItems;


        // Const Data
        private const int                   ITEMVIEWTYPE_HEADER = -1;
        /// <summary>
        /// The three non-negative values are the view types the list recycles; ViewTypeCount must
        /// match their number. The header value lies outside that range.
        /// </summary>
        private const int                   ITEMVIEWTYPE_LINEITEM = 0;
        private const int                   ITEMVIEWTYPE_NOTES = 1;
        private const int                   ITEMVIEWTYPE_PADDING = 2;
        private const int                   ITEMVIEWTYPE__COUNT = 3;


        // Constructor
        public PreviewActivityListAdapter(PreviewActivity aPreviewActivity, WalletObject aObject)
        {
            m_aPreviewActivity = aPreviewActivity;
            m_aObject = aObject;
            m_vItems = aObject.GetPreviewItems();
            if (m_vItems == null)
            {
                m_vItems = new WalletPreviewItem[] { };
            }
        }

        // BaseAdapter
        public override int Count
        {
            get
            {
                // The +1 is the padding row. For example, 3 items with notes give 5 rows: 0 to 2
                // are fields, 3 is notes, 4 is padding. Without notes there are 4 rows, and row 3
                // is padding.
                int             nCount = m_vItems.Length + 1;

                if(m_aObject.Notes != null && m_aObject.Notes != "")
                {
                    ++nCount;
                }
                return nCount;
            }
        }

        public override Java.Lang.Object GetItem(int nPosition)
        {
            // Rows carry no Java object; callers use GetPreviewItem instead.
            return null;
        }

        public override long GetItemId(int nPosition)
        {
            return nPosition;
        }

        public override int GetItemViewType(int nPosition)
        {
            // Only a negative position gives the header type; every position from Count is at
            // least zero.
            if(nPosition < 0)
            {
                // I've found no value that is bigger than 0, but it doesn't break the List. I use -1 therefore.
                return ITEMVIEWTYPE_HEADER;
            }
            else if(nPosition >= 0 && nPosition < m_vItems.Length)
            {
                return ITEMVIEWTYPE_LINEITEM;
            }
            else if(nPosition == m_vItems.Length && m_aObject.Notes != null && m_aObject.Notes != "")
            {
                return ITEMVIEWTYPE_NOTES;
            }
            else
            {
                return ITEMVIEWTYPE_PADDING;
            }
        }


        public override int ViewTypeCount
        {
            get { return ITEMVIEWTYPE__COUNT; }
        }

        public override bool AreAllItemsEnabled()
        {
            return false;
        }

        public override bool IsEnabled(int nPosition)
        {
            // Only field rows take taps, so OnListItemClick never receives the notes or padding
            // rows.
            return GetItemViewType(nPosition) == ITEMVIEWTYPE_LINEITEM;
        }

        public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView)
        {
            switch(GetItemViewType(nPosition))
            {
                case ITEMVIEWTYPE_HEADER:
                    return _GetHeaderView(aConvertView, aParentView);

                case ITEMVIEWTYPE_LINEITEM:
                    return _GetLineItemView(GetPreviewItem(nPosition), aConvertView, aParentView);

                case ITEMVIEWTYPE_NOTES:
                    return _GetNotesView(aConvertView, aParentView);

                case ITEMVIEWTYPE_PADDING:
                    return _GetPaddingView(aConvertView, aParentView);

                default:
                    return null;
            }
        }

        public WalletPreviewItem GetPreviewItem(int nPosition)
        {
            if(nPosition >= 0 && nPosition < m_vItems.Length)
            {
                return m_vItems[nPosition];
            }
            return null;

        }

        private View _GetHeaderView(View aView, ViewGroup aParentView)
        {
            if(aView == null)
            {
                LayoutInflater                       aInflater = m_aPreviewActivity.LayoutInflater;

                aView = aInflater.Inflate(Resource.Layout.preview_header_listitem, aParentView, false);
            }
            // The row layouts use the platform's standard ids for their icon and text views.
            ImageView                           aTypeView = (ImageView)aView.FindViewById(Android.Resource.Id.Icon);
            TextView                            aLabelView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);

            aTypeView.SetImageResource(MainState.GetIconResourceId(m_aObject));
            aLabelView.Text = Txt.GetFavTitle(m_aObject.Name, m_aPreviewActivity);

            return aView;
        }

        private View _GetLineItemView(WalletPreviewItem aPreviewItem, View aView, ViewGroup aParentView)
        {
            if(aView == null)
            {
                LayoutInflater                       aInflater = m_aPreviewActivity.LayoutInflater;

                aView = aInflater.Inflate(Resource.Layout.preview_line_listitem, aParentView, false);
            }
            TextView                            aLabelView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);
            TextView                            aValueView = (TextView)aView.FindViewById(Android.Resource.Id.Text2);

            aLabelView.Text = aPreviewItem.Label;


            // Dates are stored as yyyy-MM-dd and shown in the current culture's short date
            // pattern. A value that does not match is shown unchanged.
            if (aPreviewItem.Type == WalletFieldType.Date)
            {
                DateTime                        date;
                bool                            fSuccess = DateTime.TryParseExact(aPreviewItem.Value, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out date);

                if (fSuccess)
                {
                    aValueView.Text = date.ToString("d");
                }
                else
                {
                    aValueView.Text = aPreviewItem.Value;
                }
            }
            else
            {
                aValueView.Text = aPreviewItem.Value;
            }

            // Color and typeface are set in every branch because recycled views keep the styling
            // of the row they showed before.
            switch (aPreviewItem.Type)
            {
                case WalletFieldType.Password:
                    // Special layout for Passwords
                    aValueView.SetTextColor(m_aPreviewActivity.Resources.GetColor(Resource.Color.accentColorReverse));
                    aValueView.SetTypeface(Android.Graphics.Typeface.Monospace, Android.Graphics.TypefaceStyle.Normal);
                    break;

                case WalletFieldType.EMail:
                case WalletFieldType.Phone:
                case WalletFieldType.URL:
                    // Normal layout, but with link colors
                    aValueView.SetTextColor(m_aPreviewActivity.Resources.GetColor(Resource.Color.accentColor));
                    aValueView.SetTypeface(Android.Graphics.Typeface.SansSerif, Android.Graphics.TypefaceStyle.Normal);
                    break;

                default:
                    // Normal layout
                    aValueView.SetTextColor(m_aPreviewActivity.Resources.GetColor(Resource.Color.primaryTextColor));
                    aValueView.SetTypeface(Android.Graphics.Typeface.SansSerif, Android.Graphics.TypefaceStyle.Normal);
                    break;
            }

            return aView;
        }

        private View _GetNotesView(View aView, ViewGroup aParentView)
        {
            if(aView == null)
            {
                LayoutInflater                      aInflater = m_aPreviewActivity.LayoutInflater;

                aView = aInflater.Inflate(Resource.Layout.preview_notes_listitem, aParentView, false);
            }
            TextView                            aValueView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);

            // Only reached when notes are non-empty, as GetItemViewType decides.
            aValueView.Text = m_aObject.Notes;
            return aView;
        }

        private View _GetPaddingView(View aView, ViewGroup aParentView)
        {
            if(aView == null)
            {
                LayoutInflater                      aInflater = m_aPreviewActivity.LayoutInflater;

                aView = aInflater.Inflate(Resource.Layout.preview_padding_listitem, aParentView, false);
            }
            return aView;
        }
    }
}
