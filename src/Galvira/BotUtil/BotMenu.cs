/*
 * Collects menu entries, each with text, an optional icon and a click handler, and shows them in
 * one of two ways. ShowMenu opens BotMenuDialog, which shows icons and raises the chosen item's
 * Click event. Choose builds a plain AlertDialog from the item texts only and reports the chosen
 * index to its callback, so the items' own Click handlers are not raised there.
 */
namespace Galvira.BotUtil {

using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Graphics;

public class BotMenu {
  private Context           m_aContext;
  private string            m_sMenuTitle;
  private List<BotMenuItem> m_vMenuItems = new List<BotMenuItem>();

  public BotMenu(Context aContext) {
    m_aContext = aContext;
  }

  public Context Context {
    get { return m_aContext; }
  }

  public string MenuTitle {
    get { return m_sMenuTitle; }
    set { m_sMenuTitle = value; }
  }

  public void AddItem(BotMenuItem aMenuItem) {
    m_vMenuItems.Add(aMenuItem);
  }

  /// <summary>
  /// The text is resolved through the menu's context when the item is added, not when the menu is
  /// shown.
  /// </summary>
  public BotMenuItem AddItem(int nTextResID, int nImageResID, EventHandler fnEventHandler) {
    return AddItem(m_aContext.GetString(nTextResID), nImageResID, fnEventHandler);
  }

  public BotMenuItem AddItem(string sText, int nImageResID, EventHandler fnEventHandler) {
    BotMenuItem aMenuItem = new BotMenuItem();
    aMenuItem.Text               = sText;
    aMenuItem.ImageDrawableResID = nImageResID;
    aMenuItem.Click             += fnEventHandler;

    AddItem(aMenuItem);

    return aMenuItem;
  }

  /// <summary>
  /// Returns the list itself rather than a copy, so the dialog's adapter works on the same items.
  /// </summary>
  internal IList<BotMenuItem> Items {
    get { return m_vMenuItems; }
  }

  /// <summary>
  /// Returns null for any index outside 0 to Count - 1 instead of throwing.
  /// </summary>
  public BotMenuItem GetItem(int index) {
    if (index < 0 || index >= m_vMenuItems.Count) return null;

    return m_vMenuItems[index];
  }

  public String[] GetItems() {
    String[] vItems = new String[m_vMenuItems.Count];
    for (int nIndex = 0; nIndex < m_vMenuItems.Count; nIndex++) {
      BotMenuItem aMenuItem = m_vMenuItems[nIndex];
      vItems[nIndex] = aMenuItem.Text;
    }

    return vItems;
  }

  public void ShowMenu() {
    BotMenuDialog aMenuDialog = new BotMenuDialog(this, m_sMenuTitle);
    aMenuDialog.Show();
  }

  public void Choose(EventHandler<DialogClickEventArgs> fnEvent) {
    AlertDialog.Builder aBuilder = new AlertDialog.Builder(m_aContext);
    aBuilder.SetTitle(m_sMenuTitle);
    aBuilder.SetItems(GetItems(), fnEvent);

    AlertDialog aAlert = aBuilder.Create();
    aAlert.SetCanceledOnTouchOutside(true);
    aAlert.Show();
  }
}

} // namespace Galvira.BotUtil
