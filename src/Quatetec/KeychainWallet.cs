using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Galvira;
using Galvira.BranoRel.Model;
using Galvira.Csv;
using static Quatetec.Encryption.Keychain;

namespace Quatetec
{
  /// <summary>
  /// The wallet model of an open keychain, as the screens browse, search and edit it. Nothing of
  /// it is stored: the root folder holds one record folder per kind of entry (Passwords, Bank
  /// accounts, ...), each record is a keychain entry (KeychainWalletRecordObject, OID = CRC32 of
  /// the entry GUID), and the categories folder (OID 3) holds a link folder per category found in
  /// the entries. Saving a record writes its entry file through the keychain.
  /// </summary>
  public class KeychainWallet : Wallet
  {
    /// <summary>
    /// The entry types that get a record folder, in the order the root lists them. Entries of any
    /// other type (Custom, Note, ...) go to the Custom folder.
    /// </summary>
    private static readonly GenericEntry.EntryType[] g_vFolderTypes =
    {
      GenericEntry.EntryType.Password,
      GenericEntry.EntryType.BankAccount,
      GenericEntry.EntryType.CreditCard,
      GenericEntry.EntryType.PersonalIdentity,
      GenericEntry.EntryType.PrivateFavorite,
      GenericEntry.EntryType.Custom
    };

    private const int FIRST_RECORDFOLDER_OID = 10;
    private const string SCHEMAGUID_PREFIX = "4b435348-0000-0000-0000-";
    private const string ICONNAME_CATEGORY = "Category.ico";

    private KeychainEx m_aKeychain;
    // Category name -> OID of its folder, so a category keeps its folder OID while the wallet is open.
    private Dictionary<string, int> m_vCategoryOIDs = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

    public KeychainWallet(WalletModel aModel, KeychainEx aKeychain)
    {
      m_aKeychain = aKeychain;
      m_aModel = aModel;
      m_vaIcons = new Hashtable();
      m_vaSchemas = new Hashtable();

      // The keychain's schemas live in the wallet's schema cache (they are stored nowhere).
      foreach (GenericEntry.EntryType nType in g_vFolderTypes)
      {
        WalletSchema aSchema = _CreateSchema(nType);
        m_vaSchemas[aSchema.SchemaGUID] = aSchema;
      }

      KeychainWalletFolders aFolders = new KeychainWalletFolders(aModel, this);
      m_aFolders = aFolders;
      aFolders.Load(_GetFolderRecords());
      m_aRootFolder = m_aFolders.GetFolder(WalletModel.ROOTFOLDEROID);
    }

    public KeychainEx Keychain
    {
      get { return m_aKeychain; }
    }

    /// <summary>
    /// Rebuilds the category folders (children of the categories folder, OID 3) from the
    /// categories the entries name. Called on each access of CategoriesFolder.
    /// </summary>
    public void LoadCategories()
    {
      List<WalletFolder> vFolders = new List<WalletFolder>();
      foreach (string sCategory in m_aKeychain.GetCategories())
      {
        int nOID;
        if (!m_vCategoryOIDs.TryGetValue(sCategory, out nOID))
        {
          nOID = WalletModel.GenerateOID();
          m_vCategoryOIDs[sCategory] = nOID;
        }

        WalletFolderInfo aInfo = new WalletFolderInfo();
        aInfo.Name = sCategory;
        aInfo.IconName = ICONNAME_CATEGORY;
        aInfo.ObjectType = WalletObjectType.Links;
        aInfo.OID = nOID;
        aInfo.ParentOID = WalletModel.CATEGORIESFOLDEROID;
        vFolders.Add(new WalletLinkFolder(this, aInfo));
      }
      ((KeychainWalletFolders)m_aFolders).SetCategoryFolders(vFolders);
    }

    /// <summary>
    /// The entry type whose record folder shows entries of the given type.
    /// </summary>
    internal static GenericEntry.EntryType GetFolderEntryType(GenericEntry.EntryType nEntryType)
    {
      return Array.IndexOf(g_vFolderTypes, nEntryType) >= 0 ? nEntryType : GenericEntry.EntryType.Custom;
    }

    /// <summary>
    /// The entry type of a keychain schema GUID (Custom for any other GUID).
    /// </summary>
    internal static GenericEntry.EntryType GetSchemaEntryType(string sSchemaGUID)
    {
      int nType;
      if (sSchemaGUID != null && sSchemaGUID.StartsWith(SCHEMAGUID_PREFIX, StringComparison.OrdinalIgnoreCase) &&
          int.TryParse(sSchemaGUID.Substring(SCHEMAGUID_PREFIX.Length), System.Globalization.NumberStyles.HexNumber, null, out nType))
      {
        return GetFolderEntryType((GenericEntry.EntryType)nType);
      }
      return GenericEntry.EntryType.Custom;
    }

