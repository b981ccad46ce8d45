/*
 * Edit form that renames the main state's context object. The object is captured when the fragment
 * is constructed and a mandatory name box is created in OnFormCreate. The icon and the current
 * name are set in OnFormFillIn, and OnFormReadOut writes the edited text straight to the object's
 * Name.
 */
using Android.Views;
using Android.Widget;
using Android.Text;

using Galvira.BotWallet;
using Galvira.BranoRel.Model;
using Galvira.Forms;

using System.Collections.Generic;

namespace Galvira.BotWallet
{
    class RenameFragment : FormFragment
    {
        private IWalletObject m_aObject;

        private ImageView m_aIconImageView;
        private Galvira.Forms.FormItemTextController m_aRenameFragmentNameCtrl;

        public RenameFragment() : base(Resource.Layout.FragmentFormWithImageView)
        {
            // ContextObject is read once at construction, so later changes to it do not affect
            // this fragment.
            m_aObject = Main.MainState.ContextObject;
        }

        protected override void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout)
        {
            m_aIconImageView = (ImageView)aFragmentView.FindViewById(Resource.Id.imgIcon);

            m_aRenameFragmentNameCtrl = FormAddEditText(InputTypes.ClassText, false);
            m_aRenameFragmentNameCtrl.Mandatory = true;
        }

        protected override void OnFormFillIn(List<FormItemController> vFormItems)
        {
            m_aIconImageView.SetImageResource(MainState.GetIconResourceId(m_aObject));
            m_aRenameFragmentNameCtrl.Text = m_aObject.Name;
        }

        protected override void OnFormReadOut(List<FormItemController> vFormItems)
        {
            m_aObject.Name = m_aRenameFragmentNameCtrl.Text;
        }
    }
}
