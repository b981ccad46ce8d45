/*
 * Runs the screen for creating a wallet folder: the user types a name and picks a folder type from
 * a list built from the folder infos returned for the current wallet. OnCreate wires the widgets,
 * fills the list through FolderActivityListAdapter and takes the pending folder info from the
 * shared main state. Tapping a row copies that type's name into the name field, unless the user
 * typed a name first, and checks the row. OK copies the typed name and the checked type's details
 * onto the pending info, adds the folder through the main state, navigates into it and finishes
 * with Ok. Cancel finishes with Canceled.
 */
#region usings

using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Galvira.BranoRel;
using Galvira.BranoRel.Model;
using Galvira.Util;

#endregion

namespace Galvira.BotWallet
{
    /// <summary>
    /// Casting -1 to ConfigChanges sets every flag bit, so Android hands every configuration change
    /// to the activity instead of recreating it.
    /// </summary>
    [Activity(Theme = "@style/formactivity", ConfigurationChanges = unchecked((ConfigChanges)(-1)), Name = "galvira.FolderActivity")]
    public class FolderActivity : Android.App.Activity
    {
        #region fields

        /// <summary>
        /// Shared application state, read once in the constructor. It supplies the pending folder
        /// info, the current wallet, and the AddFolder and Navigate calls that OK uses.
        /// </summary>
        private MainState   m_aMainState;

        /// <summary>
        /// This is the main state's CurrentSubFolderInfo object itself, so OK fills it in place
        /// before handing it to AddFolder.
        /// </summary>
        private WalletFolderInfo m_aFolderInfo;
        /// <summary>
        /// Recomputed on every text change, so clearing the field lets later list taps fill in the
        /// name again.
        /// </summary>
        private bool        m_fUserEnteredName;  // whether EditText was entered before ListView selection

        // widgets
        private ImageView   m_aIconImageView;
        private TextView    m_aTitleTextView;
        private EditText    m_aNameEditText;
        private ListView    m_aListView;
        private Button      m_aOKButton;
        private Button      m_aCancelButton;

        #endregion

        #region Constructor

        public FolderActivity()
        {
            m_aMainState = Main.MainState;
        }

        #endregion

        #region Activity

        protected override void OnCreate(Bundle aSavedInstanceState)
        {
            base.OnCreate(aSavedInstanceState);

            SetContentView(Resource.Layout.folder_activity);
            m_aIconImageView = (ImageView)FindViewById(Resource.Id.folderfragment_icon);
            m_aTitleTextView = (TextView)FindViewById(Resource.Id.folderfragment_title);
            m_aNameEditText = (EditText)FindViewById(Resource.Id.folderfragment_namefield);
            // The list uses the platform id android.R.id.list, so the layout must declare its
            // ListView with that id.
            m_aListView = (ListView)FindViewById(Android.Resource.Id.List);
            m_aOKButton = (Button)FindViewById(Resource.Id.okbutton);
            m_aCancelButton = (Button)FindViewById(Resource.Id.cancelbutton);

            m_aFolderInfo = m_aMainState.CurrentSubFolderInfo;
            m_aIconImageView.SetImageResource(Resource.Drawable.MenuNavigator_register);

            m_aTitleTextView.Text = GetString(Resource.String.folder_create_title);

            WalletFolderInfo[] vFolderInfos = WalletFolderInfo.GetAllFolderInfos(m_aMainState.CurrentWallet);
            FolderActivityListAdapter aAdapter = new FolderActivityListAdapter(m_aListView, vFolderInfos);

            m_aListView.Adapter = aAdapter;
            m_aNameEditText.TextChanged += NameEditText_TextChanged;
            m_aListView.ItemClick += ListView_ItemClick;
            m_aOKButton.Click += OKButton_Click;
            m_aCancelButton.Click += CancelButton_Click;

            // Keep the window content out of screenshots on SDK 11 and above
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
                Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Each time the screen resumes, MsgBox is pointed back at this activity so OK's error
            // messages appear over this screen.
            MsgBox.SetContext(this);
        }

        #endregion

        #region events

        void NameEditText_TextChanged(object sender, TextChangedEventArgs e)
        {
            string sName = m_aNameEditText.Text;
            m_fUserEnteredName = (sName != null && sName != "");
        }