    private static string _GetSchemaGUID(GenericEntry.EntryType nType)
    {
      return SCHEMAGUID_PREFIX + ((int)nType).ToString("x12");
    }

    /// <summary>
    /// The folder records of the keychain wallet, as a wallet's "_Folders" table holds them: the
    /// root (named after the keychain) and one record folder per entry type. The record folders
    /// have no table GUID; their records come from the keychain.
    /// </summary>
    private List<CsvRecord> _GetFolderRecords()
    {
      List<CsvRecord> vRecords = new List<CsvRecord>();
      vRecords.Add(_FolderRecord(WalletModel.ROOTFOLDEROID, -1, m_aKeychain.Name, "Wallet.ico", WalletObjectType.Folder, ""));
      for (int i = 0; i < g_vFolderTypes.Length; i++)
      {
        WalletSchema aSchema = (WalletSchema)m_vaSchemas[_GetSchemaGUID(g_vFolderTypes[i])];
        vRecords.Add(_FolderRecord(FIRST_RECORDFOLDER_OID + i, WalletModel.ROOTFOLDEROID, aSchema.PresetName,
                                   aSchema.TableIconName, WalletObjectType.Table, aSchema.SchemaGUID));
      }
      return vRecords;
    }

    private static CsvRecord _FolderRecord(int nOID, int nParentOID, string sName, string sIconName, WalletObjectType nType, string sSchemaGUID)
    {
      CsvRecord aRecord = new CsvRecord(WalletFolder.WALLETFOLDER_COUNT_VALUES);
      aRecord[WalletFolder.WALLETFOLDER_INDEX_FOLDEROID] = nOID.ToString(System.Globalization.CultureInfo.InvariantCulture);
      aRecord[WalletFolder.WALLETFOLDER_INDEX_PARENTFOLDEROID] = nParentOID.ToString(System.Globalization.CultureInfo.InvariantCulture);
      aRecord[WalletFolder.WALLETFOLDER_INDEX_NAME] = sName;
      aRecord[WalletFolder.WALLETFOLDER_INDEX_ICONNAME] = sIconName;
      aRecord[WalletFolder.WALLETFOLDER_INDEX_OBJECTTYPE] = ((int)nType).ToString(System.Globalization.CultureInfo.InvariantCulture);
      aRecord[WalletFolder.WALLETFOLDER_INDEX_SCHEMAGUID] = sSchemaGUID;
      aRecord[WalletFolder.WALLETFOLDER_INDEX_TABLEGUID] = "";
      return aRecord;
    }

    /// <summary>
    /// The schema of an entry type. Its field column names are the entry's data keys; names and
    /// captions are looked up as the texts "SchemaEntrytypename__&lt;Type&gt;",
    /// "SchemaFoldername__&lt;Type&gt;" and "SchemaFieldname__&lt;key&gt;" (keychain schema).
    /// </summary>
    private static WalletSchema _CreateSchema(GenericEntry.EntryType nType)
    {
      string sTableIcon;
      string sRecordIcon;
      string[] vsFields; // pairs: data key, field type
      switch (nType)
      {
        case GenericEntry.EntryType.Password:
          sTableIcon = "folder__passwords.png";
          sRecordIcon = "record__password.png";
          vsFields = new string[] { "username", "Text", "password", "Password", "url", "URL", KeychainEx.DATAKEY_CATEGORY, "Text" };
          break;
        case GenericEntry.EntryType.BankAccount:
          sTableIcon = "folder__bankaccounts.png";
          sRecordIcon = "record__bankaccount.png";
          vsFields = new string[] { "accountholder", "Text", "bankname", "Text", "iban", "Text", "bic", "Text",
                                    "accountnumber", "Text", "pin", "Password", "url", "URL", KeychainEx.DATAKEY_CATEGORY, "Text" };
          break;
        case GenericEntry.EntryType.CreditCard:
          sTableIcon = "folder__creditcards.png";
          sRecordIcon = "record__creditcard.png";
          vsFields = new string[] { "cardholder", "Text", "cardnumber", "Text", "expirydate", "Text", "cvc", "Password",
                                    "pin", "Password", KeychainEx.DATAKEY_CATEGORY, "Text" };
          break;
        case GenericEntry.EntryType.PersonalIdentity:
          sTableIcon = "folder__personal_identities.png";
          sRecordIcon = "record__personal_identity.png";
          vsFields = new string[] { "firstname", "Text", "lastname", "Text", "birthdate", "Date", "address", "Multiline",
                                    "phone", "Phone", "email", "EMail", "idnumber", "Text", KeychainEx.DATAKEY_CATEGORY, "Text" };
          break;
        case GenericEntry.EntryType.PrivateFavorite:
          sTableIcon = "folder__private_favorites.png";
          sRecordIcon = "record__private_favorite.png";
          vsFields = new string[] { "url", "URL", "username", "Text", "password", "Password", KeychainEx.DATAKEY_CATEGORY, "Text" };
          break;
        default:
          sTableIcon = "folder__custom.png";
          sRecordIcon = "record__custom.png";
          vsFields = new string[] { "username", "Text", "password", "Password", "url", "URL", KeychainEx.DATAKEY_CATEGORY, "Text" };
          break;
      }

      StringBuilder aXml = new StringBuilder();
      aXml.Append("<WalletSchema>");
      aXml.Append("<GUID>").Append(_GetSchemaGUID(nType)).Append("</GUID>");
      aXml.Append("<Name>").Append(nType.ToString()).Append("</Name>");
      aXml.Append("<TableIconName>").Append(sTableIcon).Append("</TableIconName>");
      aXml.Append("<RecordIconName>").Append(sRecordIcon).Append("</RecordIconName>");
      aXml.Append("<IsKeychainSchema>true</IsKeychainSchema>");
      aXml.Append("<Fields>");
      for (int i = 0; i < vsFields.Length; i += 2)
      {
        aXml.Append("<Field><ColName>").Append(vsFields[i]).Append("</ColName>");
        aXml.Append("<Caption>").Append(vsFields[i]).Append("</Caption>");
        aXml.Append("<Type>").Append(vsFields[i + 1]).Append("</Type></Field>");
      }
      aXml.Append("</Fields>");
      aXml.Append("</WalletSchema>");

      WalletSchema aSchema = new WalletSchema();
      XmlReaderSettings aSettings = new XmlReaderSettings();
      aSettings.IgnoreWhitespace = true;
      aSettings.XmlResolver = null;
      using (XmlReader aReader = XmlReader.Create(new StringReader(aXml.ToString()), aSettings))
      {
        aReader.MoveToContent();
        aSchema.ReadXml(aReader);
      }
      return aSchema;
    }
  }

