/*
 * Feeds the preview ListView with rows built from one wallet object's preview items. Positions
 * below the item count are line items, the next position is a notes row when the object has
 * non-empty notes, and any remaining position up to Count is padding; negative positions map to a
 * header type. GetView picks a layout by that type and reuses the convert view when one is given.
 * PreviewActivity calls GetPreviewItem to turn a tapped position back into its item.
 */
using System;

using Java.Lang;

using Android.Content;
using Android.Widget;
using Android.Views;
using Android.OS;
using Android.Graphics;
using Galvira.SubFS.Util;
using Quatetec.BranoRel.Model;

using Date = System.DateTime;

namespace Quatetec.BotWallet
{
    /// <summary>
    /// The Android adapter for the PreviewActivity ListView.
    /// </summary>
    class PreviewActivityListAdapter : BaseAdapter
    {
        #region Member Vars

        /// <summary>
        /// The owning activity, used for its layout inflater and resources.
        /// </summary>
        PreviewActivity m_aPreviewActivity;

        WalletObject m_aObject;
        WalletPreviewItem[] m_vItems;

        private const int ITEMVIEWTYPE_HEADER = -1;
        private const int ITEMVIEWTYPE_LINEITEM = 0;
        private const int ITEMVIEWTYPE_NOTES = 1;
        private const int ITEMVIEWTYPE_PADDING = 2;
        private const int ITEMVIEWTYPE__COUNT = 3;

        #endregion // Member Vars

        #region Constructors

        public PreviewActivityListAdapter(PreviewActivity aPreviewActivity, WalletObject aObject)
        {
            m_aPreviewActivity = aPreviewActivity;

            m_aObject = aObject;
            // A null result becomes an empty array so every Length check below works for objects
            // without preview items.
            m_vItems = aObject.GetPreviewItems();

            if (m_vItems == null)
            {
                m_vItems = new WalletPreviewItem[] { };
            }
        }
        #endregion // Constructors

        #region Overridden Methods

        public override int Count
        {
            get
            {
                // One row beyond the items, plus one more for non-empty notes: 3 items with notes
                // give 5 rows.
                int nCount = m_vItems.Length + 1; // +1 for header

                if (m_aObject.Notes != null && m_aObject.Notes != "")
                {
                    nCount++; // +1 for notes
                }

                return nCount;
            }
        }


        public override Java.Lang.Object GetItem(int nPosition)
        {
            // No item object is returned; callers use GetPreviewItem.
            return null;
        }


        public override long GetItemId(int nPosition)
        {
            return nPosition;
        }


        /// <summary>
        /// Example with 3 items and notes: positions 0 to 2 are line items, 3 is notes and 4 is
        /// padding; with null or empty notes, position 3 becomes padding.
        /// </summary>
        public override int GetItemViewType(int nPosition)
        {
            if (nPosition < 0)
            {
                return ITEMVIEWTYPE_HEADER;
            }
            else if (nPosition >= 0 && nPosition < m_vItems.Length)
            {
                return ITEMVIEWTYPE_LINEITEM;
            }
            else if (nPosition == m_vItems.Length && (m_aObject.Notes != null) && m_aObject.Notes != "")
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
            get
            {
                return ITEMVIEWTYPE__COUNT;
            }
        }


        /// <summary>
        /// Returning false makes ListView ask IsEnabled per row, so only line items react to taps.
        /// </summary>
        public override bool AreAllItemsEnabled()
        {
            return false;
        }


        public override bool IsEnabled(int nPosition)
        {
            int nItemType = GetItemViewType(nPosition);
            return (nItemType == ITEMVIEWTYPE_LINEITEM); // Only line items are selectable
        }


        public override Android.Views.View GetView(int nPosition, Android.Views.View aConvertView, Android.Views.ViewGroup aParentView)
        {
            switch (GetItemViewType(nPosition))
            {
                case ITEMVIEWTYPE_HEADER:
                    return _GetHeaderView(aConvertView, aParentView);

                case ITEMVIEWTYPE_LINEITEM:
                    // The type check has already placed the position inside the item array, so an
                    // item is found here.
                    return _GetLineItemView(GetPreviewItem(nPosition), aConvertView, aParentView);

                case ITEMVIEWTYPE_NOTES:
                    return _GetNotesView(aConvertView, aParentView);

                case ITEMVIEWTYPE_PADDING:
                    return _GetPaddingView(aConvertView, aParentView);

                default:
                    return null;
            }
        }


        /// <summary>
        /// Returns null for any position outside the item array, which is how PreviewActivity
        /// ignores taps on other rows.
        /// </summary>
        public WalletPreviewItem GetPreviewItem(int nPosition)
        {
            if (nPosition >= 0 && nPosition < m_vItems.Length)
            {
                return m_vItems[nPosition];
            }

            return null;
        }
        #endregion // Overridden Methods

