/*
 * Holds a fixed table of WebDAV service presets, each with an ID, display name, server URL and
 * optional labels and defaults for the login form, and looks entries up by ID. Instances cannot be
 * changed after construction. The table is built once, when the class is first used, and the
 * user-defined name and email labels are fetched through Txt.Get at that moment.
 */
using System.Collections.Generic;

namespace Galvira.Util
{
  /// <summary>
  /// List of WebDAV providers and static function to query list.
  /// </summary>
  public sealed class WebDAVProvider
  {
    /// <summary>
    /// Must stay declared above Provider: static initializers run in text order, so the table's
    /// first entry reads this value while the table is being built.
    /// </summary>
    public static string PROVIDERID_USERDEFINED = "userdefined";
    /// <summary>
    /// Arguments are positional: ID, name, URL, then the user name, password and domain labels, the
    /// domain default, and finally the domain-fixed flag and two SSL flags. Only the user-defined
    /// entry passes false for IsDomainFixed and IgnoreSslFixed. URLs with «…» segments are stored
    /// as written; nothing in this class fills them in.
    /// </summary>
    public static readonly WebDAVProvider[] Provider = 
    {
      new WebDAVProvider(
        PROVIDERID_USERDEFINED,
        Txt.Get("WebDAVProvider_UserDefinedProviderName"),
        null,
        null,
        null,
        null,
        null,
        false,
        false,
        false
        ),
      new WebDAVProvider(
        "box.com", "Box", "https://www.box.com/dav",
        "Email/Username", "Password", null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "cloudme.com", "CloudMe", "https://webdav.cloudme.com/«your_user_name»/CloudDrive/Documents",
        "Username", "Password", null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "cloudsafe.com", "CloudSafe", "https://«123456789».webdav.cloudsafe.com/",
        Txt.Get("WebDAVProvider_EMailAddressLabel"), null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "driveonweb.de", "DriveOnWeb", "https://storage.driveonweb.de/probdav",
        null, null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "gmx.net", "GMX MediaCenter", "https://webdav.mc.gmx.net/",
        Txt.Get("WebDAVProvider_EMailAddressLabel"), null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "mydrive.ch", "MyDrive", "https://webdav.mydrive.ch/",
        null, null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "owncloud", "ownCloud", "https://«yourserver»/owncloud/webdav",
        null, null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "strato.de", "Strato HiDrive Media", "https://webdav.hidrive.strato.com/users/«username»",
        null, null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "t-online.de", "TelekomCloud Mediencenter", "https://webdav.mediencenter.t-online.de/",
        Txt.Get("WebDAVProvider_EMailAddressLabel"), null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "safesync.com", "Trend Micro SafeSync", "https://dav.safesync.com/",
        Txt.Get("WebDAVProvider_EMailAddressLabel"), null, null, null,
        true, false, true
        ),
      new WebDAVProvider(
        "web.de", "WEB.DE Online-Speicher", "https://webdav.smartdrive.web.de/",
        Txt.Get("WebDAVProvider_EMailAddressLabel"), null, null, null,
        true, false, true
        ),
    };
    
    /// <summary>
    /// Returns null when no entry has the ID.
    /// </summary>
    public static WebDAVProvider Find(string sID)
    {
      int nIndex = FindIndex(sID);
      if (nIndex < 0)
        return null;
      return Provider[nIndex];
    }

    public static int FindIndex(string sID)
    {
      for (int i = 0; i != Provider.Length; i++)
      {
        WebDAVProvider aProvider = Provider[i];
        // Uses ordinal, case-sensitive string equality, and the first match wins; a null ID
        // matches nothing because every ID in the table is set.
        if (aProvider.ID == sID)
          return i;
      }
      return -1;
    }

    private string m_sID;
    private string m_sName;
    private string m_sURL;
    private string m_sUserNameLabel;
    private string m_sPasswordLabel;
    private string m_sDomainLabel;
    private string m_sDomainDefault;
    private bool m_fIsDomainFixed;
    private bool m_fIgnoreSslDefault;
    private bool m_fIgnoreSslFixed;

    /// <summary>
    /// Only sID, sName and sURL are required; the defaults fix the domain, leave certificate checks
    /// on and fix the SSL setting, unlike the user-defined entry's explicit arguments.
    /// </summary>
    public WebDAVProvider(string sID, string sName, string sURL,
      string sUserNameLabel = null, string sPasswordLabel = null,
      string sDomainLabel = null, string sDomainDefault = null, bool fIsDomainFixed = true,
      bool fIgnoreSslDefault = false, bool fIgnoreSslFixed = true)
    {
      m_sID = sID;
      m_sName = sName;
      m_sURL = sURL;
      m_sUserNameLabel = sUserNameLabel;
      m_sPasswordLabel = sPasswordLabel;
      m_sDomainLabel = sDomainLabel;
      m_sDomainDefault = sDomainDefault;
      m_fIsDomainFixed = fIsDomainFixed;
      m_fIgnoreSslDefault = fIgnoreSslDefault;
      m_fIgnoreSslFixed = fIgnoreSslFixed;
    }

    // ID
    public string ID { get { return m_sID; } }

    // Terse name of provider, e.g. "Dropbox"
    public string Name { get { return m_sName; } }

    // URL of provider's WebDAV server
    public string URL {get {return m_sURL;}}

    // If not null, user name is needed and provides label to use in UI
    public string UserNameLabel { get { return m_sUserNameLabel; } }

    // If not null, password is needed and provides label to use in UI
    public string PasswordLabel { get { return m_sPasswordLabel; } }

    // If not null, domain is needed and provides label to use in UI
    public string DomainLabel { get { return m_sDomainLabel; } }

    // If not null, Provides default for domain
    public string DomainDefault { get { return m_sDomainDefault; } }

    // If true, then DomainLabel is not editable.
    public bool IsDomainFixed { get { return m_fIsDomainFixed; } }

    // If true, then SSL certificate will not be verifed for connections
    public bool IgnoreSslDefault { get { return m_fIgnoreSslDefault; } }
    public bool IgnoreSslFixed { get { return m_fIgnoreSslFixed; } }

    /// <summary>
    /// Returns the display name, so a view that shows objects through their string form lists
    /// providers by name.
    /// </summary>
    public override string ToString()
    {
      return m_sName;
    }

  }
}
