/*
 * Shows a BotMenu as a cancelable dialog that holds a single ListView, with rows supplied by
 * BotMenuListAdapter.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Galvira.BotUtil {

internal class BotMenuDialog : Dialog {
  private BotMenu           m_aMenu;
  private BotMenuListAdapter m_aAdapter;

  public BotMenuDialog(BotMenu aMenu, string sTitle) : base(aMenu.Context) {
    m_aMenu = aMenu;
    m_sTitle = sTitle;
  }
  private string m_sTitle;

  protected override void OnCreate(Bundle savedInstanceState) {
    base.OnCreate(savedInstanceState);

		m_aAdapter = new BotMenuListAdapter(LayoutInflater, m_aMenu.Items);

    Android.Content.Res.Resources aResources = Context.Resources;
    Android.Graphics.Color aBackgroundColor = aResources.GetColor(2131034145);

    ListView aListView = new ListView(Context);

    aListView.Id = Android.Resource.Id.List;
    // The cache hint is set to the background colour, so rows drawn while scrolling sit on the
    // same colour.
    aListView.CacheColorHint = aBackgroundColor;
    aListView.SetBackgroundColor(aBackgroundColor);
    aListView.Adapter = m_aAdapter;
    aListView.ItemClick += ListView_ItemClick;

    SetCanceledOnTouchOutside(true);
    SetCancelable(true);

    SetTitle(m_sTitle);
    SetContentView(aListView);
  }

  /// <summary>
  /// Dismisses before running the item's handler, so anything the handler opens comes after this
  /// dialog has closed. A position with no item is ignored.
  /// </summary>
  void ListView_ItemClick(object aSender, AdapterView.ItemClickEventArgs e) {
    Dismiss();

    BotMenuItem aMenuItem = m_aAdapter[e.Position];
    if (aMenuItem != null) {
      aMenuItem.OnClick(e);
    }
  }
}

} // namespace Galvira.BotUtil