        void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (!m_fUserEnteredName)
            {
                WalletFolderInfo aFolderInfo = _GetFolderInfoAt(e.Position);
                if (aFolderInfo != null)
                {
                    m_aNameEditText.Text = aFolderInfo.Name;
                    m_aNameEditText.SelectAll();
                    // Assigning Text above fires TextChanged, which sets the flag to true for any
                    // non-empty name. Resetting it keeps later taps replacing the prefilled name
                    // until the user types one.
                    m_fUserEnteredName = false;
                }
            }

            // The row is checked whether or not the name was replaced. OK reads the type from this
            // checked position.
            m_aListView.SetItemChecked(e.Position, true);
        }

        void OKButton_Click(object sender, EventArgs e)
        {
            string sName = m_aNameEditText.Text;
            // With no row checked the position is negative, so _GetFolderInfoAt returns null and
            // the type error below is shown.
            WalletFolderInfo aFolderInfo = _GetFolderInfoAt(m_aListView.CheckedItemPosition);

            // The name is tested before the type, so when both are missing only the name message
            // appears.
            if (sName == null || sName == "")
            {
                MsgBox.ShowInfo(Text.Get("folderfragment_errorname"));
                return;
            }
            if (aFolderInfo == null)
            {
                MsgBox.ShowInfo(Text.Get("folderfragment_errortype"));
                return;
            }

            // Only these four fields are copied from the chosen type. Every other field of the
            // pending info keeps its value.
            m_aFolderInfo.Name = sName;
            m_aFolderInfo.ObjectType = aFolderInfo.ObjectType;
            m_aFolderInfo.SchemaGUID = aFolderInfo.SchemaGUID;
            m_aFolderInfo.IconName = aFolderInfo.IconName;

            // The new folder is added and opened before the activity finishes, so the caller sees
            // the folder already selected.
            WalletFolder aFolder = m_aMainState.AddFolder(m_aFolderInfo);
            m_aMainState.Navigate(aFolder);

            SetResult(Result.Ok);
            Finish();
        }

        void CancelButton_Click(object sender, EventArgs e)
        {
            SetResult(Result.Canceled);
            Finish();
        }

        #endregion

        #region private members

        /// <summary>
        /// Maps a list position to its folder info through the current adapter. A negative position
        /// gives null.
        /// </summary>
        WalletFolderInfo _GetFolderInfoAt(int nPos)
        {
            if (nPos < 0)
                return null;

            FolderActivityListAdapter aAdapter = (FolderActivityListAdapter)m_aListView.Adapter;
            return aAdapter.GetItem(nPos);
        }

        #endregion
    }
    
    /// <summary>
    /// Shows the folder infos in a list. Each row gets two icons for its object type, and the
    /// checked row is highlighted.
    /// </summary>
    internal class FolderActivityListAdapter : ArrayAdapter<WalletFolderInfo>
    {
        #region fields

        private const string LOGTAG = "FolderListAdapter";
        private ListView m_aList;

        #endregion

        #region constructor

        /// <summary>
        /// ArrayAdapter writes each item's ToString into the Text1 view of simple_list_icon_item_1.
        /// The list is kept so GetView can read which row is checked.
        /// </summary>
        public FolderActivityListAdapter(ListView aList, WalletFolderInfo[] vFolderInfos)
            : base(aList.Context, Resource.Layout.simple_list_icon_item_1, global::Android.Resource.Id.Text1, vFolderInfos)
        {
            m_aList = aList;
        }

        #endregion

        #region ArrayAdapter implementation

        public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView)
        {
            View aView = base.GetView(nPosition, aConvertView, aParentView);
            WalletFolderInfo aFolderInfo = GetItem(nPosition);

            if (aFolderInfo == null)
            {
                global::Android.Util.Log.Error(LOGTAG, "No item at position?");
                return null;
            }

            // The highlight follows CheckedItemPosition only when the list redraws its rows, so
            // the previously checked row loses its colour only on that redraw.
            if (m_aList.CheckedItemPosition == nPosition)
                aView.SetBackgroundColor(aView.Context.Resources.GetColor(Resource.Color.AlphaSelected));
            else
                aView.SetBackgroundDrawable(null);

            ImageView aIconView;

            aIconView = (ImageView)aView.FindViewById(global::Android.Resource.Id.Icon);
            // Both icon views get the same resource, taken from the type-based overload of
            // GetIconResourceId.
            aIconView.SetImageResource(MainState.GetIconResourceId(aFolderInfo.ObjectType));

            aIconView = (ImageView)aView.FindViewById(global::Android.Resource.Id.Icon2);
            aIconView.SetImageResource(MainState.GetIconResourceId(aFolderInfo.ObjectType));

            return aView;
        }

        #endregion
    }
}
