/*
 * Binds a Spinner to two parallel arrays, display texts and item objects. When the controller is
 * not Mandatory, the adapter shows an extra first row with the PleaseSelect string that maps to
 * null, and every real item moves down one position. The controller reads and sets the selection
 * by text or by object through the adapter's mapping. It asks the form to recheck acceptability
 * when a selection is made, when Enabled changes and when items are replaced. OnMandatoryChanged
 * moves the selection when the one-row offset appears or disappears. SetItems replaces the whole
 * adapter.
 */
#region usings

using System;

using Android.Content;
using Android.Views;
using Android.Widget;

#endregion

namespace Quatetec.Forms
{
    internal class FormItemSpinnerAdapter : BaseAdapter
    {
        #region fields

        Context m_aContext;
        LayoutInflater m_aInflater;
        FormItemSpinnerController m_aController;
        /// <summary>
        /// Count comes from m_vItems. A position with no matching text gives null and is shown as
        /// the PleaseSelect string.
        /// </summary>
        string[] m_vText;
        object[] m_vItems;

        #endregion

        #region constructor

        public FormItemSpinnerAdapter(Context aContext, LayoutInflater aLayoutInflater, FormItemSpinnerController aController, string[] vText, object[] vItems)
        {
            m_aContext = aContext;
            m_aInflater = aLayoutInflater;
            m_aController = aController;
            m_vText = vText;
            m_vItems = vItems;
        }

        #endregion

        #region public members

        public string GetText(int nPosition)
        {
            // Removes the placeholder offset. When not mandatory, position 0 becomes -1 and gives
            // null, and position 3 gives m_vText[2].
            if (!m_aController.Mandatory)
                nPosition--;

            if (nPosition < 0 || nPosition >= m_vText.Length)
                return null;

            return m_vText[nPosition];
        }

        public object GetObject(int nPosition)
        {
            if (!m_aController.Mandatory)
                nPosition--;

            if (nPosition < 0 || nPosition >= m_vItems.Length)
                return null;

            return m_vItems[nPosition];
        }

        public int FindText(string sText)
        {
            int nPos = -1;

            // When not mandatory, null selects the placeholder row. When mandatory, null is
            // searched for among the texts like any other value.
            if (sText == null && !m_aController.Mandatory)
                return 0;

            for (int i = 0; i < m_vText.Length; i++)
            {
                // C# string == compares by value. With texts {"A","B"}, "B" gives position 1 when
                // mandatory and 2 when not. No match gives -1.
                if (m_vText[i] == sText)
                {
                    nPos = i;
                    if (m_aController.Mandatory)
                        break;
                    nPos++;
                    break;
                }
            }

            return nPos;
        }

        public int FindObject(object aObject)
        {
            int nPos = -1;

            // Mirrors FindText but matches objects with Equals. When mandatory, a null object
            // matches nothing and gives -1.
            if (aObject == null && !m_aController.Mandatory)
                return 0;

            for (int i = 0; i < m_vItems.Length; i++)
            {
                // Equals is called on each stored item, so m_vItems must not hold null.
                if (m_vItems[i].Equals(aObject))
                {
                    nPos = i;
                    if (m_aController.Mandatory)
                        break;
                    nPos++;
                    break;
                }
            }

            return nPos;
        }

        #endregion

        #region implementation of ArrayAdapter

        public override int Count
        {
            get
            {
                // When not mandatory, one row is added for the placeholder, so two items give a
                // count of 3.
                int nCount = m_vItems.Length;
                if (!m_aController.Mandatory)
                    nCount++;
                return nCount;
            }
        }

        public override Java.Lang.Object GetItem(int nPosition)
        {
            // No Java object backs the rows, so the Spinner's own item lookups see null. The
            // controller uses GetObject instead.
            return null;
        }

        public override long GetItemId(int nPosition)
        {
            return 0;
        }

        public override bool HasStableIds
        {
            get
            {
                return false;
            }
        }

        public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView)
        {
            return _GetView(nPosition, aConvertView, aParentView, Android.Resource.Layout.SimpleSpinnerItem);
        }

        public override View GetDropDownView(int nPosition, View aConvertView, ViewGroup aParentView)
        {
            return _GetView(nPosition, aConvertView, aParentView, Android.Resource.Layout.SimpleSpinnerDropDownItem);
        }

        #endregion

        #region private members

        private View _GetView(int nPosition, View aConvertView, ViewGroup aParentView, int nItemResID)
        {
            string sText = GetText(nPosition);
            // A null text covers both the placeholder row and a missing text, and either shows the
            // PleaseSelect string.
            string sShownText = (sText == null ? m_aContext.GetString(Resource.String.PleaseSelect) : sText);

            // A recycled row is reused as it is, and a new one is inflated only when none is
            // given.
            if (aConvertView == null)
            {
                aConvertView = m_aInflater.Inflate(nItemResID, aParentView, false);
            }

            TextView aTextView = (TextView)aConvertView.FindViewById(Android.Resource.Id.Text1);
            if (aTextView != null)
                aTextView.Text = sShownText;

            return aConvertView;
        }

