/*
 * A lightweight fragment-like object that a host activity drives by hand. The host attaches it,
 * asks it to build and cache a view, forwards start, stop, menu and result callbacks to the
 * virtual On* hooks, and finally destroys the view and detaches it. Subclasses override only the
 * hooks.
 */
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.App;
using Android.Content.Res;
using Android.Content;

namespace Galvira.BotUtil {

public class BotFragment {
  private Activity   m_aActivity;
  private View       m_aView;

  public Activity Activity {
    get { return m_aActivity; }
  }

  public View View {
    get { return m_aView; }
  }

  public Resources Resources {
    get {
      if (m_aActivity == null) return null;
      return m_aActivity.Resources;
    }
  }


  /// <summary>
  /// Returns null instead of throwing while no activity is attached.
  /// </summary>
  public string GetString(int nResID) {
    if (m_aActivity != null) {
      return m_aActivity.GetString(nResID);
    }

    return null;
  }

  public virtual void OnCreateContextMenu(IContextMenu aMenu, View aView, IContextMenuContextMenuInfo aMenuInfo) {
  }

  public virtual bool OnContextItemSelected(IMenuItem aMenuItem) {
    return false;
  }

  public virtual View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup, Bundle aBundle) {
    return null;
  }

  public virtual void OnDestroyView() {
  }

  public virtual void OnStart() {
  }

  public virtual void OnStop() {
  }

  public virtual void OnAttach(Activity aActivity) {
  }

  public virtual void OnDetach() {
  }

  public virtual void OnActivityResult(int nRequestCode, Result nResultCode, Intent data) {
  }

  /// <summary>
  /// Detaching first means a fragment that moves to a new activity sees OnDetach for the old one
  /// before OnAttach for the new one.
  /// </summary>
  internal void AttachActivity(Activity aActivity) {
    DetachActivity();

    m_aActivity = aActivity;
    OnAttach(m_aActivity);
  }

  internal void DetachActivity() {
    if (m_aActivity != null) {
      OnDetach();
      m_aActivity = null;
    }
  }

  /// <summary>
  /// AttachActivity must have run first, because the inflater comes from the attached activity. The
  /// view is built once and then reused until DestroyView clears it.
  /// </summary>
  internal View CreateView(ViewGroup aViewGroup) {
    if (m_aView == null) {
      m_aView = OnCreateView(m_aActivity.LayoutInflater, aViewGroup, null);
    }

    return m_aView;
  }

  internal void DestroyView() {
    if (m_aView != null) {
      OnDestroyView();
      m_aView.Dispose();
      m_aView = null;
    }
  }
}

} // namespace Galvira.BotUtil
