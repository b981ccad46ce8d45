/*
 * Feeds a list of BotMenuItem entries to a ListView. It inflates one bot_menu_item row per entry
 * and fills in that row's icon and text.
 */
using System.Collections.Generic;

using Android.Views;
using Android.Widget;

namespace Galvira.BotUtil {

internal class BotMenuListAdapter : BaseAdapter {
  private LayoutInflater  m_aInflater;
  private IList<BotMenuItem> m_vItems;

  public BotMenuListAdapter(LayoutInflater aInflater, IList<BotMenuItem> vItems) {
    m_aInflater = aInflater;
    m_vItems    = vItems;
  }

  public override int Count {
    get { return m_vItems.Count; }
  }

  public BotMenuItem this[int nPosition] {
    get { return _GetItem(nPosition); }
  }

  /// <summary>
  /// Returns no Java object. BotMenuDialog reads the clicked entry through the indexer instead.
  /// </summary>
  public override Java.Lang.Object GetItem(int nPosition) {
    return null;
  }

  public override long GetItemId(int nPosition) {
    return 0;
  }

  public override bool HasStableIds {
    get { return false; }
  }

  /// <summary>
  /// Rows are recycled, so the icon's visibility must be set on every call. An item without an
  /// image hides the icon with Gone, which also removes its space, and an item with an image makes
  /// it visible again. The icon and text views are looked up by platform ids and are skipped when
  /// the row layout lacks them.
  /// </summary>
  public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView) {
    if (aConvertView == null) {
      aConvertView = m_aInflater.Inflate(Resource.Layout.bot_menu_item, aParentView, false);
    }

    ImageView aImageView = (ImageView)aConvertView.FindViewById(Android.Resource.Id.Icon);
    TextView  aTextView  = (TextView)aConvertView.FindViewById(Android.Resource.Id.Text1);

    BotMenuItem aMenuItem = _GetItem(nPosition);
    if (aImageView != null) {
      if (aMenuItem.ImageDrawableResID != 0) {
        aImageView.Visibility = ViewStates.Visible;
        aImageView.SetImageDrawable(aMenuItem.GetImageDrawable(aImageView.Context));
      }
      else
        aImageView.Visibility = ViewStates.Gone;
    }

    if (aTextView != null) {
      aTextView.Text = aMenuItem.Text;
    }


    return aConvertView;
  }

  private BotMenuItem _GetItem(int nPosition) {
    if (nPosition >= 0 && nPosition < m_vItems.Count) return m_vItems[nPosition];
    else                                              return null;
  }
}

} // namespace Galvira.BotUtil
