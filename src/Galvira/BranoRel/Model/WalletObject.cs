/*
 * Base for each object stored as one row of its folder's CSV table. Values live in a CsvRecord
 * laid out by the folder's table, with OID, update stamp, name, icon name and notes at fixed
 * positions. Each setter marks the object dirty and, unless BeginUpdate has suspended saving,
 * refreshes the update stamp and saves the folder's table, but only while the object belongs to a
 * WalletObjects collection. ReadRecord and WriteRecord move the row to and from CSV, MigrateRecord
 * rebuilds it for the folder's current layout, and virtual hooks let subclasses react to creation,
 * deletion, copying and search.
 */
using System;
using System.IO;
using System.Globalization;
using System.Net;
using Galvira.Csv;
using Galvira.Util;

namespace Galvira.BranoRel.Model
{
  public abstract class
  WalletObject : IWalletObject
  {
		protected WalletFolder 							  m_aFolder;
		protected WalletObjectType						m_nObjectType;
		protected CsvRecord							    m_aCsvRecord;
		protected int										      m_nOID;
		protected int										      m_nUpdateStamp;
		/// <summary>
		/// Nesting depth of BeginUpdate calls; saving waits until it returns to zero.
		/// </summary>
		protected int											    m_nSuspendUpdateCount;
		/// <summary>
		/// Set by every change. Only ReadRecord and WriteRecord clear it.
		/// </summary>
		protected bool										    m_fDirty;
    /// <summary>
    /// Set while the object sits in a WalletObjects collection. Null means detached, and then _Save
    /// only refreshes the stamp.
    /// </summary>
    private   WalletObjects                 m_aObjectsCollection;  

    internal const string                   COLNAME_OID											= "OID"; 
    internal const string                   COLNAME_UPDATESTAMP 						= "UpdateStamp"; 
    internal const string                   COLNAME_NAME 										= "Name"; 
    internal const string                   COLNAME_ICONNAME 								= "IconName"; 
    internal const string                   COLNAME_NOTES 									= "Notes"; 
    /// <summary>
    /// Fixed positions of the common columns; MigrateRecord copies these five by position.
    /// </summary>
    const int                               COLINDEX_OID 										= 0;
    const int                               COLINDEX_UPDATESTAMP 						= 1;
    const int                               COLINDEX_NAME 									= 2;
    const int                               COLINDEX_ICONNAME	 							= 3;
    const int                               COLINDEX_NOTES 	 								= 4;

    protected 
    WalletObject()
    {
    }

		protected 
    WalletObject(WalletFolder aFolder, WalletObjectType nObjectType)
		{
      m_aFolder					  = aFolder;
      m_nObjectType				= nObjectType;
			// The record takes its column layout from the folder's table. A new object has no OID
			// yet and stays dirty until it is read or written.
			m_aCsvRecord				= new CsvRecord(aFolder.GetCsvTable());
			m_nOID					    = WalletModel.INVALIDOID;
			m_fDirty			      = true;
		}

    //
    //  IWalletObject
    //
    public 
    WalletFolder 
    Folder
    {
      get 
      {
        return m_aFolder;
      }
    }
    public 
    WalletObjects 
    ObjectsCollection
    {
      get 
      {
        return m_aObjectsCollection;
      }
    }

    /// <summary>
    /// Each call must be paired with EndUpdate. While the count is above zero, setters only mark
    /// the object dirty. Example: BeginUpdate, set Name and Notes, then EndUpdate saves once
    /// instead of twice.
    /// </summary>
    public
    void
    BeginUpdate()
    {
      m_nSuspendUpdateCount++;
    }
    public 
    void 
    EndUpdate()
    {
      // Only the outermost EndUpdate saves, and only if something changed in between.
      if (--m_nSuspendUpdateCount == 0 && m_fDirty)
      {
        _Save();
      }
    }
    public 
    string 
    this[int nColIndex]
    {
      get 
      {
        return m_aCsvRecord[nColIndex];
      }
      set
      {
        m_aCsvRecord[nColIndex] = value;
        _Update();
      }
    }
    public 
    virtual
    string 
    this[string sColName]
    {
      get 
      {
        return m_aCsvRecord[sColName];
      }      
      set 	
      {
        m_aCsvRecord[sColName]	= value;
        _Update();
      }
    }
    /// <summary>
    /// Runs the delete hook before clearing the record's values.
    /// </summary>
    public
    void
    Clean()
    {
      OnDeleteObject();
      m_aCsvRecord.Clean();
    }

    /// <summary>
    /// Refreshes the update stamp and saves without changing any value.
    /// </summary>
    public 
    void 
    Touch()
    {
      _Update();
    }
    public 
    int 
    ColCount
    {
      get 
      {
        return m_aCsvRecord.NumValues; 
      }      
    }

    public
    virtual
    WalletObjectType
    ObjectType
    {
      get
      {
        return m_nObjectType; 
      }
    }

    /// <summary>
    /// The OID is assigned on first read, not at construction, so a new object gets it when a
    /// collection's search first asks for it.
    /// </summary>
    public 
    virtual
    int 
    OID
    {
      get 
      {
        if (m_nOID == WalletModel.INVALIDOID)
        {
          m_nOID = WalletModel.GenerateOID();
        }
        return m_nOID; 
      }
    }

    public virtual int 
    UpdateStamp
    {
      get 
      {
        return m_nUpdateStamp;
      }      
    }
    public 
    virtual
    string 
    Name	
    {
      get 
      {
        return m_aCsvRecord[COLINDEX_NAME];
      }      
      set 	
      {
        m_aCsvRecord[COLINDEX_NAME]	= value;
        _Update();
      }
    }
    public 
    virtual
    string 
    IconName	
    {
      get 
      {
        return m_aCsvRecord[COLINDEX_ICONNAME];
      }      
      set 	
      {
        m_aCsvRecord[COLINDEX_ICONNAME]	= value;
        _Update();
      }
    }
    public virtual string 
    Notes	
    {
      get 
      {
        return m_aCsvRecord[COLINDEX_NOTES];
      }      
      set 	
      {
        m_aCsvRecord[COLINDEX_NOTES]	= value;
        _Update();
      }
    }
    /// <summary>
    /// Writes the preview items as table rows, then the notes. An object without preview items
    /// writes only the notes div.
    /// </summary>
    public 
    virtual 
    void 
    ExportHTML(TextWriter aWriter)
    {
      WalletPreviewItem[]	aPreviewItems = GetPreviewItems();
      string sNotes;

      // Export the preview items in a two-column table.
      if (aPreviewItems != null)
      {
        aWriter.Write("<table>");
        for (int nPrevItem = 0; nPrevItem < aPreviewItems.Length; nPrevItem++)
        {
          WalletPreviewItem	aPreviewItem = aPreviewItems[nPrevItem];
          aWriter.Write(aPreviewItem.ToHtmlTableRow());
        }
        aWriter.Write("</table>");
      }

      // Export the notes in a div.
      sNotes = this.Notes;
      // Only null is skipped; empty notes still produce an empty div. Notes are HTML-encoded here,
      // preview rows by ToHtmlTableRow.
      if (sNotes != null)
      {
        aWriter.Write("<div class=\"notes\">");
        aWriter.Write(WebUtility.HtmlEncode(sNotes));
        aWriter.Write("</div>");
      }
    }
    public 
    virtual 
    WalletPreviewItem[] 
    GetPreviewItems()
    {
      return null;
    }
    internal 
    virtual 
    void 
    OnInitDefault()
    {
    }
    internal 
    virtual 
    void 
    OnDeleteObject()
    {
    }
    internal 
    virtual
    bool
    OnCopyHere(WalletObject aFromObject)
    {
      return true;
    }
    internal
    virtual
    bool
    OnMatchSearchPattern(string sSearchPattern)
    {
      return false;
    }

    internal
    bool
    ReadRecord(CsvReader aCsvReader, bool bEnsureNewOID = false)
    {
      // Returns false at end of input and leaves the OID and stamp untouched.
      if (aCsvReader.ReadRecord(m_aCsvRecord) == 0)
      {
        return false;
      }

      // We might get back a StringEmpty value, which we will interpret as if the value is missing.
      // We will replace it with the newly generated OID. This should be rare. 
			string sOID = m_aCsvRecord[COLINDEX_OID];
      int    nOID = Txt.TryParseInt32(sOID, WalletModel.INVALIDOID);
      if (nOID == WalletModel.INVALIDOID)
      {
        nOID = WalletModel.GenerateOID();
      }
      if (bEnsureNewOID)
      {
        // A fresh OID, so that re-reading the same rows into one wallet does not collide with
        // the originals.
        nOID = WalletModel.GenerateOID();
      }
      m_nOID = nOID;
      
      string sUpdateStamp 	= m_aCsvRecord[COLINDEX_UPDATESTAMP];
      // A missing or negative update stamp is replaced by the current time.
      int nUpdateStamp    = Txt.TryParseInt32(sUpdateStamp, -1);
      if (nUpdateStamp < 0)
      {
        nUpdateStamp = WalletModel.GenerateTimeStamp();
      }
      m_nUpdateStamp			= nUpdateStamp;
      // Freshly read data matches storage, so the object starts clean.
      m_fDirty						= false;

      return true;
    }

    internal 
    void 
    WriteRecord(CsvWriter aCsvWriter)
    {
      // Refreshes the OID and stamp columns from the fields before writing, so a lazily generated
      // OID is stored.
      m_aCsvRecord[COLINDEX_OID]				    = OID.ToString();
      m_aCsvRecord[COLINDEX_UPDATESTAMP]		= UpdateStamp.ToString();
      aCsvWriter.WriteRecord(m_aCsvRecord);
      m_fDirty								 = false;
    }

    /// <summary>
    /// Builds a record with the folder's current table layout, copying the five common columns by
    /// position and each non-SubHeader schema field by column name. Values in other columns are
    /// dropped, and the object is not marked dirty.
    /// </summary>
    internal 
    void
    MigrateRecord()
    {
      WalletSchema aSchema = m_aFolder.GetSchema();
      CsvRecord    aNewRecord = new CsvRecord(m_aFolder.GetCsvTable());
      aNewRecord[COLINDEX_OID] = m_aCsvRecord[COLINDEX_OID];
      aNewRecord[COLINDEX_UPDATESTAMP] = m_aCsvRecord[COLINDEX_UPDATESTAMP];
      aNewRecord[COLINDEX_NAME] = m_aCsvRecord[COLINDEX_NAME];
      aNewRecord[COLINDEX_ICONNAME] = m_aCsvRecord[COLINDEX_ICONNAME];
      aNewRecord[COLINDEX_NOTES] = m_aCsvRecord[COLINDEX_NOTES];
      foreach (WalletSchemaField aField in aSchema.Fields)
      {
        if (aField.Type != WalletFieldType.SubHeader)
        {
          string sColName = aField.ColName;
          aNewRecord[sColName] = m_aCsvRecord[sColName];
        }
      }
      m_aCsvRecord = aNewRecord;
    }

    /// <summary>
    /// Changes the value and sets the dirty flag without saving or stamping. The value reaches
    /// storage only when this record is next written.
    /// </summary>
    internal
    void
    SetValueWithoutSaving(string sColName, string sValue)
    {
			m_aCsvRecord[sColName]  = sValue;
      m_fDirty                = true;
    }

    internal 
    void 
    SetObjectsCollection(WalletObjects aObjectsCollection)
    {
      m_aObjectsCollection = aObjectsCollection;
    }

    protected 
    void 
    _Update()
    {
      // _Save itself does not clear the flag.
      m_fDirty = true;
      if (m_nSuspendUpdateCount == 0)
      {
        _Save();
      }
    }
    private 
    void 
    _Save()
    {
      // The stamp is refreshed even when the object is detached and nothing is saved.
      m_nUpdateStamp		= WalletModel.GenerateTimeStamp();
      if (m_aObjectsCollection != null)
      {
        m_aFolder.SaveTable();
      }
    }

    public override
    string
    ToString()
    {
      return (Name + " (" + OID.ToString() + ")");
    }

    public static string 
    PrepareUrl(string sUrl)
    {
      if (sUrl == null)
      {
        return "";
      }      

      // Add scheme if missing. (This is a pretty lose check, works for us.)
      if (!sUrl.StartsWith("http://") && !sUrl.StartsWith("https://") && !sUrl.StartsWith("ftp://"))
      {
        sUrl = "http://" + sUrl;
      }
      try 
      {
        UriBuilder aUriBuilder = new UriBuilder(sUrl);

        // Convert to punycode to handle unicode in the hostname.
        string sHostname = aUriBuilder.Host;
        IdnMapping aIdnMapping = new IdnMapping();
        sHostname = aIdnMapping.GetAscii(sHostname);
        aUriBuilder.Host = sHostname;

        Uri aUri = aUriBuilder.Uri;
        return aUri.AbsoluteUri;
      }
      catch (UriFormatException)
      {
        return "";
      }
    }
    public virtual 
    string 
    URL
    { 
      get 
      {
        // Builds the address from the value of the "Domain" column.
        return PrepareUrl(this["Domain"]); // WalletLinkObject also has a URL property overload.
      }
    }
  }
}
