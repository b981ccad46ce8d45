/*
 * Models wallet record folders, the records inside them, the schemas that define their columns,
 * and the label/value items shown when a record is previewed. A WalletSchema holds an ordered list
 * of WalletSchemaField entries and reads and writes itself as XML. Folders and records reach it
 * through GetSchema: the folder uses it to add CSV columns and to name new objects, and each
 * record uses it to build previews, copy values, match searches and import CSV values. CSV import
 * flows ImportTable → _ImportRecord → ImportCsv → _ImportColumnValue for every input row, and the
 * folder table is saved once at the end. SubHeader entries in a schema carry only a caption and
 * are never turned into CSV columns.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using Galvira.Csv;
using Galvira.Util;

namespace Galvira.BranoRel.Model
{
	/// <summary>
	/// Represents a generic item that should be shown when previewing a wallet item.
	/// </summary>
	public class WalletPreviewItem
	{
		public	WalletPreviewItem ()
		{
		}
		public	WalletPreviewItem ( string sLabel, string sValue )
		{
			m_sLabel = sLabel;
			m_sValue = sValue;
		}
		public	WalletPreviewItem ( string sLabel, string sValue, WalletFieldType nType )
		{
			m_sLabel = sLabel;
			m_sValue = sValue;
			m_nType = nType;
		}
		
		/// <summary>
		/// Label, Id and Value map a null backing field to an empty string, so readers such as
		/// ToHtmlTableRow and ToString never get null.
		/// </summary>
		public	string	Label { get{ return ((m_sLabel == null)?(string.Empty):m_sLabel); } set{ m_sLabel = value; } }
		public	string	Id { get{ return ((m_sId == null)?(string.Empty):m_sId); } set{ m_sId = value; } }
		public	string	Value { get{ return ((m_sValue == null)?(string.Empty):m_sValue); } set{ m_sValue = value; } }
		public	WalletFieldType Type { get{ return m_nType; } set{ m_nType = value; } }
		
		/// <summary>
		/// Returns the BranoRel item as an HTML table row string
		/// </summary>
		/// <returns>String containing the HTML.</returns>
		public	string	ToHtmlTableRow ()
		{
			// Builds a single row with the encoded label in a th cell and the encoded value in a
			// td cell. For example, Label "A&B" and Value "x<y" give
			// "<tr><th>A&amp;B</th><td>x&lt;y</td></tr>". A Password field still writes its value
			// in full; only the class attribute on the cell differs.
			StringBuilder	aStrBld = new StringBuilder ();
						
			aStrBld.Append ( "<tr><th>" );
			aStrBld.Append ( WebUtility.HtmlEncode ( Label ) );
			aStrBld.Append ( "</th>" );
			
			if ( m_nType == WalletFieldType.Password )
				aStrBld.Append ( "<td class=\"password\">" );
			else
				aStrBld.Append ( "<td>" );
							
			aStrBld.Append ( WebUtility.HtmlEncode ( Value ) );
			aStrBld.Append ( "</td></tr>" );
	
			return aStrBld.ToString ();
		}
		public override string ToString()
		{
			// Compact form such as "[Port=8080]"; unlike ToHtmlTableRow, nothing is encoded here.
			return "[" + Label + "=" + Value + "]";
		}

		private	string		m_sLabel;
		private	string		m_sValue;
		/// <summary>
		/// Left at the enum's zero value when the default or two-argument constructor is used.
		/// </summary>
		private	WalletFieldType m_nType;
		private	string		m_sId;
	}

	/// <summary>
	/// Represents a special folder in which WalletRecord's are stored. Physically corresponds to a table on disk.
	/// </summary>
	public class WalletRecordFolder : WalletFolder
	{
		/// <summary>
		/// Construct from a WalletFolderInfo from a wallet (opening an existing folder).
		/// </summary>
		/// <param name="aWallet">The parent wallet.</param>
		/// <param name="aFolderInfo">The opening WalletFolderInfo.</param>
		public WalletRecordFolder ( Wallet aWallet, WalletFolderInfo aFolderInfo ) :
			base ( aWallet, aFolderInfo )
		{
		}
		/// <summary>
		/// Construct from a WalletFolderInfo from a wallet (opening an existing folder).
		/// </summary>
		/// <param name="aWallet">The parent wallet.</param>
		/// <param name="aFolderRecord">The CSV record corresponding to the folder.</param>
		public WalletRecordFolder ( Wallet aWallet, CsvRecord aFolderRecord ) :
			base ( aWallet, aFolderRecord )
		{
		}

		//
		// Overrides
		//

		// base
		protected override void OnInitTableSchema ( CsvTable aCsvTable )
		{
			// Adds one CSV column per schema field, in schema order. SubHeader entries are
			// skipped. When no schema is found, this method adds no columns.
			WalletSchema	aSchema;
			IList			avSchemaFields;
			
			aSchema = GetSchema ();
			if ( aSchema == null )
				return;
			
			avSchemaFields = aSchema.Fields;
			foreach ( WalletSchemaField aField in avSchemaFields )
			{
				if ( aField.Type != WalletFieldType.SubHeader )
					aCsvTable.AddColumn ( aField.ColName );
			}
		}

		// base
		protected override string OnGetDefaultObjectName () 
		{
			// A new object's default name is the schema's Name, which for keychain schemas is a
			// localized lookup. Without a schema, the base class decides the name.
			WalletSchema	aSchema = GetSchema ();
			if ( aSchema == null )
				return base.OnGetDefaultObjectName ();
			
			return aSchema.Name;
		}


		//
		// private operations
		//
		
		// base
		protected override WalletObject OnCreateObject()
		{
			// Every object this override makes is a WalletRecordObject bound to this folder;
			// _ImportRecord relies on that when it casts the result of CreateObject.
			return new WalletRecordObject ( this );
		}
		
		/// <summary>
		/// Export this WalletRecordFolder to an external CSV table.
		/// </summary>
		/// <param name="aCsvWriter">An open CsvWriter to receive the exported data.</param>
		/// <returns>The number of records exported.</returns>
		public	int	ExportTable ( CsvWriter aCsvWriter )
		{
			// Writes the header once, before any record, then writes one CSV record per entry of
			// Objects in their enumeration order. The return value is the object count.
			WalletObjects		aObjects;
			
			aObjects = Objects;
			if ( aObjects != null )
			{
				CsvTable	aCsvTable;
				
				aCsvTable = GetCsvTable ();
				aCsvTable.WriteHeader ( aCsvWriter );
				
				foreach ( WalletObject aRecord in aObjects )
				{
					aRecord.WriteRecord ( aCsvWriter );
				}
			}
			
			return aObjects.Count;
		}
		
		/// <summary>
		/// Import an external CSV table into this WalletRecordFolder.
		/// </summary>
		/// <param name="aCsvTable">The CsvTable from which to import. Note that this need not include an entire schema.</param>
		/// <param name="aCsvReader">The CsvReader from which the table data should be read. Should be open and ready to read records following the table header.</param>
		/// <param name="aMapping">An optional hash which specifies how the CSV record columns should be mapped to WalletRecord fields.
		/// The Keys of the hash are the field ColName's and the Values are the Integer column indexes from the input CSV table.
		/// If passed as null, identity mapping will be used instead.</param>
		/// <returns>The number of records imported.</returns>
		public	int	ImportTable ( CsvTable aCsvTable, CsvReader aCsvReader, IDictionary aMapping )
		{
			// Reads rows until ReadRecord returns 0, building a fresh CsvRecord for each row
			// against aCsvTable so that column lookups by name resolve against the input header.
			// Every row read becomes a new object. SaveTable runs once after the loop rather than
			// per row. Three data rows give three new objects and a return of 3; an input with no
			// rows returns 0, but the table is still saved.
			int	iNumRecords = 0;
			while ( true )
			{
				CsvRecord	aCsvRecord;
				
				aCsvRecord = new CsvRecord ( aCsvTable );
				if ( aCsvReader.ReadRecord ( aCsvRecord ) == 0 )
					break;
				
				_ImportRecord ( aCsvRecord, aMapping );
				iNumRecords++;
			}
			
			SaveTable ();
			return iNumRecords;
		}
		
		/// <summary>
		/// Creates the object, fills its values from the CSV row, and only then inserts it into
		/// Objects. The caller, ImportTable, is responsible for saving.
		/// </summary>
		private	WalletRecordObject	_ImportRecord ( CsvRecord aCsvRecord, IDictionary aMapping )
		{
			WalletRecordObject	aRecord;
			
			aRecord = (WalletRecordObject) CreateObject ();
			aRecord.ImportCsv ( aCsvRecord, aMapping );
			Objects.InternalInsertObject ( aRecord );
			
			return aRecord;
		}
		
		/// <summary>
		/// Migrate the folder from one schema to another.
		/// </summary>
		/// <param name="aNewSchema">The new schema.</param>
		public	void	Migrate ( WalletSchema aNewSchema )
		{
			// Records and the table are rewritten before the wallet stores the new schema.
			this.InternalMigrate ( aNewSchema );
			this.Wallet.SaveSchema ( aNewSchema );
		}
		
		/// <summary>
		/// Internal version of Migrate, which does not save the given schema. 
		/// </summary>
		/// <param name="aNewSchema">The new schema</param>
		internal void 	InternalMigrate ( WalletSchema aNewSchema )
		{
			// MigrateRecord takes no argument, so the new GUID is set first and the records are
			// migrated only after the folder points at the new schema.
			SetSchemaGUID ( aNewSchema.SchemaGUID );
			foreach ( WalletRecordObject aRecord in this.Objects )
			{
				aRecord.MigrateRecord ();
			}
			// The folder icon becomes the schema's table icon. After that, the table is saved and
			// the wallet's folders are flushed, in that order.
			this.IconName = aNewSchema.TableIconName;
			SaveTable ();
			this.Wallet.FlushFolders ();
		}
	}

	/// <summary>
	/// Represents a record stored in a WalletFolder (i.e. a row in a table).
	/// </summary>
	public class WalletRecordObject : WalletObject
	{
		/// <summary>
		/// Internal, so records come from a folder (see OnCreateObject) and are always typed as
		/// Record objects.
		/// </summary>
		internal WalletRecordObject ( WalletRecordFolder aFolder ) : 
			base ( aFolder, WalletObjectType.Record )
		{
		}

		//
		// Overrides
		//

		public override	WalletPreviewItem[]	GetPreviewItems()
		{
			// Walks the schema fields in order and emits one item for each field that has a column
			// name, a non-empty value and a column name outside the excluded list. With no schema
			// it returns null rather than an empty array.
			WalletSchema	aSchema;
			ArrayList		aPreviewItems;

			aSchema = Folder.GetSchema ();
			if ( aSchema == null )
				return null;

			aPreviewItems = new ArrayList ( aSchema.Fields.Count );

			foreach ( WalletSchemaField aField in aSchema.Fields )
			{
				string	sValue;

				// SubHeader entries read from XML have only a caption and a null ColName, so this
				// test drops them from the preview.
				if ( aField.ColName == null || aField.ColName == "" )
					continue;
					
				sValue = this [ aField.ColName ];
				if ( sValue == null || sValue == "" )
					continue;
					
				// Only the first ten characters are parsed, as yyyy-MM-dd, and shown as a local
				// short date. A value shorter than ten characters makes Substring throw; the catch
				// absorbs this, so the raw text is shown. A failed parse also keeps the raw text.
				if ( aField.Type == WalletFieldType.Date )
				{
					try
					{
						DateTime	aDateTime;
						
						if ( DateTime.TryParseExact (
							sValue.Substring ( 0, 10 ),
							"yyyy-MM-dd",
							null,
							DateTimeStyles.AssumeLocal,
							out aDateTime ) )
						{
							sValue = aDateTime.ToShortDateString ();
						}
					}
					catch ( Exception )
					{
						// let it slip through as-is
					}
				}
				
				// Fields stored under these four column names are never previewed, even when they
				// hold a value.
				if ( Array.IndexOf (
						new String[] {"UsernameId", "PasswordId", "Autofill", "AutofillEnabled"},
						aField.ColName ) == -1 )
				{
					WalletPreviewItem	aItem = new WalletPreviewItem ();
					
					aItem.Label 	= aField.Caption;
					aItem.Value 	= sValue;
					aItem.Type		= aField.Type;
					// Id keeps the column name, while Label holds the caption, which for keychain
					// schemas is a localized lookup keyed by that column name.
					aItem.Id		= aField.ColName;
					
					aPreviewItems.Add ( aItem );
				}
			}
			
			// The typed ToArray returns an empty WalletPreviewItem array when no field qualifies.
			return (WalletPreviewItem[]) aPreviewItems.ToArray ( typeof ( WalletPreviewItem ) );
		}

		internal override void OnInitDefault()
		{
			WalletSchema	aSchema;
			
			aSchema = Folder.GetSchema ();
			if ( aSchema == null )
				return;
			
			// A new record takes the schema's record icon. With no schema, the icon is left as it
			// was.
			this.IconName = aSchema.RecordIconName;
		}
		
		/// <summary>
		/// Copies the value of every non-SubHeader schema column from aFromObject, reading it by
		/// the same column name. Only schema columns are copied here. It returns false with nothing
		/// copied when there is no schema, and true otherwise.
		/// </summary>
		internal override bool OnCopyHere ( WalletObject aFromObject )
		{
			WalletSchema			aSchema;
			IList					avSchemaFields;
			
			aSchema = Folder.GetSchema ();
			if ( aSchema == null )
				return false;
			
			avSchemaFields = aSchema.Fields;
			for ( int i = 0; i < avSchemaFields.Count; i++ )
			{
				WalletSchemaField	aField = (WalletSchemaField) avSchemaFields [ i ];
				String				sColName;
				
				if ( aField.Type == WalletFieldType.SubHeader )
					continue;
					
				sColName = aField.ColName;
				this [ sColName ] = aFromObject [ sColName ];
			}
			
			return true;
		}

		/// <summary>
		/// Returns true at the first non-SubHeader schema column whose value matches the pattern,
		/// so later columns are not checked. Columns outside the schema are not searched. With no
		/// schema there is never a match.
		/// </summary>
		internal override bool OnMatchSearchPattern ( string sSearchPattern )
		{
			WalletSchema			aSchema;
			IList					avSchemaFields;
			
			aSchema = Folder.GetSchema ();
			if ( aSchema == null )
				return false;
			
			avSchemaFields = aSchema.Fields;
			for ( int i = 0; i < avSchemaFields.Count; i++ )
			{
				WalletSchemaField	aField = (WalletSchemaField) avSchemaFields [ i ];
				
				if ( aField.Type == WalletFieldType.SubHeader )
					continue;
					
				if ( WalletModel.MatchSearchPattern ( this [ aField.ColName ], sSearchPattern ) == true )
					return true;
			}
			
			return false;
		}
		
		//
		// private operations
		//
		
		/// <summary>
		/// Import a record from an external CSV table.
		/// </summary>
		/// <param name="aCsvRecord">The CsvRecord from which to import data.</param>
		/// <param name="aMapping">An optional hash which specifies how the CSV record columns should be mapped to WalletRecord fields.
		/// The Keys of the hash are the field ColName's and the Values are the Integer column indexes from the input CSV table.
		/// If passed as null, identity mapping will be used instead.</param>
		internal void ImportCsv ( CsvRecord aCsvRecord, IDictionary aMapping )
		{
			// Icon, name and notes are imported first and do not depend on the schema, so a folder
			// without a schema still receives those three. Schema fields with an empty ColName,
			// such as SubHeaders, are skipped.
			WalletSchema			aSchema;
			IList					avSchemaFields;

			_ImportColumnValue ( COLNAME_ICONNAME, aCsvRecord, aMapping );
			_ImportColumnValue ( COLNAME_NAME, aCsvRecord, aMapping );
			_ImportColumnValue ( COLNAME_NOTES, aCsvRecord, aMapping );
			
			aSchema = Folder.GetSchema ();
			if ( aSchema == null )
				return;

			avSchemaFields = aSchema.Fields;
			foreach ( WalletSchemaField aSchemaField in avSchemaFields )
			{
				String	sColName;
				
				sColName = aSchemaField.ColName;
				if ( sColName == null || sColName == "" )
					continue;
					
				_ImportColumnValue ( sColName, aCsvRecord, aMapping );
			}
		}
		
		/// <summary>
		/// Without a mapping, the value is looked up by column name in the CSV record. With a
		/// mapping, the entry for sColName must be a boxed int, as the cast requires. For example,
		/// with mapping {"Url": 2} and a five-value record, the value comes from index 2. A missing
		/// key becomes -1, and an index of 5 or more is out of range; either way the column is left
		/// unset.
		/// </summary>
		private	void	_ImportColumnValue ( string sColName, CsvRecord aCsvRecord, IDictionary aMapping )
		{
			String	sValue = null;
			
			if ( aMapping == null )
			{
				sValue = aCsvRecord [ sColName ];
			}
			else
			{
				Int32	nColIndex;
				
				nColIndex = ( aMapping [ sColName ] != null )? ((int) aMapping [ sColName ]): -1;
				
				if ( nColIndex >= 0 && nColIndex < aCsvRecord.NumValues )
					sValue = aCsvRecord [ nColIndex ];
			}

			// A null result leaves the record's current value untouched, but an empty string from
			// the CSV does overwrite it.
			if ( sValue != null )
				this [ sColName ] = sValue;
		}
	}
	
	/// <summary>
	/// Represents the schema of a record table in the wallet.
	/// </summary>
	public class WalletSchema : ICloneable
	{
		/// <summary>
		/// Each new schema gets a fresh GUID. Load uses this constructor, and ReadXml then replaces
		/// the GUID with the stored one.
		/// </summary>
		public	WalletSchema ()
		{
			m_sSchemaGUID = WalletModel.GenerateGUID ();
			m_vaFields = new ArrayList ();
		}
		internal WalletSchema ( string sSchemaGUID )
		{
			m_sSchemaGUID = sSchemaGUID;
			m_vaFields = new ArrayList ();
		}
		
		/// <summary>
		/// The field list is deep-copied one Clone per field, so edits to the clone's fields leave
		/// this schema's fields unchanged. The cloned fields' m_aSchema still refers to this
		/// schema, because field cloning is memberwise.
		/// </summary>
		public	object	Clone ()
		{
			WalletSchema	aClone;
			
			aClone = (WalletSchema) this.MemberwiseClone ();
			aClone.m_vaFields = new ArrayList ();
			
			foreach ( WalletSchemaField aField in m_vaFields )
			{
				aClone.m_vaFields.Add ( aField.Clone () );
			}
			
			return aClone;
		}
		public	WalletSchema	Copy ()
		{
			WalletSchema	aCopy;
			
			aCopy = (WalletSchema) this.Clone ();
			// A copy gets a fresh GUID and loses its preset name and file name, so it is never
			// taken for (or saved over) the schema it came from. Clone keeps all three.
			aCopy.m_sSchemaGUID = WalletModel.GenerateGUID ();
			aCopy.m_sPresetName = null;
			aCopy.m_sFileName = null;
			return aCopy;
		}
		/// <summary>
		/// Resets names, description, icons and fields. It keeps the GUID, the external column
		/// names and the keychain flag.
		/// </summary>
		public	void	Clear ()
		{
			m_sFileName = null;
			m_sName = null;
			m_sPresetName = null;
			m_sDescription = null;
			m_sTableIconName = null;
			m_sRecordIconName = null;

			m_vaFields.Clear();
		}
		
		public string		SchemaGUID { get{ return m_sSchemaGUID; } set{ m_sSchemaGUID = value; } }
		public string		FileName { get{ return m_sFileName; } }
		/// <summary>
		/// True whenever a file path is set, that is, after Load, SaveAs, or before Delete.
		/// </summary>
		public bool			UserSchema { get{ return (m_sFileName != null); } }
		// Keychain: Name is localized
		public string		Name { get{ return (IsKeychainSchema ? Text.Get ( "SchemaEntrytypename__" + m_sName ) : m_sName ); } set{ m_sName = value; } }
		/// <summary>
		/// Stored name without the keychain lookup. WriteXml and GetFolderInfo also use this raw
		/// value.
		/// </summary>
		public string		RawName { get{ return m_sName; } }
		// Keychain: PresetName is localized
		public string		PresetName { get{ return (IsKeychainSchema ? Text.Get ( "SchemaFoldername__" + m_sName) : m_sPresetName); } }
		public string		Description { get{ return m_sDescription; } set{ m_sDescription = value; } }
		/// <summary>
		/// These two have no setter and are filled only by ReadXml.
		/// </summary>
		public string		ExternalNameColumn { get{ return m_sExternalNameColumn; } }
		public string		ExternalNotesColumn { get{ return m_sExternalNotesColumn; } }
		public string		TableIconName { get{ return m_sTableIconName; } set{ m_sTableIconName = value; } }
		public string		RecordIconName { get{ return m_sRecordIconName; } set{ m_sRecordIconName = value; } }
		
		public IList Fields 
		{ 
			get
			{
				// Returns the live list, so adding or removing entries through it changes this
				// schema directly.
				return m_vaFields;
			}
		}

		/// <summary>
		/// Linear scan returning the first field whose ColName equals sColName under ordinal,
		/// case-sensitive comparison, or null if there is none.
		/// </summary>
		public	WalletSchemaField	FindField ( string sColName )
		{
			foreach ( WalletSchemaField aSchemaField in m_vaFields )
			{
				if ( aSchemaField.ColName == sColName )
					return aSchemaField;
			}
			
			return null;
		}
		
		public	bool	IsKeychainSchema { get { return m_fIsKeychainSchema; } }
		/// <summary>
		/// Describes a table folder for this schema, using the raw name rather than the localized
		/// one.
		/// </summary>
		public	WalletFolderInfo	GetFolderInfo ()
		{
			WalletFolderInfo	aFolderInfo;
			
			aFolderInfo = new WalletFolderInfo ();
			aFolderInfo.Name = m_sName;
			aFolderInfo.IconName = m_sTableIconName;
			aFolderInfo.ObjectType = WalletObjectType.Table;
			aFolderInfo.SchemaGUID = m_sSchemaGUID;
			aFolderInfo.UserSchema = UserSchema;
			
			return aFolderInfo;
		}
		
		/// <summary>
		/// The file name is set first, so a loaded schema always counts as a user schema. A null
		/// XmlResolver keeps external resources referenced by the document from being fetched.
		/// Dropping whitespace nodes matters because ReadXml reads elements strictly one after
		/// another. MoveToContent skips past the XML declaration to the root element.
		/// </summary>
		public	static WalletSchema Load ( string sFileName )
		{
			WalletSchema		aSchema = new WalletSchema ();

			aSchema.m_sFileName = sFileName;
			using ( Stream aStream = File.OpenRead ( sFileName ) )
			{
				XmlTextReader	aXmlReader;
				
				aXmlReader = new XmlTextReader ( aStream );
				aXmlReader.XmlResolver = null;
				aXmlReader.WhitespaceHandling = WhitespaceHandling.None;
				
				aXmlReader.MoveToContent ();
				aSchema.ReadXml ( aXmlReader );
				aXmlReader.Close ();
			}
			
			return aSchema;
		}

		/// <summary>
		/// Does nothing for a schema that has never been bound to a file.
		/// </summary>
		public	void	Save ()
		{
			if ( m_sFileName == null )
				return;
			
			SaveCopyAs ( m_sFileName );
		}

		/// <summary>
		/// Rebinds the schema to sFileName before writing, so later Save calls go to that file.
		/// </summary>
		public	void	SaveAs ( string sFileName )
		{
			m_sFileName = sFileName;
			SaveCopyAs ( m_sFileName );
		}
		
		/// <summary>
		/// Writes to sFileName without changing the schema's own file name. File.Create overwrites
		/// any existing file. A null encoding makes XmlTextWriter write UTF-8.
		/// </summary>
		public	void	SaveCopyAs ( string sFileName )
		{
			using ( Stream aStream = File.Create ( sFileName ) )
			{
				XmlTextWriter aXmlWriter;
				
				aXmlWriter = new XmlTextWriter ( aStream, null );
				
				WriteXml ( aXmlWriter );
				aXmlWriter.Flush ();
				aXmlWriter.Close ();
			}
		}
		
		/// <summary>
		/// Clearing the file name makes UserSchema false and turns Save into a no-op.
		/// </summary>
		public	void	Delete ()
		{
			if ( m_sFileName == null )
				return;
				
			File.Delete ( m_sFileName );
			m_sFileName = null;
		}

		/// <summary>
		/// Elements must appear in a fixed order: GUID and Name are required and read by name, and
		/// ReadElementString throws if they are not next. The optional elements are recognized only
		/// in the order checked below.
		/// </summary>
		internal void ReadXml ( XmlReader aXmlReader )
		{
			aXmlReader.ReadStartElement ( "WalletSchema" );
			{
				m_sSchemaGUID = aXmlReader.ReadElementString ( "GUID" );
				if ( aXmlReader.IsStartElement ( "Preset" ) )
					aXmlReader.Skip ();
				m_sName = aXmlReader.ReadElementString ( "Name" );
				if ( aXmlReader.IsStartElement ( "PresetName" ) )
					m_sPresetName = aXmlReader.ReadElementString ();
				if ( aXmlReader.IsStartElement ( "PluralName" ) )
				{
					// Only for compatibility with old schemas, no longer used
					aXmlReader.Skip ();
				}
				if ( aXmlReader.IsStartElement ( "Description" ) )
					m_sDescription = aXmlReader.ReadElementString ();
				if ( aXmlReader.IsStartElement ( "ExternalNameColumn" ) )
					m_sExternalNameColumn = aXmlReader.ReadElementString ();
				if ( aXmlReader.IsStartElement ( "ExternalNotesColumn" ) )
					m_sExternalNotesColumn = aXmlReader.ReadElementString ();
				if ( aXmlReader.IsStartElement ( "TableIconName" ) )
					m_sTableIconName = aXmlReader.ReadElementString ();
				if ( aXmlReader.IsStartElement ( "RecordIconName" ) )
					m_sRecordIconName = aXmlReader.ReadElementString ();
				if ( aXmlReader.IsStartElement ( "IsKeychainSchema" ) )
					m_fIsKeychainSchema = aXmlReader.ReadElementContentAsBoolean ();

				// An empty <Fields/> element is skipped whole. Otherwise the element must be named
				// Fields and is read entry by entry.
				if ( aXmlReader.IsEmptyElement )
				{
					// Some schemas have no fields at all
					aXmlReader.Skip ();
				}
				else
				{
					aXmlReader.ReadStartElement ( "Fields" );
					{
						while ( true )
						{
							// SubHeader and Field entries may be interleaved and keep their
							// document order in the field list. Any other node ends the loop, and
							// the next read then expects </Fields>.
							if ( aXmlReader.IsStartElement ( "SubHeader" ) )
							{
								String				sCaption;
								WalletSchemaField	aField;
								
								// A SubHeader contains only a Caption, so its ColName stays null.
								aXmlReader.ReadStartElement ();
								sCaption = aXmlReader.ReadElementString ( "Caption" );
								aXmlReader.ReadEndElement ();
								
								aField = new WalletSchemaField ( this );
								aField.Type = WalletFieldType.SubHeader;
								aField.Caption = sCaption;
								m_vaFields.Add ( aField );
							}
							else if ( aXmlReader.IsStartElement ( "Field" ) )
							{
								WalletSchemaField	aField;
								
								aField = new WalletSchemaField ( this );
								aField.ReadXml ( aXmlReader );
								m_vaFields.Add ( aField );
							}
							else
							{
								break;
							}
						}
					}
					aXmlReader.ReadEndElement ();
				}
			}
			aXmlReader.ReadEndElement ();
		}
		
		internal void WriteXml ( XmlWriter aXmlWriter )
		{
			// Elements are written in the order ReadXml expects, and optional ones are written
			// only when set.
			aXmlWriter.WriteStartElement ( "WalletSchema" );
			{
				aXmlWriter.WriteElementString ( "GUID", m_sSchemaGUID );
				
				aXmlWriter.WriteElementString ( "Name", m_sName );
				if ( m_sDescription != null )
					aXmlWriter.WriteElementString ( "Description", m_sDescription );
				if ( m_sTableIconName != null )
					aXmlWriter.WriteElementString ( "TableIconName", m_sTableIconName );
				if ( m_sRecordIconName != null )
					aXmlWriter.WriteElementString ( "RecordIconName", m_sRecordIconName );
				
				// Fields is written even when the list is empty; the writer then emits <Fields />,
				// which ReadXml handles in its empty-element branch.
				aXmlWriter.WriteStartElement ( "Fields" );
				{
					foreach ( WalletSchemaField aField in m_vaFields )
					{
						if ( aField.Type == WalletFieldType.SubHeader )
						{
							aXmlWriter.WriteStartElement ( "SubHeader" );
							aXmlWriter.WriteElementString ( "Caption", aField.Caption );
							aXmlWriter.WriteEndElement ();
						}
						else
						{
							aField.WriteXml ( aXmlWriter );
						}
					}
				}
				aXmlWriter.WriteEndElement ();
			}
			aXmlWriter.WriteEndElement ();
		}
		
		public	override string ToString()
		{
			return Name;
		}

		private string		m_sSchemaGUID;
		private string		m_sFileName;
		private string		m_sName;
		private string		m_sPresetName;
		private string		m_sDescription;
		private string		m_sExternalNameColumn;
		private string		m_sExternalNotesColumn;
		private string		m_sTableIconName;
		private string		m_sRecordIconName;
		private ArrayList	m_vaFields;
		private	bool		m_fIsKeychainSchema;
	}
	
	/// <summary>
	/// One column definition inside a WalletSchema, holding a back-reference to its schema that the
	/// Caption getter uses.
	/// </summary>
	public class WalletSchemaField : ICloneable
	{
		/// <summary>
		/// Defaults to true, so a Field element with no Visible entry is treated as visible.
		/// </summary>
		private	bool			m_fVisible = true;
		/// <summary>
		/// Serves both as the default MaxLength and as the value WriteXml leaves out.
		/// </summary>
		public const int		DEFAULTMAXLENGTH = 2048;

		public	WalletSchemaField ( WalletSchema aSchema )
		{
			m_nMaxLength = DEFAULTMAXLENGTH; // Backward compatibility with old schema without MaxLength
			m_aSchema = aSchema;
		}
		public	object	Clone ()
		{
			WalletSchemaField	aClone;
			
			// The choice list is copied so the clone can change its choices independently. The
			// schema reference is shared with the original.
			aClone = (WalletSchemaField) this.MemberwiseClone ();
			if ( m_vsChoices != null )
			{
				aClone.m_vsChoices = (ArrayList) m_vsChoices.Clone ();
			}
			
			return aClone;
		}
	
		public string			ColName { get{ return m_sColName; } set{ m_sColName = value; } }
		/// <summary>
		/// Keychain schemas look the caption up by ColName. The setter still stores m_sCaption,
		/// which WriteXml writes as is.
		/// </summary>
		public string			Caption { get{ return m_aSchema.IsKeychainSchema ? Text.Get ( "SchemaFieldname__" + ColName ) : m_sCaption; } set{ m_sCaption = value; } }
		public string			Description { get{ return m_sDescription; } set{ m_sDescription = value; } }
		public WalletFieldType	Type { get{ return m_nType; } set{ m_nType = value; } }

		public bool				Mandatory { get{ return m_fMandatory; } set{ m_fMandatory = value; } }
		public bool				Visible { get{ return m_fVisible; } set{ m_fVisible = value; } }
		public int				MinLength { get{ return m_nMinLength; } set{ m_nMinLength = value; } }
		public int				MaxLength { get{ return m_nMaxLength; } set{ m_nMaxLength = value; } }
		public int				MaxDecimalPlaces { get{ return m_nMaxDecimalPlaces; } set{ m_nMaxDecimalPlaces = value; } }
		public	WalletFieldCase	Case { get{ return m_nCase; } set{ m_nCase = value; } }

		public string			Charset { get{ return m_sCharset; } set{ m_sCharset = value; } }

		public string[]			Choices 
		{
			get
			{
				// Builds a new array on every call and never returns null.
				if ( m_vsChoices != null )
					return (string[]) m_vsChoices.ToArray ( typeof ( string ) );
				
				return new string [0];
			}
		}

		/// <summary>
		/// Clear all choices.
		/// </summary>
		public	void	ClearChoices ()
		{
			// A field that has never had a choice added has no list, so this does nothing for it.
			if ( m_vsChoices != null )
				m_vsChoices.Clear ();
		}
		
		/// <summary>
		/// Add a choice to the end of the list of choices.
		/// </summary>
		/// <param name="sChoice">The value of the choice.</param>
		public	void	AddChoice ( String sChoice )
		{
			// The list is created on first use. Duplicate choices are kept.
			if ( m_vsChoices == null )
				m_vsChoices = new ArrayList ();
			
			m_vsChoices.Add( sChoice );
		}
		
		// WalletSchema
		
		internal void ReadXml ( XmlReader aXmlReader )
		{
			// ColName, Caption and Type are required, in that order. The optional elements that
			// follow are read only for the types that use them.
			aXmlReader.ReadStartElement ( "Field" );
			{
				m_sColName = aXmlReader.ReadElementString ( "ColName" );
				m_sCaption = aXmlReader.ReadElementString ( "Caption" );
				// An unknown or missing type string falls back to Text.
				m_nType = _ParseType ( aXmlReader.ReadElementString ( "Type" ) );

				if ( aXmlReader.IsStartElement ( "Description" ) )
					m_sDescription = aXmlReader.ReadElementString ();

				if ( aXmlReader.IsStartElement ( "Mandatory" ) )
					m_fMandatory = XmlConvert.ToBoolean ( aXmlReader.ReadElementString () );
				if ( aXmlReader.IsStartElement ( "Visible" ) )
					m_fVisible = XmlConvert.ToBoolean ( aXmlReader.ReadElementString () );
				
				// Lengths apply to nine types. For Choice, Date and SubHeader the constructor
				// values stay: MinLength 0 and MaxLength DEFAULTMAXLENGTH.
				if ( m_nType == WalletFieldType.Text ||
					 m_nType == WalletFieldType.Password ||
					 m_nType == WalletFieldType.Number ||
					 m_nType == WalletFieldType.Decimal ||
					 m_nType == WalletFieldType.Token ||
					 m_nType == WalletFieldType.Multiline ||
					 m_nType == WalletFieldType.URL ||
				     m_nType == WalletFieldType.EMail ||
				     m_nType == WalletFieldType.Phone)
				{
					m_nMinLength = 0;
					m_nMaxLength = DEFAULTMAXLENGTH;
					if ( aXmlReader.IsStartElement ( "MinLength" ) )
						m_nMinLength = XmlConvert.ToInt32 ( aXmlReader.ReadElementString () );
					if ( aXmlReader.IsStartElement ( "MaxLength" ) )
						m_nMaxLength = XmlConvert.ToInt32 ( aXmlReader.ReadElementString () );
				}

				if ( m_nType == WalletFieldType.Decimal )
				{
					// Two decimal places is the default when MaxDecimalPlaces is absent.
					m_nMaxDecimalPlaces = 2;
					if ( aXmlReader.IsStartElement ( "MaxDecimalPlaces" ) )
						m_nMaxDecimalPlaces = XmlConvert.ToInt32 ( aXmlReader.ReadElementString () );
				}
	
				if ( m_nType == WalletFieldType.Text || 
					 m_nType == WalletFieldType.Password ||
					 m_nType == WalletFieldType.Token ||
					 m_nType == WalletFieldType.Multiline ||
					 m_nType == WalletFieldType.URL ||
					 m_nType == WalletFieldType.EMail ||
					 m_nType == WalletFieldType.Phone)
				{
					if ( aXmlReader.IsStartElement ( "Charset" ) )
						m_sCharset = aXmlReader.ReadElementString ();
				}
				
				if ( m_nType == WalletFieldType.Text ||
					 m_nType == WalletFieldType.Token ||
				     m_nType == WalletFieldType.Multiline )
				{
					if ( aXmlReader.IsStartElement ( "Case" ) )
						m_nCase = _ParseCase ( aXmlReader.ReadElementString () );
				}
				
				if ( m_nType == WalletFieldType.Choice )
				{
					// A Choice field always gets a list, even with zero choices, and values keep
					// their document order.
					m_vsChoices = new ArrayList ();
					
					aXmlReader.ReadStartElement ( "Choices" );
					{
						while ( aXmlReader.IsStartElement ( "Choice" ) )
						{
							m_vsChoices.Add ( aXmlReader.ReadElementString () );
						}
					}
					aXmlReader.ReadEndElement ();
				}
			}
			aXmlReader.ReadEndElement ();
		}
		
		internal void WriteXml ( XmlWriter aXmlWriter )
		{
			// Mandatory and Visible are always written, while the other optional values are
			// written only when they differ from their defaults.
			aXmlWriter.WriteStartElement ( "Field" );
			{
				aXmlWriter.WriteElementString ( "ColName", m_sColName );
				aXmlWriter.WriteElementString ( "Caption", m_sCaption ); 
				aXmlWriter.WriteElementString ( "Type", _GetTypeString ( m_nType ) );
				if ( m_sDescription != null )
					aXmlWriter.WriteElementString ( "Description", m_sDescription );
	
				aXmlWriter.WriteElementString ( "Mandatory", XmlConvert.ToString ( m_fMandatory ) );
				aXmlWriter.WriteElementString ( "Visible", XmlConvert.ToString ( m_fVisible ) );
				
				// Lengths are written for the same types that ReadXml reads them for.
				if ( m_nType == WalletFieldType.Text ||
					 m_nType == WalletFieldType.Password ||
					 m_nType == WalletFieldType.Number ||
					 m_nType == WalletFieldType.Decimal ||
					 m_nType == WalletFieldType.Token ||
					 m_nType == WalletFieldType.Multiline ||
					 m_nType == WalletFieldType.URL ||
					 m_nType == WalletFieldType.EMail ||
					 m_nType == WalletFieldType.Phone)
				{
					// For example, MinLength 0 and MaxLength 2048 are both left out and restored
					// by ReadXml, whereas a MaxLength of 64 is written.
					if ( m_nMinLength != 0 )
						aXmlWriter.WriteElementString ( "MinLength", XmlConvert.ToString ( m_nMinLength ) );
					if ( m_nMaxLength != DEFAULTMAXLENGTH )
						aXmlWriter.WriteElementString ( "MaxLength", XmlConvert.ToString ( m_nMaxLength ) );
				}
				
				// Two places are left out and read back as 2; four places are written.
				if ( m_nType == WalletFieldType.Decimal && m_nMaxDecimalPlaces != 2 )
					aXmlWriter.WriteElementString ( "MaxDecimalPlaces", XmlConvert.ToString ( m_nMaxDecimalPlaces ) );

				if ( m_nType == WalletFieldType.Text || 
					 m_nType == WalletFieldType.Password ||
					 m_nType == WalletFieldType.Token ||
					 m_nType == WalletFieldType.Multiline ||
					 m_nType == WalletFieldType.URL ||
					 m_nType == WalletFieldType.EMail ||
					 m_nType == WalletFieldType.Phone)
				{
					if ( m_sCharset != null )
						aXmlWriter.WriteElementString ( "Charset", m_sCharset );
				}
				
				if ( m_nType == WalletFieldType.Text ||
					 m_nType == WalletFieldType.Token ||
					 m_nType == WalletFieldType.Multiline )
				{
					if ( m_nCase != WalletFieldCase.Normal )
						aXmlWriter.WriteElementString ( "Case", _GetCaseString ( m_nCase ) );
				}
				
				if ( m_nType == WalletFieldType.Choice )
				{
					aXmlWriter.WriteStartElement ( "Choices" );
					// Choices is empty for a new Choice field with no choices added; the full end
					// tag keeps such an empty list readable by ReadXml.
					foreach ( String sChoice in Choices )
					{
						aXmlWriter.WriteElementString ( "Choice", sChoice );
					}
					aXmlWriter.WriteFullEndElement ();
				}
			}
			aXmlWriter.WriteEndElement ();
		}
		
		// Helpers
		
		static private WalletFieldType _ParseType ( string sType )
		{
			// Matching is exact and case-sensitive, so "email" or a null string becomes Text.
			switch ( sType )
			{
				case "Text":
					return WalletFieldType.Text;
				case "Password":
					return WalletFieldType.Password;
				case "Number":
					return WalletFieldType.Number;
				case "Decimal":
					return WalletFieldType.Decimal;
				case "Choice":
					return WalletFieldType.Choice;
				case "Date":
					return WalletFieldType.Date;
				case "SubHeader":
					return WalletFieldType.SubHeader;
				case "Token":
					return WalletFieldType.Token;
				case "Multiline":
					return WalletFieldType.Multiline;
				case "URL":
					return WalletFieldType.URL;
				case "Phone":
					return WalletFieldType.Phone;
				case "EMail":
					return WalletFieldType.EMail;
				default:
					return WalletFieldType.Text;
			}
		}
		static private string _GetTypeString ( WalletFieldType nType )
		{
			// Any enum value not listed here is written as "Text".
			switch ( nType )
			{
				case WalletFieldType.Text:
					return "Text";
				case WalletFieldType.Password:
					return "Password";
				case WalletFieldType.Number:
					return "Number";
				case WalletFieldType.Decimal:
					return "Decimal";
				case WalletFieldType.Choice:
					return "Choice";
				case WalletFieldType.Date:
					return "Date";
				case WalletFieldType.SubHeader:
					return "SubHeader";
				case WalletFieldType.Token:
					return "Token";
				case WalletFieldType.Multiline:
					return "Multiline";
				case WalletFieldType.URL:
					return "URL";
				case WalletFieldType.Phone:
					return "Phone";
				case WalletFieldType.EMail:
					return "EMail";
				default:
					return "Text";
			}
		}
		
		static private WalletFieldCase _ParseCase ( string sCase )
		{
			// Unknown or differently cased names become Normal.
			switch ( sCase )
			{
				case "Normal":
					return WalletFieldCase.Normal;
				case "UpperCase":
					return WalletFieldCase.UpperCase;
				case "LowerCase":
					return WalletFieldCase.LowerCase;
				case "TitleCase":
					return WalletFieldCase.TitleCase;
				case "SentenceCase":
					return WalletFieldCase.SentenceCase;
				default:
					return WalletFieldCase.Normal;
			}
		}
		static private string _GetCaseString ( WalletFieldCase nCase )
		{
			// Any value not listed here is written as "Normal".
			switch ( nCase )
			{
				case WalletFieldCase.Normal:
					return "Normal";
				case WalletFieldCase.UpperCase:
					return "UpperCase";
				case WalletFieldCase.LowerCase:
					return "LowerCase";
				case WalletFieldCase.TitleCase:
					return "TitleCase";
				case WalletFieldCase.SentenceCase:
					return "SentenceCase";
				default:
					return "Normal";
			}
		}

		private string			m_sColName;
		private string			m_sCaption;
		private string			m_sDescription;
		private	WalletFieldType	m_nType;
		private bool			m_fMandatory;
		private	int				m_nMinLength;
		private	int				m_nMaxLength;
		private	int				m_nMaxDecimalPlaces;
		private	WalletFieldCase	m_nCase;
		private	string			m_sCharset;
		private	ArrayList		m_vsChoices;
		
		/// <summary>
		/// Owning schema, used by Caption to check whether this is a keychain schema.
		/// </summary>
		private WalletSchema	m_aSchema;
	}
}
