using Galvira.AppBase;

namespace Quatetec
{
  /// <summary>
  /// Remembers which keychain opens by itself: the one last opened with its master password
  /// (StartActivity._FinishMerge), and the one autofill asks for. Kept in the app settings.
  /// </summary>
  public class KeychainHelper
  {
    private const string SETTING_DEFAULTKEYCHAIN = "Keychain_DefaultName";

    /// <summary>
    /// The keychain name (file name without ".spm"), or "" when none is set.
    /// </summary>
    public string GetDefaultKeychainName()
    {
      string sName = App.Singleton.Settings.GetValue(SETTING_DEFAULTKEYCHAIN);
      return sName == null ? "" : sName;
    }

    /// <summary>
    /// Sets the default keychain; null or "" clears it.
    /// </summary>
    public void SetDefaultKeychainName(string sName)
    {
      App.Singleton.Settings.SetValue(SETTING_DEFAULTKEYCHAIN, string.IsNullOrEmpty(sName) ? null : sName);
    }
  }
}