        #endregion
    }

    public class FormItemSpinnerController : FormItemController
    {
        #region fields

        private Spinner m_aSpinner;
        private FormItemSpinnerAdapter m_aAdapter;

        #endregion

        #region constructor

        public FormItemSpinnerController(FormFragment aForm, Spinner aSpinner, string[] vText, object[] vItems)
            : base(aForm)
        {
            m_aSpinner = aSpinner;
            // The adapter keeps a reference to this controller, so it reads Mandatory at the time
            // of each call rather than a copied value.
            m_aAdapter = new FormItemSpinnerAdapter(aForm.Activity, aForm.Activity.LayoutInflater, this, vText, vItems);
            m_aSpinner.Adapter = m_aAdapter;
            m_aSpinner.ItemSelected += Spinner_ItemSelected;
        }

        #endregion
        
        #region FormItemController

	    protected override string GetText()
        {
            // Gives null for the placeholder row and when nothing is selected.
            return m_aAdapter.GetText(m_aSpinner.SelectedItemPosition);
        }

        protected override void SetText(string sText)
        {
            m_aSpinner.SetSelection(m_aAdapter.FindText(sText));
        }

        public override bool Enabled
        {
            get
            {
                return m_aSpinner.Enabled;
            }
            set
            {
                m_aSpinner.Enabled = value;
                Form.FormAcceptable();
            }
        }

        public override ViewStates Visibility
        {
            get
            {
                return m_aSpinner.Visibility;
            }
            set
            {
                m_aSpinner.Visibility = value;
            }
        }

        #endregion

        #region FormItemController

        protected override void OnMandatoryChanged()
        {
            // The row count changes by one when Mandatory toggles, so the spinner must redraw with
            // the new offset, and the selection moves with its item.
            int nPosition = m_aSpinner.SelectedItemPosition + (Mandatory ? -1 : 1);
            m_aAdapter.NotifyDataSetChanged(); // hides the initial selection in the dropdown
            // From optional to mandatory, position 3 (item 2) becomes 2, and the placeholder at 0
            // would become -1, so the selection is left to the spinner. From mandatory to
            // optional, position 2 becomes 3.
            if (nPosition >= 0)
                m_aSpinner.SetSelection(nPosition);
        }

        #endregion

        #region events

        public event EventHandler ItemSelected;

	    private void Spinner_ItemSelected(object sender, EventArgs e)
	    {
            // The form re-evaluates before ItemSelected subscribers run. They receive the Spinner,
            // not this controller, as the sender.
            Form.FormAcceptable();
            if (ItemSelected != null)
                ItemSelected(sender, e);
	    }

	    #endregion

        #region accessors

        public object SelectedItem
        {
            get
            {
                // Gives the item object behind the selected row, or null for the placeholder row.
                return m_aAdapter.GetObject(m_aSpinner.SelectedItemPosition);
            }
            set
            {
                m_aSpinner.SetSelection(m_aAdapter.FindObject(value));
            }
        }

        public int SelectedIndex
        {
            get
            {
                // A raw Spinner position, so when the field is not mandatory it includes the
                // placeholder offset: item 0 is at index 1.
                return m_aSpinner.SelectedItemPosition;
            }
            set
            {
                m_aSpinner.SetSelection(value);
            }
        }

        /// <summary>
        /// Replaces the Spinner's item content.
        /// </summary>
        /// <param name="nArrayResID">The string array res id to be used.</param>
        public void SetItems(int nArrayResID)
        {
            string[] vText = Form.Resources.GetStringArray(nArrayResID);
            // Array covariance lets the string array stand in as object[], so each text is both
            // the label and the value.
            object[] vItems = vText;
            SetItems(vItems);
        }

        /// <summary>
        /// Replaces the Spinner's item content.
        /// </summary>
        /// <param name="nTextResID">The string array res id used for display.</param>
        /// <param name="nItemsResID">The string array res id used for values.</param>
        public void SetItems(int nTextResID, int nItemsResID)
        {
            string[] vText = Form.Resources.GetStringArray(nTextResID);
            string[] vItems = Form.Resources.GetStringArray(nItemsResID);
            SetItems(vText, vItems);
        }

        public void SetItems(object[] vItems)
        {
            string[] vText = new string[vItems.Length];

            for (int i = 0; i < vItems.Length; i++)
                vText[i] = vItems[i].ToString();

            SetItems(vText, vItems);
        }

        public void SetItems(string[] vText, object[] vItems)
        {
            // A new adapter replaces the old one, so its length and offset come from the new
            // arrays.
            m_aAdapter = new FormItemSpinnerAdapter(Form.Activity, Form.Activity.LayoutInflater, this, vText, vItems);
            m_aSpinner.Adapter = m_aAdapter;
            Form.FormAcceptable();
        }

        #endregion
    }
}
