/*
 * Hosts at most one BotFragment at a time and passes the activity's lifecycle calls, activity
 * results and context-menu calls on to it. m_fStarted records whether the activity is between
 * OnStart and OnStop. A fragment swapped in while the activity is visible therefore gets OnStart
 * at once, and the outgoing one gets OnStop. ReplaceFragment and RemoveFragment keep the teardown
 * order: stop, clear the container, destroy the view, detach. The class also looks up string
 * resources by name.
 */
using System;

using Android.OS;
using Android.Content;
using Android.App;
using Android.Util;
using Android.Views;

namespace Galvira.BotUtil {

public class BotFragmentActivity : Activity {
  private BotFragment m_aFragment;
  private bool        m_fStarted;

  protected override void OnStart() {
    base.OnStart();
    m_fStarted = true;

    if (m_aFragment != null) {
      m_aFragment.OnStart();
    }
  }

  protected override void OnStop() {
    if (m_aFragment != null) {
      m_aFragment.OnStop();
    }

    m_fStarted = false;
    base.OnStop();
  }

  protected override void OnDestroy() {
    base.OnDestroy();

    if (m_aFragment != null) {
      m_aFragment.DestroyView();
      m_aFragment.DetachActivity();
      m_aFragment = null;
    }
  }

  protected override void OnActivityResult(int nRequestCode, Result nResultCode, Intent aData) {
    if (m_aFragment != null) {
      m_aFragment.OnActivityResult(nRequestCode, nResultCode, aData);
    }
  }

  public override void OnCreateContextMenu(IContextMenu aMenu, View aView, IContextMenuContextMenuInfo aMenuInfo) {
    Window.SetNavigationBarColor(Resources.GetColor(2131034208));

    if (m_aFragment != null) {
      m_aFragment.OnCreateContextMenu(aMenu, aView, aMenuInfo);
    }
  }

  public override bool OnContextItemSelected(IMenuItem aMenuItem) {
    return (m_aFragment != null && m_aFragment.OnContextItemSelected(aMenuItem));
  }

  /// <summary>
  /// The new fragment is attached and its view is placed in the container before the old fragment's
  /// view is destroyed. When no view has nContainerResID, the new view becomes the activity's
  /// entire content.
  /// </summary>
  public View ReplaceFragment(int nContainerResID, BotFragment aFragment) {
    if (m_aFragment != null && m_fStarted) {
      m_aFragment.OnStop();
    }

    aFragment.AttachActivity(this);

    ViewGroup aContainerView = (ViewGroup)FindViewById(nContainerResID);
    View aView = aFragment.CreateView(aContainerView);
    if (aContainerView != null) {
      aContainerView.RemoveAllViews();
      aContainerView.AddView(aView);
    }
    else {
      SetContentView(aView);
    }

    if (m_aFragment != null) {
      m_aFragment.DestroyView();
      m_aFragment.DetachActivity();
      m_aFragment = null;
    }
    m_aFragment = aFragment;
    if (m_fStarted) {
      m_aFragment.OnStart();
    }

    return aView;
  }

  public void RemoveFragment(int nContainerResID) {
    if (m_aFragment != null && m_fStarted) {
      m_aFragment.OnStop();
    }

    ViewGroup aContainerView = (ViewGroup)FindViewById(nContainerResID);
    if (aContainerView != null) {
      aContainerView.RemoveAllViews();
    }

    if (m_aFragment != null) {
      m_aFragment.DestroyView();
      m_aFragment.DetachActivity();
      m_aFragment = null;
    }
  }

  /// <summary>
  /// Resolves a string resource from its name at run time. GetIdentifier yields 0 when no string
  /// has that name.
  /// </summary>
  public String GetStringByName(String sId) {
    int nResID   = Resources.GetIdentifier(sId, "string", PackageName);
    return GetString(nResID);
  }

  /// <summary>
  /// Builds the resource name from the id, an underscore and the lowercased service id, e.g.
  /// "title" and "ABC" look up "title_abc".
  /// </summary>
  public String GetCloudStringByName(String sId, String sCloudServiceId) {
    String sName = sId + "_" + sCloudServiceId.ToLower();
    return GetStringByName(sName);
  }
}

} // namespace Galvira.BotUtil
