/*
 * Shows the fields of the wallet object selected in the shared MainState as a list and offers
 * actions on them. A fresh PreviewActivityListAdapter is built from MainState on each resume and
 * each arrow press, and the action bar title and arrow visibility are refreshed with it. Tapping a
 * field stores the item and its action ids in two fields and opens a dialog. The dialog's click
 * handler reads and clears them to copy the value, start an intent or open the web view. The edit
 * button hands a RecordFragment to FormActivity through a static parameter.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Quatetec.BranoRel.Model;
using Android.Util;

namespace Quatetec.BotWallet
{
    /// <summary>
    /// The configuration-changes value casts -1 to the flags enum, which sets every flag, so the
    /// activity is not recreated on those changes; the soft keyboard starts hidden.
    /// </summary>
    [Android.App.Activity(Theme = "@style/mainactivity", WindowSoftInputMode = SoftInput.StateAlwaysHidden, ConfigurationChanges = unchecked((Android.Content.PM.ConfigChanges)(-1)), Name = "galvira." + nameof(PreviewActivity))]
    public class PreviewActivity : ListActivity
    {
        #region Member Vars

        private const string LOGTAG = nameof(PreviewActivity);

        /// <summary>
        /// Shared navigation state: it supplies the current object and folder and moves the
        /// selection for the arrow buttons.
        /// </summary>
        private MainState m_aMainState;

        ImageButton m_aEditImageButton;
        ImageButton m_aLeftArrowImageButton;
        ImageButton m_aRightArrowImageButton;

        /// <summary>
        /// Set in OnListItemClick just before the action dialog opens and cleared by
        /// ActionDialog_DialogClick after any choice; m_vnActionIds holds one resource id per
        /// dialog row, in label order.
        /// </summary>
        private WalletPreviewItem m_aActionItem;
        private int[] m_vnActionIds;

        #endregion // Member Vars

        #region Lifecycle

        protected override void OnCreate(Bundle aBundle)
        {
            base.OnCreate(aBundle);

            // Cached first because the click handlers and _UpdateView all read it.
            m_aMainState = Main.MainState;

            SetContentView(Resource.Layout.previewactivity);

            m_aEditImageButton = FindViewById<ImageButton>(Resource.Id.btn_edit);
            m_aLeftArrowImageButton = FindViewById<ImageButton>(Resource.Id.prev);
            m_aRightArrowImageButton = FindViewById<ImageButton>(Resource.Id.next);

            // Hidden with Gone, taking no space, unless keychain info exists and the UpdateVault
            // feature is allowed.
            m_aEditImageButton.Visibility = (MainBase.KeychainInfo != null && AppBase.AppBase.IsFeatureAllowed(AppBase.AppBase.Feature.UpdateVault)) ? ViewStates.Visible : ViewStates.Gone;

            m_aEditImageButton.Click += EditImageButton_Click;
            m_aLeftArrowImageButton.Click += LeftArrowImageButton_Click;
            m_aRightArrowImageButton.Click += RightArrowImageButton_Click;

            

            // Passing Secure as both flag and mask sets it without touching other window flags.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
            {
                // Disable screenshots.
                Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
            }

            // Change nav bar color
            Window.SetNavigationBarColor(Resources.GetColor(Resource.Color.actionbar_background_color));
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Message boxes are bound to this activity on every resume, and the list is rebuilt
            // from MainState so it shows the selection as it stands now.
            Util.MsgBoxImpl.SetContext(this, AppBase.AppBase.Singleton.Caption);

            _UpdateView();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            GC.Collect();
        }
        #endregion // Lifecycle

        #region Event Handlers

        public override bool OnOptionsItemSelected(IMenuItem aMenuItem)
        {
            switch (aMenuItem.ItemId)
            {
                // This id comes from the Up arrow enabled in _UpdateActionBar; finishing returns
                // to the previous screen.
                case Android.Resource.Id.Home: // up
                    Finish();
                    return true;
            }

            return base.OnOptionsItemSelected(aMenuItem);
        }
        #endregion // Event Handlers

        /// <summary>
        /// Copy is always the first action; email adds send mail, phone adds call and SMS, URI adds
        /// browser and web view. Labels and ids are added in pairs so dialog row n maps to id n.
        /// Example: a phone field gives rows copy, call, SMS at indexes 0, 1, 2.
        /// </summary>
        protected override void OnListItemClick(ListView l, View v, int nPosition, long id)
        {
            // Get WalletPreviewItem
            PreviewActivityListAdapter aAdapter = (PreviewActivityListAdapter)ListAdapter;
            // Header, notes and padding positions return null, and the tap is then ignored.
            WalletPreviewItem aItem = aAdapter.GetPreviewItem(nPosition);

            if (aItem != null)
            {
                List<string> vActionLabels = new List<string>();
                List<int> vActionIds = new List<int>();

                // Copy to clipboard
                vActionLabels.Add(GetString(Resource.String.previewactivity_copytoclipboard));
                vActionIds.Add(Resource.String.previewactivity_copytoclipboard);

                switch (aItem.Type)
                {
                    case WalletFieldType.Email:
                        vActionLabels.Add(GetString(Resource.String.previewactivity_sendmail));
                        vActionIds.Add(Resource.String.previewactivity_sendmail);
                        break;

                    case WalletFieldType.Phone:
                        vActionLabels.Add(GetString(Resource.String.previewactivity_call));
                        vActionIds.Add(Resource.String.previewactivity_call);
                        vActionLabels.Add(GetString(Resource.String.previewactivity_sendsms));
                        vActionIds.Add(Resource.String.previewactivity_sendsms);
                        break;

                    case WalletFieldType.URI:
                        vActionLabels.Add(GetString(Resource.String.previewactivity_opensite));
                        vActionIds.Add(Resource.String.previewactivity_opensite);
                        vActionLabels.Add(GetString(Resource.String.previewactivity_openwebview));
                        vActionIds.Add(Resource.String.previewactivity_openwebview);
                        break;
                }

                if (vActionLabels.Count > 0)
                {
                    // Kept in fields because the dialog callback only receives the row index.
                    m_aActionItem = aItem;
                    m_vnActionIds = vActionIds.ToArray();

                    AlertDialog.Builder aDialogBuilder = new AlertDialog.Builder(this);
                    aDialogBuilder.SetTitle(aItem.Value);
                    aDialogBuilder.SetItems(vActionLabels.ToArray(), ActionDialog_DialogClick);
                    AlertDialog aDialog = aDialogBuilder.Create();
                    aDialog.Show();
                }
            }
        }

        #region Private Methods

        /// <summary>
        /// Passes the field's value and label, flagging Password fields as sensitive for the
        /// Android 13 path.
        /// </summary>
        private void CopyToClipboard(WalletPreviewItem aItem)
        {
            // On Android 13 (SDK 33) a new Android Clipboard Event window is
            // ALWAYS popping up when setting the clipboard text, no matter
            // if the content is an URI, phone number, email or just plain text
            // or hex/binary data.
            // So we always use the new Android.Content.ClipboardManager with
            // clip.Description.Extras
            CopyToClipboard(aItem.Value, aItem.Label, (aItem.Type == WalletFieldType.Password));
        }


        // <summary>
        // Copy text to the clipboard, optionally labeled.
        // </summary>
        // <param name="sText">Text to be placed in the clipboard.</param>
        // <param name="sLabel">Optional label to be associated with the clipboard text.</param>
        private void CopyToClipboard(string sText, string sLabel, bool fIsPassword = false)
        {
            // On Android 13 and later the text goes in as a labeled ClipData whose description
            // extras carry the sensitive flag for passwords; other fields get an empty extras
            // bundle. Older versions set plain text through the legacy Text property and show a
            // toast.
            if ((int)Build.VERSION.SdkInt >= 33) // API level >= 33 is Android 13/Tiramisu:
            {
                ClipboardManager clipboard = (ClipboardManager)GetSystemService(Android.Content.Context.ClipboardService);
                PersistableBundle extras = new PersistableBundle();
                if (fIsPassword)
                {
                    // set EXTRA_IS_SENSITIVE to true
                    // https://developer.android.com/reference/android/content/ClipDescription#EXTRA_IS_SENSITIVE
                    extras.PutBoolean("android.content.extra.IS_SENSITIVE", true);
                }
                ClipData clip = ClipData.NewPlainText(sLabel, sText);
                clip.Description.Extras = extras;
                clipboard.PrimaryClip = clip;
            }
            else
            {
                ClipboardManager aClipboardManager = (ClipboardManager)GetSystemService(Android.Content.Context.ClipboardService);

                aClipboardManager.Text = sText;

                //---auto copying---
                Toast.MakeText(ApplicationContext, GetString(Resource.String.previewactivity_copytoclipboard_text).Replace("Passwort", "Text"), ToastLength.Short).Show();
            }
        }


        /// <summary>
        /// Maps the chosen row back to its action through m_vnActionIds; the bounds check drops any
        /// index outside that array. Copy and web view act at once, while mail, call, SMS and site
        /// only set an intent action and URI that are started together below.
        /// </summary>
        private void ActionDialog_DialogClick(object sender, DialogClickEventArgs e)
        {
            int nActionIndex = e.Which;

            if (m_aActionItem != null && m_vnActionIds != null && nActionIndex >= 0 && nActionIndex < m_vnActionIds.Length)
            {
                int nActionId = m_vnActionIds[nActionIndex];
                        
                string sAction = null;
                string sData = null;
                
                switch (nActionId)
                {
                    case Resource.String.previewactivity_copytoclipboard:
                        CopyToClipboard(m_aActionItem);
                        break;
                    case Resource.String.previewactivity_sendmail:
                        sAction = Intent.ActionSendto;
                        sData = "mailto:" + m_aActionItem.Value;
                        break;
                    case Resource.String.previewactivity_call:
                        sAction = Intent.ActionDial;
                        sData = "tel:" + m_aActionItem.Value;
                        break;
                    case Resource.String.previewactivity_sendsms:
                        sAction = Intent.ActionSendto;
                        sData = "sms:" + m_aActionItem.Value;
                        break;
                    case Resource.String.previewactivity_opensite:
                        sAction = Intent.ActionView;
                        sData = m_aActionItem.Value;
                        if (!sData.StartsWith("http:") && !sData.StartsWith("https:")) // Add HTTP schema if missing
                        {
                            sData = "http://" + sData;
                        }
                        break;
                    case Resource.String.previewactivity_openwebview:
                        {
                            // Opens the in-app web view with the raw field value; this start is
                            // outside the try block used for the intents.
                            StartActivity(new Intent(this, typeof(WebViewActivity)).PutExtra(WebViewActivity.EXTRA_URL, m_aActionItem.Value));
                        }
                        break;
                }

                if (sAction != null) // Do intent call?
                {
                    try
                    {
                        Intent aIntent = new Intent(sAction, Android.Net.Uri.Parse(sData));
                        this.StartActivity(aIntent);
                    }
                    catch (Exception aException)
                    {
                        // A failed start, such as no app handling the URI, is only logged.
                        Log.Error(LOGTAG, "StartActivity failed!");
                        Log.Error(LOGTAG, aException.Message);
                    }
                }
            }

            // Cleared in every case, including an out-of-range index, so a later dialog cannot act
            // on a stale item.
            m_aActionItem = null;
            m_vnActionIds = null;
        }

        /// <summary>
        /// Editing is refused with an error while an authorized cloud is in the UpdateCloud state.
        /// Otherwise the RecordFragment is placed in the static FormActivity.FormParam before the
        /// edit activity is started.
        /// </summary>
        private void EditImageButton_Click(object sender, EventArgs e)
        {
            if (MainBase.WalletManager.CloudAuthorized && MainBase.WalletManager.Cloud.State == Util.CloudState.UpdateCloud)
            {
                Util.MsgBoxImpl.ShowError(Util.TxtImpl.Get("previewactivity_cloud_active_warning", null),null,null);
                return;
            }

            Forms.FormActivity.FormParam = new RecordFragment();
            Intent aIntent = new Intent(this, typeof(Forms.FormActivity));
            aIntent.SetAction(Intent.ActionEdit);
            StartActivity(aIntent);
        }
        
        

        /// <summary>
        /// MainState moves the selection, then _UpdateView rebuilds list, title and arrows for the
        /// new object.
        /// </summary>
        private void LeftArrowImageButton_Click(object sender, EventArgs e)
        {
            // Stay on this screen, display previous object
            m_aMainState.SelectPrevObject();

            _UpdateView();
        }


        /// <summary>
        /// Same as the left arrow, moving to the next object.
        /// </summary>
        private void RightArrowImageButton_Click(object sender, EventArgs e)
        {
            // Stay on this screen, display next object
            m_aMainState.SelectNextObject();

            _UpdateView();
        }


        /// <summary>
        /// Arrows use Invisible rather than Gone so they keep their space when one end of the
        /// selection is reached. A new adapter is made on each call, so the list shows the current
        /// object's fields.
        /// </summary>
        private void _UpdateView()
        {
            WalletObject aObject = m_aMainState.CurrentObject; // object

            m_aLeftArrowImageButton.Visibility = (m_aMainState.HasPrevObject) ? ViewStates.Visible : ViewStates.Invisible;
            m_aRightArrowImageButton.Visibility = (m_aMainState.HasNextObject) ? ViewStates.Visible : ViewStates.Invisible;
            
            _UpdateActionBar();

            PreviewActivityListAdapter aAdapter = new PreviewActivityListAdapter(this, aObject);

            ListAdapter = aAdapter;
        }


        private void _UpdateActionBar()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
            {
                ActionBar aActionBar = ActionBar;
                if (aActionBar == null)
                {
                    return;
                }

                // Set new background
                Android.Graphics.Drawables.Drawable aDrawable = Resources.GetDrawable(Resource.Drawable.actionbar_tile);
                aActionBar.SetBackgroundDrawable(aDrawable);

                // Show Home as Up
                aActionBar.SetDisplayHomeAsUpEnabled(true);

                InvalidateOptionsMenu();

                // Shows the current object's name, or the current folder's name when no object is
                // selected.
                aActionBar.Title = Util.Txt.GetFavTitle(m_aMainState.CurrentObject != null ? m_aMainState.CurrentObject.Name : m_aMainState.CurrentFolder.Name);
            }
        }


        #endregion // Private Methods
    }
}
