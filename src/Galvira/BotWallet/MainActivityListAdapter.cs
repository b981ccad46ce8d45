/*
 * Feeds the main list with the content of one folder, copied once by GetAllContent(true) when the
 * adapter is built, so later changes need a new adapter. Rows come from GetView, which reuses
 * recycled views and resets each row's icons, color, background and click handler. Positions pass
 * through _HasHeader; since it returns false, position n is content entry n and no header row is
 * drawn. A row's action icon keeps its position in Tag and, when tapped, hands the object to
 * MainActivity.SelectRecordDetails.
 */
#region Usings
using System;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

using Galvira.BranoRel.Model;
using Galvira.Util;

#endregion

namespace Galvira.BotWallet
{
    /// <summary>
    /// The 'MainActivityListAdapter' class is a ListView adapter for the <see cref="MainActivity"/>.
    /// </summary>
    class MainActivityListAdapter : BaseAdapter
    {
        #region Private Data Members

        private const string LOGTAG = "MainActivityListAdapter";
        private MainActivity m_aMainActivity;
        private WalletFolder m_aFolder;
        /// <summary>
        /// Folder content copied at construction; Count, GetView and GetObject all index into this
        /// array.
        /// </summary>
        private IWalletObject[] m_vContent;

        #endregion

        #region Public Definitions

        public MainActivityListAdapter(MainActivity aMainActivity, WalletFolder aFolder)
        {
            m_aMainActivity = aMainActivity;
            // Txt needs a context before GetView formats row titles.
            Txt.Context = m_aMainActivity.ApplicationContext;
            m_aFolder = aFolder;
            m_vContent = aFolder.GetAllContent(true);
        }

        #endregion

        #region ListView Adapter Methods

        /// <summary>
        /// Nothing here relies on this; objects are fetched through GetObject instead.
        /// </summary>
        public override Java.Lang.Object GetItem(int nPosition)
        {
            // Return the Java object that is associated with an item in the adapter
            return null;
        }

        public override long GetItemId(int nPosition)
        {
            // Return an ID of the item at the given position
            return 0;
        }

        public override bool AreAllItemsEnabled()
        {
            // Check if all items in the adapter are enabled:
            return false;
        }

        /// <summary>
        /// With a header, position 0 becomes -1 and is disabled; without one, every non-negative
        /// position is enabled.
        /// </summary>
        public override bool IsEnabled(int nPosition)
        {
            // Check if specific item in the adapter is enabled:
            if (_HasHeader())
            {
                nPosition--;
            }
            return nPosition >= 0;
        }

        public override int Count
        {
            get
            {
                int nItemCount = m_vContent.Length;
                if (_HasHeader())
                {
                    nItemCount++;
                }
                return nItemCount;
            }
        }

        public override View GetView(int nPosition, View aView, ViewGroup aParentView)
        {
            if (aView == null)
            {
                // Inflated without attaching, because the ListView adds the row itself.
                aView = m_aMainActivity.LayoutInflater.Inflate(Resource.Layout.mainactivitylist, aParentView, false);
            }

            ImageView aImageView;
            TextView aTextView;
            ImageView aImageViewIconAction;

            if (_HasHeader())
            {
                nPosition--;
            }

            aImageView = (ImageView)aView.FindViewById(Android.Resource.Id.Icon);
            aTextView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);
            aImageViewIconAction = (ImageView)aView.FindViewById(Android.Resource.Id.Icon1);

            // A negative index only comes from the header row, which shows the folder's own icon
            // and name on the action background.
            if (nPosition < 0)
            {
                aView.SetBackgroundResource(Resource.Drawable.action_background);

                aImageView.SetImageResource(MainState.GetIconResourceId(m_aFolder));
                aTextView.Text = m_aFolder.Name;
                aTextView.SetTextColor(m_aMainActivity.Resources.GetColor(Resource.Color.text_color_header));
            }
            else
            {
                IWalletObject aObject;
                aObject = m_vContent[nPosition];

                // Only records and links get an action icon: web when a URL is set, details
                // otherwise. An exception while reading the URL counts as no URL.
                if (aObject.ObjectType == WalletObjectType.Record || aObject.ObjectType == WalletObjectType.Link)
                {
                    bool bIsWeblink = false;
                    try
                    {
                        string sURL = "";
                        if (aObject is WalletRecordObject)
                        {
                            sURL = (aObject as WalletRecordObject).URL;
                        }
                        if (aObject is WalletLinkObject)
                        {
                            sURL = (aObject as WalletLinkObject).URL;
                        }
                        bIsWeblink = sURL != "" && sURL != null;
                    }
                    catch (System.Exception) { }

                    if (bIsWeblink)
                    {
                        aImageViewIconAction.SetImageResource(Resource.Drawable.viewweb);
                    }
                    else
                    {
                        aImageViewIconAction.SetImageResource(Resource.Drawable.viewdetails);
                    }

                    // Removing first keeps a recycled row from running the handler twice.
                    aImageViewIconAction.Click -= IconViewAction_Click;
                    aImageViewIconAction.Click += IconViewAction_Click;
                    // Tag carries the content index to IconViewAction_Click.
                    aImageViewIconAction.Tag = nPosition;

                }
                else
                {
                    // A recycled row may still carry the icon and handler of a record.
                    aImageViewIconAction.SetImageDrawable(null);
                    aImageViewIconAction.Click -= IconViewAction_Click;
                }

                int nOID;
                nOID = aObject.OID;
                // Clears any header background a recycled view may still carry.
                aView.SetBackgroundDrawable(null);

                aImageView.SetImageResource(MainState.GetIconResourceId(aObject));
                aTextView.Text = Txt.GetFavTitle(aObject.Name, aView.Context);

                Color aColor;
                // Meta folders get the highlighted text color, everything else the normal one.
                if (WalletModel.IsMetaFolderOID(nOID))
                {
                    aColor = m_aMainActivity.Resources.GetColor(Resource.Color.text_color_highlighted);
                }
                else
                {
                    aColor = m_aMainActivity.Resources.GetColor(Resource.Color.text_color);
                }
                aTextView.SetTextColor(aColor);

            }

            return aView;
        }

        private void IconViewAction_Click(Object sender, System.EventArgs e)
        {
            View aView = (sender as View);
            int nPosition = Convert.ToInt32(aView.Tag);
            IWalletObject aObject = GetObject(nPosition);

            m_aMainActivity.SelectRecordDetails((WalletObject)aObject);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Maps a list position to its object, or null outside the content; with 3 entries,
        /// positions 0 to 2 return objects and 3 returns null.
        /// </summary>
        public IWalletObject GetObject(int nPosition)
        {
            if (_HasHeader())
            {
                nPosition--;
            }
            if (nPosition < 0 || nPosition >= m_vContent.Length)
            {
                return null;
            }
            return m_vContent[nPosition];
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Always false, so no header row exists and no position shift happens.
        /// </summary>
        private bool _HasHeader()
        {
            return false;
        }

        #endregion
    }
}