  /// <summary>
  /// The folders of a keychain wallet. They are built from the keychain and stored nowhere.
  /// </summary>
  public class KeychainWalletFolders : WalletFolders
  {
    public KeychainWalletFolders(WalletModel aModel, Wallet aWallet) : base(aModel, aWallet)
    {
    }

    /// <summary>
    /// Makes the folders from folder records, the way a wallet reads its "_Folders" table (the
    /// folder factory turns plain and record folders of a keychain wallet into KeychainWalletFolder
    /// and KeychainWalletRecordFolder).
    /// </summary>
    internal void Load(List<CsvRecord> vRecords)
    {
      using (MemoryStream aStream = new MemoryStream())
      {
        StreamWriter aStreamWriter = new StreamWriter(aStream, new UTF8Encoding(false), 1024, true);
        CsvFile aCsvFile = new CsvFile();
        aCsvFile.Asv = true;
        CsvWriter aCsvWriter = new CsvWriter(aCsvFile, aStreamWriter);
        foreach (CsvRecord aRecord in vRecords)
        {
          aCsvWriter.WriteRecord(aRecord);
        }
        aCsvWriter.Flush();
        aStreamWriter.Flush();

        aStream.Position = 0;
        Read(aStream);
      }
    }

    /// <summary>
    /// Replaces the category folders (parent OID 3) with the given ones.
    /// </summary>
    internal void SetCategoryFolders(List<WalletFolder> vFolders)
    {
      RemoveAllCategoryFolders();
      foreach (WalletFolder aFolder in vFolders)
      {
        _InsertFolder(aFolder);
      }
      // There is nowhere to store the folders of a keychain: writing them to the null stream
      // leaves the list clean, so Wallet.FlushFolders finds nothing to save.
      Write(Stream.Null);
    }
  }

  /// <summary>
  /// A plain folder of a keychain wallet (its root).
  /// </summary>
  public class KeychainWalletFolder : WalletFolder
  {
    public KeychainWalletFolder(Wallet aWallet, CsvRecord aFolderRecord) : base(aWallet, aFolderRecord)
    {
    }
  }

  /// <summary>
  /// The record folder of one entry type: its records are the keychain's entries of that type,
  /// and saving the folder writes the changed entries into their entry files.
  /// </summary>
  public class KeychainWalletRecordFolder : WalletRecordFolder
  {
    private GenericEntry.EntryType m_nEntryType;

    public KeychainWalletRecordFolder(Wallet aWallet, CsvRecord aFolderRecord) : base(aWallet, aFolderRecord)
    {
      m_nEntryType = KeychainWallet.GetSchemaEntryType(SchemaGUID);
    }

    private KeychainEx _Keychain
    {
      get { return ((KeychainWallet)Wallet).Keychain; }
    }

