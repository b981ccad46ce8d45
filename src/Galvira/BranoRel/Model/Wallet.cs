/*
 * Wallet wraps a SubFile archive whose root directory holds named streams: a "_Folders" table, one
 * XML stream per wallet schema keyed by its GUID, and other stored files. CreateWallet builds a
 * root folder and writes the folder table at once. OpenWallet reads that table back, recreates a
 * missing root, and drops any history folder stored in it. The history, categories and search
 * folders are built on demand with fixed OIDs and kept outside the folder table, so lookups check
 * them separately. History is saved to its own file under the model's history path rather than in
 * the archive, and schemas resolve from the model's global set before the wallet's own cache.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Galvira.SubFileSystem;
using Galvira.Util;
using Quatetec;

namespace Galvira.BranoRel.Model
{

/// <summary>
/// This class implements the wallet, an archive containing folders of various objects
/// </summary>
public class Wallet
{
  #region Construction

  /// <summary>
  /// Leaves every field unset, so the model, folders and caches stay null until something else
  /// fills them; the factory methods below use the private constructor instead.
  /// </summary>
  public Wallet()
  {
  }

  /// <summary>
  /// Shared setup for both factory methods: creates empty icon and schema caches and a folder
  /// collection bound to this wallet; the root folder is not set here, so each factory must create
  /// or load it before the wallet is used.
  /// </summary>
  private Wallet(WalletModel aModel, SubFile aSubFile)
  {
	m_aModel = aModel;
	m_aSubFile = aSubFile;
	m_vaIcons = new Hashtable();
	m_vaSchemas = new Hashtable();

	m_aFolders = new WalletFolders(aModel, this);
  }


  // Class Construction

  public static Wallet CreateWallet(WalletModel aModel, SubFile aSubFile, string sName)
  {
	Wallet aWallet = new Wallet(aModel, aSubFile);
	// The root folder is created through m_aFolders, so it is part of the folder table and gets
	// written by the FlushFolders call that follows.
	aWallet.m_aRootFolder = aWallet._CreateRootFolder(sName);

	// Writes "_Folders" now if the collection reports changes, so a freshly created archive can be
	// reopened with its root folder.
	aWallet.FlushFolders();

	return aWallet;
  }

  public static Wallet OpenWallet(WalletModel aModel, SubFile aSubFile)
  {
	// If the archive has no "_Folders" stream, _LoadFolders returns early and RootFolder stays
	// null.
	Wallet aWallet = new Wallet(aModel, aSubFile);

	// Load wallet
	aWallet._LoadFolders();

	return aWallet;
  }

  #endregion

  #region Public Access

  public WalletModel Model
  {
	get { return m_aModel; }
  }

  public SubFile SubFile
  {
	get { return m_aSubFile; }
  }

  public WalletFolders Folders
  {
	get { return m_aFolders; }
  }


  public WalletFolder RootFolder
  {
	get { return m_aRootFolder; }
  }

  /// <summary>
  /// Built and loaded from its file on first use; stays null when the model has no
  /// HistoryFolderPath.
  /// </summary>
  public WalletLinkFolder HistoryFolder
  {
	get { return _ProcureHistoryFolder(); }
  }

  /// <summary>
  /// On a wallet without a SubFile, each read of this property also calls LoadCategories on the
  /// keychain subclass.
  /// </summary>
  public WalletFolder CategoriesFolder
  {
	get
	{
	  return _ProcureCategoriesFolder();
	}
  }

  /// <summary>
  /// Created empty on first access; only Search puts links into it.
  /// </summary>
  public WalletLinkFolder SearchFolder
  {
	get
	{
	  if (m_aSearchFolder == null)
	  {
		m_aSearchFolder = _CreateSearchFolder();
	  }

	  return m_aSearchFolder;
	}
  }

  public string LastSearchPattern
  {
	get { return m_sLastSearchPattern; }
  }


  /// <summary>
  /// One top-level folder is made per model schema with a non-empty PresetName, named after that
  /// preset rather than the schema's own folder name, then a text-notes folder; the folder table is
  /// written once at the end.
  /// </summary>
  public void CreateDefaultContent()
  {
	// Create default folders for each page in the model schema palette,
	// but only if the palette page has the PresetName attribute set

	foreach (WalletSchema aSchema in m_aModel.Schemas)
	{
	  if (aSchema.PresetName != null && aSchema.PresetName != "")
	  {
		WalletFolderInfo info = aSchema.GetFolderInfo();
		info.Name = aSchema.PresetName; // override name of folder with name from schema.PresetName
		info.ParentOID = WalletModel.ROOTFOLDEROID;

		m_aFolders.Create(info);
	  }
	}

	// Always create a folder for text notes
	WalletFolderInfo aInfo = new WalletFolderInfo();
	aInfo.Name = Txt.Get("Wallet_TextNotes");
	aInfo.ObjectType = WalletObjectType.TextNotes;
	aInfo.ParentOID = WalletModel.ROOTFOLDEROID;

	m_aFolders.Create(aInfo);

	FlushFolders();
  }


  /// <summary>
  /// History, categories and search folders are not in m_aFolders, so their fixed OIDs are answered
  /// from the fields; each returns null if that folder has not been built yet.
  /// </summary>
  public WalletFolder GetFolder(int nOID)
  {
	if (nOID == WalletModel.INVALIDOID)
	  return null;

	switch (nOID)
	{
	  case WalletModel.ROOTFOLDEROID:
		return m_aRootFolder;

	  case WalletModel.HISTORYFOLDEROID:
		return m_aHistoryFolder;

	  case WalletModel.CATEGORIESFOLDEROID:
		return m_aCategoriesFolder;

	  case WalletModel.SEARCHFOLDEROID:
		return m_aSearchFolder;

	  default:
		return m_aFolders.GetFolder(nOID);
	}
  }

  /// <summary>
  /// Linear scan, first match wins: every folder in the table is asked in turn, skipping folders
  /// whose Objects is null, then the search folder; history and categories folders are not
  /// searched.
  /// </summary>
  public WalletObject GetObject(int nOID)
  {
	if (nOID == WalletModel.INVALIDOID)
	  return null;

	foreach (WalletFolder aFolder in m_aFolders)
	{
	  WalletObjects aObjects = aFolder.Objects;
	  if (aObjects != null)
	  {
		WalletObject aObject = aObjects.GetObject(nOID);
		if (aObject != null)
		  return aObject;
	  }
	}

	// Not in a normal folder, maybe it's in the search folder
	if (m_aSearchFolder != null)
	{
	  WalletObject aObject = m_aSearchFolder.Objects.GetObject(nOID);
	  if (aObject != null)
		return aObject;
	}

	return null;
  }

  /// <summary>
  /// Same search order as GetObject, but each folder's own GetIObject does the lookup, and
  /// INVALIDOID is not checked first.
  /// </summary>
  public IWalletObject GetIObject(int nOID)
  {
	// Try to find the object in the model wallet
	IWalletObject aObject = null;

	foreach (WalletFolder aFolder in m_aFolders)
	{
	  aObject = aFolder.GetIObject(nOID);
	  if (aObject != null)
		return aObject;
	}

	// Not in a normal folder, maybe it's in the search folder
	if (m_aSearchFolder != null)
	{
	  aObject = m_aSearchFolder.GetIObject(nOID);
	  if (aObject != null)
		return aObject;
	}

	return null;
  }


  /// <summary>
  /// Reuses one search folder, clearing earlier links first; the pattern is recorded even when
  /// empty, and an empty or null pattern leaves the folder empty with only the base label as its
  /// name.
  /// </summary>
  public WalletLinkFolder Search(string sSearchPattern)
  {
	// Fill the search folder
	if (m_aSearchFolder == null)
	{
	  m_aSearchFolder = _CreateSearchFolder();
	}
	else
	  m_aSearchFolder.DeleteAllObjects();

	string sName = Txt.Get(2131558491);
	// Example: pattern "bank" gives the base label followed by " (bank)".
	if (sSearchPattern != null && sSearchPattern != "")
	  sName = sName + " (" + sSearchPattern + ")";

	m_aSearchFolder.Name = sName;

	m_sLastSearchPattern = sSearchPattern;

	if (sSearchPattern != null && sSearchPattern != "")
	{
	  // The search starts at the root; results are stored as link objects whose TargetOID is the
	  // found object's OID, not as the objects themselves.
	  WalletObject[] aObjects = m_aRootFolder.FindObjects(sSearchPattern, true);

	  foreach (WalletObject aObject in aObjects)
	  {
		WalletLinkObject aLink = (WalletLinkObject)m_aSearchFolder.CreateObject();
		aLink.TargetOID = aObject.OID;
				
		m_aSearchFolder.Objects.InsertObject(aLink);
	  }
	}

	return m_aSearchFolder;
  }

  /// <summary>
  /// Keeps a most-recently-used list of visited objects as links, at most HISTORYFOLDER_CAPACITY
  /// entries, and saves it to the history file after every visit.
  /// </summary>
  public void Visit(WalletObject aObject)
  {
	// Makes sure the history folder exists and has been loaded from its file before it is
	// searched.
	if (m_aHistoryFolder == null)
	  _ProcureHistoryFolder();

	// History folder keeps links, so we come to the target of the link
	int nOID = aObject.OID;
	if (aObject.ObjectType == WalletObjectType.Link)
	{
	  WalletLinkObject aLink = (WalletLinkObject)aObject;
	  // Visiting a link records its target, so a link and the object it points to share one
	  // history entry.
	  nOID = aLink.TargetOID;
	}

	// We use a list not too far back, so if the object we're visiting is there,
	//   we can recycle this object and move him to the top

	WalletObject[] aObjects = m_aHistoryFolder.GetAllObjects(false);
		
	WalletLinkObject aVisitedLink = null;
	// Every history entry is cast to WalletLinkObject; the first link with a matching target is
	// refreshed with Visit and the search stops.
	foreach (WalletLinkObject aLink in aObjects)
	{
	  if (aLink.TargetOID == nOID)
	  {
		aVisitedLink = aLink;
		aVisitedLink.Visit();

		break;
	  }
	}

	// Not in the list - add the object and set him to the top
	if (aVisitedLink == null)
	{
	  aVisitedLink = (WalletLinkObject)m_aHistoryFolder.CreateObject();
	  aVisitedLink.TargetOID = nOID;

	  // InternalInsertObject is used for the new history link, unlike Search, which calls
	  // InsertObject.
	  m_aHistoryFolder.Objects.InternalInsertObject(aVisitedLink);
	}
		
	// Keep the list nice and short (pruning)
	while (m_aHistoryFolder.Objects.Count > HISTORYFOLDER_CAPACITY)
	{
	  int nOIDLeastRecentlyUsed = m_aHistoryFolder.FindLeastRecentlyUsed();
	  m_aHistoryFolder.Objects.InternalRemoveObject(nOIDLeastRecentlyUsed);
	}

	// Errors while writing are swallowed in _SaveHistory, so a failed save does not interrupt the
	// visit.
	_SaveHistory();
  }


  /// <summary>
  /// Folders are migrated before the old schema is removed, so no folder refers to a deleted schema
  /// stream; when both GUIDs match, SaveSchema simply overwrites the old stream and cache entry.
  /// </summary>
  public void MigrateFolders(WalletSchema aOldSchema, WalletSchema aNewSchema)
  {
	// Migrate all folders using this schema
	WalletRecordFolder[] aFolders = m_aFolders.GetAllRecordFolders(aOldSchema.SchemaGUID);
	foreach (WalletRecordFolder aFolder in aFolders)
	{
	  aFolder.InternalMigrate(aNewSchema);
	}

	// Replace schema in model (save under same GUID)
	this.SaveSchema(aNewSchema);

	// Destroy old schema, unless the new one took its GUID
	if (aOldSchema.SchemaGUID != aNewSchema.SchemaGUID)
	{
	  m_vaSchemas.Remove(aOldSchema.SchemaGUID);
	  this.Delete(aOldSchema.SchemaGUID);
	}
  }


  /// <summary>
  /// Creates or overwrites sFileName as UTF-8; the prolog leaves the body open, the root object
  /// writes its own HTML into it, and the epilog closes the document.
  /// </summary>
  public void ExportHTML(string sFileName, IWalletObject aRoot)
  {
		using (TextWriter w = new StreamWriter(sFileName, false, Encoding.UTF8))
		{
		  // Write Prolog
		  this._WriteHTMLProlog(w);
		  aRoot.ExportHTML(w);
		  // Write Epilog
		  this._WriteHTMLEpilog(w);
		  w.Flush();
		}
  }


  #endregion

  #region Object Storage

  /// <summary>
  /// A schema in the model's global set wins; otherwise the wallet's cache or archive stream is
  /// used, and null is returned if neither has it.
  /// </summary>
  public WalletSchema GetSchema(string sSchemaGUID)
  {
	WalletSchema aSchema = m_aModel.Schemas.GetSchema(sSchemaGUID);
	if (aSchema == null)
	  aSchema = _GetSchema(sSchemaGUID);

	return aSchema;
  }

  /// <summary>
  /// Example: local schemas A and B with global schemas B and C yield A, the global B and C, sorted
  /// by name.
  /// </summary>
  public WalletSchema[] GetAllSchemas()
  {
	WalletSchema[] aGlobalSchemas = m_aModel.Schemas.GetSchemas();
	WalletSchema[] aLocalSchemas = _GetAllSchemas();

	Hashtable aHash = new Hashtable();

	for (int i = 0; i < aLocalSchemas.Length; i++)
	{
	  WalletSchema aSchema = aLocalSchemas[i];
	  aHash[aSchema.SchemaGUID] = aSchema;
	}

	// global overrides same ids from LocalSchemas
	for (int i = 0; i < aGlobalSchemas.Length; i++)
	{
	  WalletSchema aSchema = aGlobalSchemas[i];
	  aHash[aSchema.SchemaGUID] = aSchema;
	}

	WalletSchema[] aSchemas = new WalletSchema[aHash.Count];

	aHash.Values.CopyTo(aSchemas, 0);
	Array.Sort(aSchemas, 0, aSchemas.Length, new SchemaNameComparer());

	return aSchemas;
  }

  /// <summary>
  /// Orders schemas by Name using string.CompareTo, which is culture-sensitive.
  /// </summary>
  private class SchemaNameComparer : IComparer
  {
	int IComparer.Compare(object x, object y)
	{
	  return (((WalletSchema)x).Name.CompareTo(((WalletSchema)y).Name));
	}
  }

  /// <summary>
  /// The cache is updated before writing; the stream is created encrypted only if it does not exist
  /// yet, otherwise the existing entry is reused.
  /// </summary>
  internal void SaveSchema(WalletSchema aSchema)
  {
	string sSchemaGUID = aSchema.SchemaGUID;
	m_vaSchemas[sSchemaGUID] = aSchema;

	Stream aOutput = OpenWrite(sSchemaGUID, true);
	XmlTextWriter aWriter = new XmlTextWriter(aOutput, null);

	aSchema.WriteXml(aWriter);

	aWriter.Close();
	aOutput.Close();
  }

  /// <summary>
  /// Copies aInput from its current position to the end into the named entry in 64 KiB chunks;
  /// aInput is left open for its owner.
  /// </summary>
  internal void SaveFile(string sInternalFileName, Stream aInput)
  {
	byte[] data = new byte[BUFSIZE];

	using (Stream aOutput = this.OpenWrite(sInternalFileName, true))
	{
	  while (true)
	  {
		int nBytesRead = aInput.Read(data, 0, data.Length);
		if (nBytesRead == 0)
		  break;

		aOutput.Write(data, 0, nBytesRead);
	  }
	}	
  }

  /// <summary>
  /// A missing entry does nothing, and read or write errors are swallowed, so the destination may
  /// receive a partial copy; the destination stream is not closed here.
  /// </summary>
  internal void LoadFile(string sInternalFileName, Stream aExternalFileStream)
  {
	byte[] data = new byte[BUFSIZE];

	Stream aInputStream = this.OpenRead(sInternalFileName);
	if (aInputStream == null)
	  return;

	try
	{	
	  while (true)
	  {
		int nBytesRead = aInputStream.Read(data, 0, data.Length);
		if (nBytesRead == 0)
		  break;

		aExternalFileStream.Write(data, 0, nBytesRead);
	  }
	}
	catch { }

	aInputStream.Close();	
  }

  /// <summary>
  /// The output entry is opened before reading, so it is created even when the input entry does not
  /// exist, but nothing is copied into it then.
  /// </summary>
  internal void DuplicateFile(string sInputFile, string sOutputFile)
  {
	using (Stream aOutput = OpenWrite(sOutputFile, true))
	{
	  LoadFile(sInputFile, aOutput);
	}
  }

  /// <summary>
  /// Returns null instead of throwing for a missing entry; callers here check for that.
  /// </summary>
  internal Stream OpenRead(string sStreamName)
  {
	SubDirEntry aEntry = m_aSubFile.RootDir.GetEntry(sStreamName);
	if (aEntry == null)
	  return null;

	return aEntry.OpenRead();
  }

  /// <summary>
  /// fEncrypted only matters when the entry has to be created.
  /// </summary>
  internal Stream OpenWrite(string sStreamName, bool fEncrypted)
  {
	SubDirEntry aEntry = m_aSubFile.RootDir.GetEntry(sStreamName);
	if (aEntry == null)
	{
	  SubDirEntryFlags nFlags = fEncrypted ? SubDirEntryFlags.Encrypted : SubDirEntryFlags.None;
	  aEntry = m_aSubFile.RootDir.CreateEntry(sStreamName, nFlags);
	}

	return aEntry.OpenWrite();
  }

  internal void Delete(string sStreamName)
  {
	m_aSubFile.RootDir.DeleteEntry(sStreamName);
  }

  /// <summary>
  /// Writes only when the folder collection reports changes.
  /// </summary>
  internal void FlushFolders()
  {
	if (m_aFolders.IsDirty)
	  this._SaveFolders();
  }

  #endregion

  #region Implementation

  /// <summary>
  /// Create the root folder
  /// </summary>
  private WalletFolder _CreateRootFolder(string sName)
  {
	WalletFolderInfo aInfo = new WalletFolderInfo();
	aInfo.Name = sName;
	aInfo.IconName = "Wallet.ico";
	aInfo.ObjectType = WalletObjectType.Folder;
	// The fixed root OID with an INVALIDOID parent marks this folder as the top of the tree;
	// GetFolder looks it up by this OID.
	aInfo.OID = WalletModel.ROOTFOLDEROID;
	aInfo.ParentOID = WalletModel.INVALIDOID;

	return m_aFolders.Create(aInfo);
  }

  private WalletLinkFolder _CreateSearchFolder()
  {
	WalletFolderInfo aInfo = new WalletFolderInfo();
	aInfo.Name = Txt.Get(2131558491);
	aInfo.IconName = "Search.ico";
	aInfo.ObjectType = WalletObjectType.Links;
	aInfo.OID = WalletModel.SEARCHFOLDEROID;
	aInfo.ParentOID = WalletModel.INVALIDOID;

	// Built directly, not through m_aFolders, so the search folder is never written to "_Folders".
	return new WalletLinkFolder(this, aInfo);
  }

  /// <summary>
  /// The history file is named after the SubFile's FileGuid, or after the keychain name when there
  /// is no SubFile, with ".history" appended, under the model's HistoryFolderPath.
  /// </summary>
  private WalletLinkFolder _ProcureHistoryFolder()
  {
	if (m_aHistoryFolder == null && m_aModel.HistoryFolderPath != null)
	{
	  WalletFolderInfo aInfo = new WalletFolderInfo();
	  aInfo.Name = Txt.Get(2131558488);
	  aInfo.IconName = "History.ico";
	  aInfo.ObjectType = WalletObjectType.Links;
	  aInfo.OID = WalletModel.HISTORYFOLDEROID;
	  aInfo.ParentOID = WalletModel.INVALIDOID;

	  m_aHistoryFolder = new WalletLinkFolder(this, aInfo);

	  // Load History (located in local app data folder - FWIW - we use the subfile's guid as unique name)
	  if (m_aSubFile != null)
	  {
		m_sHistoryFilePath = Path.Combine(m_aModel.HistoryFolderPath, m_aSubFile.FileGuid + ".history");
		_LoadHistory();
	  }
	  else // is Keychain
	  {
		// Without a SubFile this wallet must be a KeychainWallet, otherwise the cast throws
		// InvalidCastException.
		m_sHistoryFilePath = Path.Combine(m_aModel.HistoryFolderPath, ((Quatetec.KeychainWallet)this).Keychain.Name + ".history");
		_LoadHistory();
	  }
	}

	return m_aHistoryFolder;
  }

  private WalletFolder _ProcureCategoriesFolder()
  {
	if (m_aCategoriesFolder == null)
	{
	  // Create dummy folder
	  WalletFolderInfo aInfo = new WalletFolderInfo();
	  // Placeholder folder with no stored table; it is created once and kept for later calls.
	  aInfo.Name = Txt.Get(2131558483);
	  aInfo.IconName = "Categories.ico";
	  aInfo.ObjectType = WalletObjectType.Links;
	  aInfo.OID = WalletModel.CATEGORIESFOLDEROID;
	  aInfo.ParentOID = WalletModel.INVALIDOID;

	  m_aCategoriesFolder = new WalletLinkFolder(this, aInfo);
	}

	if (m_aSubFile == null)
	{
	  ((Quatetec.KeychainWallet)this).LoadCategories();
	}

	return m_aCategoriesFolder;
  }

  /// <summary>
  /// Load the folders from the wallet archive
  /// </summary>
  private void _LoadFolders()
  {
	// A missing "_Folders" stream leaves the wallet without a root folder; read errors propagate
	// to the caller after the stream is closed.
	Stream aInput = OpenRead("_Folders");
	if (aInput == null)
	  return;

	// A folder table that cannot be read fails the open.
	try
	{
	  m_aFolders.Read(aInput);
	}
	finally
	{
	  aInput.Close();
	}

	// Look for root folder (OID 0)
	m_aRootFolder = m_aFolders.GetFolder(WalletModel.ROOTFOLDEROID);
	if (m_aRootFolder == null)
	  m_aRootFolder = _CreateRootFolder(Txt.Get("Wallet_RootFolderName"));

	// Remove history folder if present (old style .tor)
	WalletFolder aHistoryFolder = m_aFolders.GetFolder(WalletModel.HISTORYFOLDEROID);
	if (aHistoryFolder != null)
	{
	  // History now lives outside the archive, so a stored history folder is dropped from the
	  // table.
	  m_aFolders.Delete(aHistoryFolder);
	}
  }

  /// <summary>
  /// Save the folders to the wallet archive
  /// </summary>
  private void _SaveFolders()
  {
	// The whole folder table is rewritten each time, into an entry created encrypted if it is new.
	Stream aOutput = OpenWrite("_Folders", true);
	try
	{
	  m_aFolders.Write(aOutput);
	}
	finally
	{
	  aOutput.Close();
	}
  }


  /// <summary>
  /// A missing history file leaves the history folder empty; any exception is swallowed, so a
  /// damaged file yields whatever LoadTable managed to read.
  /// </summary>
  private void _LoadHistory()
  {
	try
	{
	  if (File.Exists(m_sHistoryFilePath))
	  {
		using (Stream aInput = File.OpenRead(m_sHistoryFilePath))
		{
		  m_aHistoryFolder.LoadTable(aInput, true);
		}
	  }
	}
	catch (Exception) { }
  }

  private void _SaveHistory()
  {
	try
	{
	  // File.Create replaces any existing history file; failures are swallowed, so history can be
	  // lost without notice.
	  using (Stream aOutput = File.Create(m_sHistoryFilePath))
	  {
		m_aHistoryFolder.SaveTable(aOutput);
	  }
	}
	catch (Exception) { }
  }


  /// <summary>
  /// Load all schema references with folders referring to these schemas
  /// </summary>
  private WalletSchema[] _GetAllSchemas()
  {
	// Loads every schema a folder refers to into the cache, then returns all cached schemas,
	// including any added by SaveSchema; the result is not sorted.
	foreach (WalletFolder aFolder in m_aFolders)
	{
	  string sSchemaGUID = aFolder.SchemaGUID;
	  if (sSchemaGUID != null && sSchemaGUID != "")
		_GetSchema(sSchemaGUID);
	}

	WalletSchema[] aSchemas = new WalletSchema[m_vaSchemas.Count];
	m_vaSchemas.Values.CopyTo(aSchemas, 0);

	return aSchemas;
  }

  private WalletSchema _GetSchema(string sSchemaGUID)
  {
	// Loaded schemas are cached, but a failed load is not, so it is tried again on the next
	// request.
	WalletSchema aSchema = (WalletSchema)m_vaSchemas[sSchemaGUID];
	if (aSchema == null)
	{
	  aSchema = _LoadSchema(sSchemaGUID);
	  if (aSchema != null)
		m_vaSchemas[sSchemaGUID] = aSchema;
	}

	return aSchema;
  }

  private WalletSchema _LoadSchema(string sSchemaGUID)
  {
	Stream aInput = OpenRead(sSchemaGUID);
	if (aInput == null)
	  return null;

	XmlTextReader aReader = new XmlTextReader(aInput);
	// With no resolver the reader does not fetch external entities or DTDs named in the stream.
	aReader.XmlResolver = null;
	WalletSchema aSchema = new WalletSchema();

	try
	{
	  // A parse error returns null; the reader and stream are closed either way.
	  aSchema.ReadXml(aReader);
	}
	catch (Exception)
	{
	  aSchema = null;
	}

	aReader.Close();
	aInput.Close();

	return aSchema;
  }

  /// <summary>
  /// Writes the doctype, head with title, charset meta and inline CSS, then opens the body and
  /// writes the heading, wallet file name and export time; the body stays open for the exported
  /// content.
  /// </summary>
  private void _WriteHTMLProlog(TextWriter aWriter)
  {
	aWriter.Write("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">");
	aWriter.Write("<html><head>");

	// Titel
	aWriter.Write("<title>");
	// Names are HTML-encoded, so markup characters in a folder or file name show as typed.
	aWriter.Write(WebUtility.HtmlEncode(m_aRootFolder.Name));
	aWriter.Write("</title>");

	// Charset
	aWriter.Write("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");

	#region CSS

	aWriter.Write("<style type=\"text/css\">");
	aWriter.Write("body");
	aWriter.Write("{");
	aWriter.Write("color: #404040;");
	aWriter.Write("background: #FFFFFF;");
	aWriter.Write("font-family: \"Trebuchet MS\", \"Tahoma\", \"Arial\", \"Helvetica\";");
	aWriter.Write("font-size: small;");
	aWriter.Write("margin-left: 16px;");
	aWriter.Write("margin-top: 16px;");
	aWriter.Write("margin-right: 16px;");
	aWriter.Write("margin-bottom: 16px;");
	aWriter.Write("}");

	aWriter.Write("h1");
	aWriter.Write("{");
	aWriter.Write("font-size: large;");
	aWriter.Write("font-weight: bold;");
	aWriter.Write("margin-top: 18pt;");
	aWriter.Write("margin-bottom: 2pt;");
	aWriter.Write("}");

	aWriter.Write("h2");
	aWriter.Write("{");
	aWriter.Write("background: #E6ECF2;");
	aWriter.Write("font-size: medium;");
	aWriter.Write("font-weight: bold;");
	aWriter.Write("margin-top: 18pt;");
	aWriter.Write("margin-bottom: 0pt;");
	aWriter.Write("padding-left: 6pt;");
	aWriter.Write("padding-right: 6pt;");
	aWriter.Write("padding-top: 2pt;");
	aWriter.Write("padding-bottom: 2pt;");
	aWriter.Write("}");

	aWriter.Write("a:link");
	aWriter.Write("{");
	aWriter.Write("color: #404040;");
	aWriter.Write("text-decoration: none;");
	aWriter.Write("}");

	aWriter.Write("a:hover");
	aWriter.Write("{");
	aWriter.Write("color: #2968A8;");
	aWriter.Write("text-decoration: underline;");
	aWriter.Write("}");

	aWriter.Write("a:visited");
	aWriter.Write("{");
	aWriter.Write("color: #404040;");
	aWriter.Write("text-decoration: none;");
	aWriter.Write("}");

	aWriter.Write("ul");
	aWriter.Write("{");
	aWriter.Write("margin-top: 6pt;");
	aWriter.Write("margin-bottom: 0pt;");
	aWriter.Write("margin-left: 6pt;");
	aWriter.Write("margin-right: 6pt;");
	aWriter.Write("padding-left: 6pt;");
	aWriter.Write("list-style-type: none;");
	aWriter.Write("}");

	aWriter.Write("li");
	aWriter.Write("{");
	aWriter.Write("color: #000000;");
	aWriter.Write("font-weight: bold;");
	aWriter.Write("}");

	aWriter.Write("table");
	aWriter.Write("{");
	aWriter.Write("margin-top: 6pt;");
	aWriter.Write("margin-bottom: 0pt;");
	aWriter.Write("margin-left: 12pt;");
	aWriter.Write("margin-right: 12pt;");
	aWriter.Write("padding: 6pt;");
	aWriter.Write("border: 1px solid #E0E0E0;");
	aWriter.Write("}");

	aWriter.Write("th");
	aWriter.Write("{");
	aWriter.Write("font-weight: normal;");
	aWriter.Write("text-align: left;");
	aWriter.Write("padding-left: 6pt;");
	aWriter.Write("padding-right: 6pt;");
	aWriter.Write("}");

	aWriter.Write("td");
	aWriter.Write("{");
	aWriter.Write("color: #000000;");
	aWriter.Write("font-weight: bold;");
	aWriter.Write("text-align: left;");
	aWriter.Write("padding-left: 6pt;");
	aWriter.Write("padding-right: 6pt;");
	aWriter.Write("vertical-align: top;");
	aWriter.Write("}");

	// Cells with the password class are shown in a dark red.
	aWriter.Write("td.password");
	aWriter.Write("{");
	aWriter.Write("color: #800000;");
	aWriter.Write("}");

	aWriter.Write("@media screen");
	aWriter.Write("{");
	aWriter.Write(".parent");
	aWriter.Write("{");
	aWriter.Write("font-size: x-small;");
	aWriter.Write("font-weigth: normal;");
	aWriter.Write("margin-top: 0pt;");
	aWriter.Write("margin-bottom: 0pt;");
	aWriter.Write("}");
	aWriter.Write("}");

	// In print the .parent elements are hidden; on screen they are shown in a small font.
	aWriter.Write("@media print");
	aWriter.Write("{");
	aWriter.Write(".parent");
	aWriter.Write("{");
	aWriter.Write("display: none;");
	aWriter.Write("}");
	aWriter.Write("}");

	aWriter.Write(".sub");
	aWriter.Write("{");
	aWriter.Write("font-size: x-small;");
	aWriter.Write("font-weigth: normal;");
	aWriter.Write("margin-top: 0pt;");
	aWriter.Write("margin-bottom: 0pt;");
	aWriter.Write("}");

	aWriter.Write(".notes");
	aWriter.Write("{");
	aWriter.Write("background: #FDFFE1;");
	aWriter.Write("font-weigth: normal;");
	aWriter.Write("margin-top: 6pt;");
	aWriter.Write("margin-bottom: 0pt;");
	aWriter.Write("margin-left: 12pt;");
	aWriter.Write("margin-right: 12pt;");
	aWriter.Write("padding: 6pt;");
	aWriter.Write("border: 1px solid #E9EBC9;");
	aWriter.Write("}");

	aWriter.Write("</style>");

	#endregion

	aWriter.Write("</head>");
	aWriter.Write("<body>");

	// Titel
	aWriter.Write("<H1>");
	aWriter.Write(WebUtility.HtmlEncode(m_aRootFolder.Name));
	aWriter.Write("</H1>");

	// Wallet-Filename
	aWriter.Write("<div class=\"sub\">");
	// Reads m_aSubFile.Filename, so this needs a wallet with a SubFile.
	aWriter.Write("Wallet: " + WebUtility.HtmlEncode(m_aSubFile.Filename));
	aWriter.Write("</div>");

	// Export-Datum
	aWriter.Write("<div class=\"sub\">");
	// Local date and time in the current culture's short formats.
	aWriter.Write(System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString());
	aWriter.Write("</div>");
  }

  private void _WriteHTMLEpilog(TextWriter aWriter)
  {
	aWriter.Write("</body>");
	aWriter.Write("</html>");
  }


  #endregion

  #region Contents

  protected WalletModel m_aModel;
  private SubFile m_aSubFile;
  /// <summary>
  /// Created in the private constructor alongside the schema cache.
  /// </summary>
  protected Hashtable m_vaIcons;
  /// <summary>
  /// Cache of wallet-local schemas keyed by schema GUID, filled by _GetSchema and SaveSchema.
  /// </summary>
  protected Hashtable m_vaSchemas;

  protected WalletFolders m_aFolders;
  protected WalletFolder m_aRootFolder;
  private WalletLinkFolder m_aHistoryFolder;
  private string m_sHistoryFilePath;
  private WalletFolder m_aCategoriesFolder;
  private WalletLinkFolder m_aSearchFolder;
  private string m_sLastSearchPattern;

  /// <summary>
  /// Chunk size for the stream copies in SaveFile and LoadFile.
  /// </summary>
  private const int BUFSIZE = 65536;
  /// <summary>
  /// Most links the history folder keeps after each visit.
  /// </summary>
  private const int HISTORYFOLDER_CAPACITY = 20;
			
  #endregion
}

}
