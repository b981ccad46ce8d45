/*
 * Central model that holds install and user paths, a lazily created schema collection, and the
 * fixed OIDs of the root and meta folders. Static helpers classify object types and map a folder
 * type to the type of object it holds. They also generate OIDs, time stamps and GUIDs, and convert
 * between time stamps and DateTime, using 0 and DateTime.MinValue to mean no time. A further
 * helper does a lower-cased substring match for search.
 */
using System;
using System.Security.Cryptography;
using Galvira.SubFileSystem;
using Galvira.Util;

namespace Galvira.BranoRel.Model
{
  public class WalletModel : System.IDisposable
  {
    private string             m_sInstallPath;
    private string             m_sHistoryFolderPath;
    private string             m_sUserSchemasPath;
    private string             m_sUserIconsPath;

    private WalletSchemas      m_aSchemas;

    /// <summary>
    /// Last OID handed out. It is static, so one sequence is shared by every model in the process.
    /// </summary>
    private static	int	g_nLastOID;

    public const int INVALIDOID								= -1;
    public const int ROOTFOLDEROID						= 0; 
    public const int HISTORYFOLDEROID					= 1; 
    public const int SEARCHFOLDEROID					= 2; 
    public const int CATEGORIESFOLDEROID			= 3; 

    /// <summary>
    /// The root counts as a meta folder only when bIncludeRoot is true.
    /// </summary>
    public static bool
    IsMetaFolderOID(int nOID, bool bIncludeRoot = false)
    {
      if (nOID == HISTORYFOLDEROID ||
          nOID == SEARCHFOLDEROID  ||
          nOID == CATEGORIESFOLDEROID ||
          (bIncludeRoot && nOID == ROOTFOLDEROID))
      {
        return true;
      }
      return false;
    }
    public static bool
    IsCategoriesSubFolder(WalletFolder aFolder)
    {
      return aFolder.ParentOID == CATEGORIESFOLDEROID;
    }

    public WalletModel(string sInstallPath, string sHistoryFolderPath, string sUserSchemasPath, string sUserIconsPath)
    {
      m_sInstallPath            = sInstallPath;
      m_sHistoryFolderPath   = sHistoryFolderPath;
      m_sUserSchemasPath = sUserSchemasPath;
      m_sUserIconsPath   = sUserIconsPath;
    }

    /// <summary>
    /// Folder, Table, TextNotes and Links hold objects and count as folders; item types and any
    /// unlisted type do not.
    /// </summary>
    public static bool
    IsFolderObjectType(WalletObjectType nObjectType)
    {
      switch (nObjectType)
      {
        case WalletObjectType.Folder:
        case WalletObjectType.Table:
        case WalletObjectType.TextNotes:
        case WalletObjectType.Links:
          return true;
        case WalletObjectType.Record:
        case WalletObjectType.TextNote:
        case WalletObjectType.Link:
          return false;
        default:
          return false;
      }
    }
    /// <summary>
    /// Plain Folder has no content object type and maps to Unknown, as does any unlisted type.
    /// </summary>
    public static WalletObjectType
    GetContentType(WalletObjectType nFolderType)
    {
      switch (nFolderType)
      {
        case WalletObjectType.Folder:
          return WalletObjectType.Unknown;
        case WalletObjectType.Table:
          return WalletObjectType.Record;
        case WalletObjectType.TextNotes:
          return WalletObjectType.TextNote;
        case WalletObjectType.Links:
          return WalletObjectType.Link;
        default:
          return WalletObjectType.Unknown;
      }
    }

    public void 
    Dispose()
    {
    }

    public WalletSchemas	Schemas
    {
      get
      {
        // Created on first access from the user schemas path and reused after that.
        if (m_aSchemas == null)
        {
          m_aSchemas = new WalletSchemas(m_sUserSchemasPath);
        }
        return m_aSchemas;
      }
    } 
  
    internal 
    string 
    HistoryFolderPath
    {
      get
      {
        return m_sHistoryFolderPath;
      }
    }

    /// <summary>
    /// Takes the OID from the current time stamp but forces it to rise strictly. Example: with last
    /// 1000, a stamp of 1000 gives 1001, while a later stamp of 1003 is used as is.
    /// </summary>
    internal static
    int
    GenerateOID()
    {
      int nOID = (int)SubUtil.GetTimeStamp();
      if (nOID <= g_nLastOID)
      {
        nOID = g_nLastOID + 1;
      }
      g_nLastOID = nOID;
      return nOID;
    }
    internal static
    int 
    GenerateTimeStamp()
    {
      return (int)SubUtil.GetTimeStamp();
    }
    internal static 
    string 
    GenerateGUID()
    {
      Guid aGUID = SubUtil.GenerateGUID();
      return aGUID.ToString();
    }
    internal static
    DateTime 
    ConvertTimeStamp(int nTimeStamp)
    {
      // Zero or negative stamps mean no time and map to DateTime.MinValue.
      if (nTimeStamp > 0)
      {
        return SubUtil.ConvertTimeStamp(nTimeStamp);
      }
      return DateTime.MinValue;
    }
    internal static
    int
    ConvertDateTime(DateTime tDateTime)
    {
      // Inverse of ConvertTimeStamp: DateTime.MinValue becomes 0.
      if (tDateTime == DateTime.MinValue)
      {
        return 0;
      }
      return SubUtil.ConvertDateTime(tDateTime);
    }
    internal static
    bool
    MatchSearchPattern(string sData, string sSearchPattern)
    {
      // The search pattern is handed in lower case. The data is turned
      // into lower case too, for a case-insensitive "contains" comparison.
      if (sData == null)
      {
        return false;
      }
      sData = sData.ToLower();

      // An empty pattern matches any non-null data, since IndexOf of an empty string returns 0.
      return (sData.IndexOf(sSearchPattern) >= 0);
    }
  }
}