    /// <summary>
    /// Fills the folder with the keychain's entries of its type.
    /// </summary>
    protected override bool LoadTable()
    {
      WalletObjects aObjects = Objects;
      foreach (GenericEntry aEntry in _Keychain.Entries.Values)
      {
        if (KeychainWallet.GetFolderEntryType(aEntry.Type) == m_nEntryType)
        {
          aObjects.InternalInsertObject(new KeychainWalletRecordObject(this, aEntry, false));
        }
      }
      return true;
    }

    /// <summary>
    /// A new record: a new entry of the folder's type, with its GUID and key, that joins the
    /// keychain when it is saved.
    /// </summary>
    protected override WalletObject OnCreateObject()
    {
      GenericEntry aEntry = new GenericEntry(m_nEntryType);
      aEntry.SetKeychain(_Keychain);
      aEntry.SetPassword(_Keychain.GetHeader().GetPassword());
      return new KeychainWalletRecordObject(this, aEntry, true);
    }

    /// <summary>
    /// Writes every new or changed entry of the folder into its entry file.
    /// </summary>
    public override void SaveTable()
    {
      foreach (WalletObject aObject in Objects)
      {
        KeychainWalletRecordObject aRecord = aObject as KeychainWalletRecordObject;
        if (aRecord != null)
        {
          aRecord.SaveEntry();
        }
      }
    }
  }

  /// <summary>
  /// A keychain entry seen as a record: the name is the entry title, the notes its "note", every
  /// field (and any other key, e.g. "Username_field") its data value of the same key.
  /// </summary>
  public class KeychainWalletRecordObject : WalletRecordObject
  {
    private const string DATAKEY_URL = "url";
    private const string ICONNAME_RECORD = "record__custom.png";

    private GenericEntry m_aEntry;
    private bool m_fNew;

    internal KeychainWalletRecordObject(KeychainWalletRecordFolder aFolder, GenericEntry aEntry, bool fNew) : base(aFolder)
    {
      m_aEntry = aEntry;
      m_fNew = fNew;
    }

    /// <summary>
    /// CRC32 of the entry GUID, the same on every load (history links keep pointing at it).
    /// </summary>
    public override int OID
    {
      get { return gfoidl.HashFunktionen.CRC32.GetHash(m_aEntry.GetGuid()); }
    }

    public override string Name
    {
      get { return m_aEntry.Title == null ? "" : m_aEntry.Title; }
      set
      {
        m_aEntry.Title = value == null ? "" : value;
        _Update();
      }
    }

    public override string Notes
    {
      get { return m_aEntry.Note; }
      set
      {
        m_aEntry.Note = value == null ? "" : value;
        _Update();
      }
    }

    /// <summary>
    /// The record icon of the entry type's schema; entries keep no icon of their own, so setting
    /// one changes nothing.
    /// </summary>
    public override string IconName
    {
      get
      {
        WalletSchema aSchema = Folder.GetSchema();
        return (aSchema != null && !string.IsNullOrEmpty(aSchema.RecordIconName)) ? aSchema.RecordIconName : ICONNAME_RECORD;
      }
      set { }
    }

    /// <summary>
    /// The entry's data value of the key ("" when it has none).
    /// </summary>
    public override string this[string sColName]
    {
      get { return m_aEntry.GetData(sColName, ""); }
      set
      {
        m_aEntry.SetData(sColName, value == null ? "" : value);
        _Update();
      }
    }

    public override string URL
    {
      get
      {
        string sUrl = m_aEntry.GetData(DATAKEY_URL, "");
        return sUrl == "" ? "" : PrepareUrl(sUrl);
      }
    }

    /// <summary>
    /// Deleting the record deletes the entry from the keychain: its file goes, and its GUID joins
    /// the header's list of deleted entries (saved at once).
    /// </summary>
    internal override void OnDeleteObject()
    {
      if (m_fNew)
        return;

      KeychainEx aKeychain = ((KeychainWallet)Folder.Wallet).Keychain;
      aKeychain.DeleteEntry(m_aEntry);
      if (Main.WalletManager != null)
        Main.WalletManager.OnKeychainEntrySaved(aKeychain.GetHeader().FilePath);
    }

    /// <summary>
    /// Writes the entry file when the entry is new or changed; a new entry joins the keychain
    /// first. The save time is recorded for the cloud merge.
    /// </summary>
    internal void SaveEntry()
    {
      if (!m_fNew && !m_aEntry.Dirty)
        return;

      if (m_fNew)
      {
        ((KeychainWallet)Folder.Wallet).Keychain.AttachEntry(m_aEntry);
        m_fNew = false;
      }
      m_aEntry.Save(true);
      if (Main.WalletManager != null)
        Main.WalletManager.OnKeychainEntrySaved(m_aEntry.FilePath);
    }
  }
}