        #region Private Methods

        private Android.Views.View _GetHeaderView(Android.Views.View aView, Android.Views.ViewGroup aParentView)
        {
            // Inflated only when no recycled view is supplied; icon and title are set on every
            // call because a recycled view still holds earlier content.
            if (aView == null)
            {
                LayoutInflater aInflater = m_aPreviewActivity.LayoutInflater;
                aView = aInflater.Inflate(Resource.Layout.previewactivity_listheader, aParentView, false);
            }

            ImageView aIcon = aView.FindViewById<ImageView>(Android.Resource.Id.Icon);
            TextView aTextView = aView.FindViewById<TextView>(Android.Resource.Id.Text1);

            aIcon.SetImageResource(WalletIcons.GetIconResourceId(m_aObject));
            aTextView.Text = Quatetec.Util.Txt.GetFavTitle(m_aObject.Name);

            return aView;
        }


        private Android.Views.View _GetLineItemView(WalletPreviewItem aPreviewItem, Android.Views.View aView, Android.Views.ViewGroup aParentView)
        {
            if (aView == null)
            {
                LayoutInflater aInflater = m_aPreviewActivity.LayoutInflater;
                aView = aInflater.Inflate(Resource.Layout.previewactivity_listitem, aParentView, false);
            }

            TextView aLabelTextView = aView.FindViewById<TextView>(Android.Resource.Id.Text1);
            TextView aValueTextView = aView.FindViewById<TextView>(Android.Resource.Id.Text2);

            aLabelTextView.Text = aPreviewItem.Label;

            // Dates are parsed exactly in the stored form and shown with the current culture's
            // short date pattern, since the provider is null. A value that does not match, such as
            // "31.12.2015", is shown unchanged.
            if (aPreviewItem.Type == WalletFieldType.Date)
            {
                Date aDate;

                // Wallet dates are stored in this format:
                // e.g. "2015-12-31"
                bool isOK = Date.TryParseExact(aPreviewItem.Value, "yyyy-MM-dd",
                    null, System.Globalization.DateTimeStyles.None, out aDate);
                if (isOK)
                {
                    aValueTextView.Text = aDate.ToString("d");
                }
                else
                {
                    aValueTextView.Text = aPreviewItem.Value;
                }
            }
            else
            {
                aValueTextView.Text = aPreviewItem.Value;
            }

            // Color and typeface are set in every branch because a recycled row keeps the styling
            // of the field it showed before: passwords get the monospace color and font, links the
            // link color, everything else plain.
            switch (aPreviewItem.Type)
            {
                case WalletFieldType.Password:
                    aValueTextView.SetTextColor(m_aPreviewActivity.Resources.GetColor(Resource.Color.text_monospace_color));
                    aValueTextView.SetTypeface(Typeface.Monospace, TypefaceStyle.Normal);
                    break;
                case WalletFieldType.URI:
                case WalletFieldType.Email:
                case WalletFieldType.Phone:
                    aValueTextView.SetTextColor(m_aPreviewActivity.Resources.GetColor(Resource.Color.text_links_color));
                    aValueTextView.SetTypeface(Typeface.SansSerif, TypefaceStyle.Normal);
                    break;
                default:
                    aValueTextView.SetTextColor(m_aPreviewActivity.Resources.GetColor(Resource.Color.text_plain_color));
                    aValueTextView.SetTypeface(Typeface.SansSerif, TypefaceStyle.Normal);
                    break;
            }

            return aView;
        }


        private Android.Views.View _GetNotesView(Android.Views.View aView, Android.Views.ViewGroup aParentView)
        {
            if (aView == null)
            {
                LayoutInflater aInflater = m_aPreviewActivity.LayoutInflater;
                aView = aInflater.Inflate(Resource.Layout.previewactivity_listnotes, aParentView, false);
            }

            TextView aTextView = aView.FindViewById<TextView>(Android.Resource.Id.Text1);
            // Reached only when notes are non-empty, per GetItemViewType.
            aTextView.Text = m_aObject.Notes;

            return aView;
        }


        private Android.Views.View _GetPaddingView(Android.Views.View aView, Android.Views.ViewGroup aParentView)
        {
            if (aView == null)
            {
                LayoutInflater aInflater = m_aPreviewActivity.LayoutInflater;
                // The padding row binds no data.
                aView = aInflater.Inflate(Resource.Layout.previewactivity_listpadding, aParentView, false);
            }

            return aView;
        }

        #endregion // Private Methods
    }
}
