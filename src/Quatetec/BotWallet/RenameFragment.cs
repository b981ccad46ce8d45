/*
 * Edits only the name of the main state's context object. The form shows the object's icon and
 * current name, the name is mandatory, and read-out writes the new name straight back to the
 * object.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Text;

using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Forms;
using Quatetec.BranoRel.Model;

namespace Quatetec.BotWallet {
internal class RenameFragment : FormFragment {
  /// <summary>
  /// The object is read from the main state when the fragment is constructed, so a later change of
  /// the context object does not affect this form.
  /// </summary>
  public RenameFragment() : base(Resource.Layout.rename_fragment) {
    m_aObject = Main.MainState.ContextObject;
  }

  private IWalletObject  m_aObject;
  private ImageView      m_aIconImageView;
  private FormItemTextController m_aRenameFragmentNameCtrl;

  protected override void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout) {
    m_aIconImageView            = (ImageView)aFragmentView.FindViewById(2131230891);
    m_aRenameFragmentNameCtrl   = FormAddEditText(InputTypes.ClassText, false);
    m_aRenameFragmentNameCtrl.Mandatory = true;
  }

  protected override void OnFormFillIn(List<FormItemController> vFormItems) {
    m_aIconImageView.SetImageResource(WalletIcons.GetIconResourceId(m_aObject));
    m_aRenameFragmentNameCtrl.Text = m_aObject.Name;
  }

  protected override void OnFormReadOut(List<FormItemController> vFormItems) {
    m_aObject.Name = m_aRenameFragmentNameCtrl.Text;
  }
}

} // namespace Quatetec.BotWallet
