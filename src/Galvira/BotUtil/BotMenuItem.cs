/*
 * Holds one menu entry's text, two tag values, icon resource and click event. The icon drawable is
 * loaded lazily and then cached.
 */
using System;

using Android.Graphics.Drawables;
using Android.Content;

namespace Galvira.BotUtil {

public class BotMenuItem {
  private int       m_nImageDrawableResID;
  private string    m_sText;
  private object    m_aTagObject;
  private string    m_sTagString;
  private Drawable  m_aImageDrawable;

  public event EventHandler Click;

  public int ImageDrawableResID {
    get { return m_nImageDrawableResID; }
    // Changing the resource clears the cached drawable, so the next GetImageDrawable call loads
    // the new image.
    set {
      m_aImageDrawable      = null;
			m_nImageDrawableResID = value;
		}
  }

  public string Text {
    get { return m_sText; }
    set { m_sText = value; }
  }

  public object TagObject {
    get { return m_aTagObject; }
    set { m_aTagObject = value; }
  }

  public string TagString {
    get { return m_sTagString; }
    set { m_sTagString = value; }
  }

  /// <summary>
  /// A resource id of 0 means no icon and yields null. Any other id is loaded from the given
  /// context on the first call and returned from the cache after that.
  /// </summary>
  internal Drawable GetImageDrawable(Context aContext) {
    if (m_aImageDrawable == null && m_nImageDrawableResID != 0) {
      m_aImageDrawable = aContext.Resources.GetDrawable(m_nImageDrawableResID);
    }

    return m_aImageDrawable;
  }

  internal void OnClick(EventArgs e) {
    if (Click != null) {
      Click(this, e);
    }
  }
}

} // namespace Galvira.BotUtil
