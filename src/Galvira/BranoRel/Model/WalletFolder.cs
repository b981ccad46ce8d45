/*
 * Models one folder of a wallet's folder tree, kept as a seven-value CSV record, and, for every
 * type except plain Folder, the table of wallet objects it holds in wallet storage under its table
 * GUID. Reading Objects creates the collection and fills it through LoadTable, which builds each
 * object with OnCreateObject, so subclasses decide what a folder holds. Move, copy and delete
 * change parent OIDs or object tables, save the affected table and call FlushFolders on the
 * wallet. WalletFolderFactory picks the folder class from the object type, using keychain variants
 * for a KeychainWallet. WalletFolderInfo carries the values for a folder about to be created and
 * lists the kinds a user can pick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Galvira;
using Galvira.AppBase;
using Galvira.Csv;
using Galvira.Util;
using Quatetec;
using static Quatetec.Encryption.Keychain;


namespace Galvira.BranoRel.Model
	{
	#region WalletFolder

	/// <summary>
	/// Plain Folder folders hold only subfolders; other types also own an object table loaded
	/// lazily from wallet storage.
	/// </summary>
	public class WalletFolder: IWalletObject
		{
		#region Fields

		protected Wallet			m_aWallet;
		/// <summary>
		/// Wallet-wide folder collection; parent links, dirty marking and subfolder lookups all go
		/// through it.
		/// </summary>
		protected WalletFolders		m_aFolders;
		protected int				m_nOID;
		/// <summary>
		/// WalletModel.INVALIDOID here means no parent; the record constructor forces this for the
		/// root and history folders.
		/// </summary>
		protected int				m_nParentOID;
		protected string			m_sName;
		protected string			m_sIconName;
		protected WalletObjectType	m_nObjectType;
		protected string			m_sSchemaGUID;
		/// <summary>
		/// Storage key of the object table; when null or empty, LoadTable, SaveTable and
		/// DeleteTable do nothing.
		/// </summary>
		protected string			m_sTableGUID;
		/// <summary>
		/// Column layout built on first GetCsvTable call and dropped by SetSchemaGUID.
		/// </summary>
		CsvTable					m_aCsvTable;
		/// <summary>
		/// Stays null until Objects is first read, and for Folder type it is never created.
		/// </summary>
		WalletObjects				m_aObjects;
		/// <summary>
		/// Filled by GetSchema on demand and cleared by SetSchemaGUID.
		/// </summary>
		WalletSchema				m_aSchema;

		/// <summary>
		/// Positions in a folder CSV record, shared by the record constructor, FillRecord and
		/// WalletFolderFactory; a record holds WALLETFOLDER_COUNT_VALUES (7) fields.
		/// </summary>
		internal const int WALLETFOLDER_INDEX_FOLDEROID				= 0;
		internal const int WALLETFOLDER_INDEX_PARENTFOLDEROID		= 1;
		internal const int WALLETFOLDER_INDEX_NAME					= 2;
		internal const int WALLETFOLDER_INDEX_ICONNAME				= 3;
		internal const int WALLETFOLDER_INDEX_OBJECTTYPE			= 4;
		internal const int WALLETFOLDER_INDEX_SCHEMAGUID			= 5;
		internal const int WALLETFOLDER_INDEX_TABLEGUID				= 6;
		internal const int WALLETFOLDER_COUNT_VALUES				= 7;

		/// <summary>
		/// OIDs of the root and of the link (meta) folders the wallet makes: most visited is the
		/// history, favorites the categories folder.
		/// </summary>
		public const int LINKSFOLDER_OID_ROOT				= WalletModel.ROOTFOLDEROID;
		public const int LINKSFOLDER_OID_MOSTVISITED		= WalletModel.HISTORYFOLDEROID;
		public const int LINKSFOLDER_OID_SEARCH				= WalletModel.SEARCHFOLDEROID;
		public const int LINKSFOLDER_OID_FAVORITES			= WalletModel.CATEGORIESFOLDEROID;

		#endregion

		#region Construction

		// Construction -----------------------------------------------------------
		internal WalletFolder(Wallet aWallet, WalletFolderInfo aFolderInfo)
			{
			m_aWallet			= aWallet;
			m_aFolders			= aWallet.Folders;
			m_sName				= aFolderInfo.Name;
			m_sIconName			= aFolderInfo.IconName;
			m_nObjectType		= aFolderInfo.ObjectType;
			m_sSchemaGUID		= aFolderInfo.SchemaGUID;
			m_nParentOID		= aFolderInfo.ParentOID;
			// A WalletFolderInfo keeps INVALIDOID by default, so a newly described folder gets a
			// freshly generated OID here.
			if (aFolderInfo.OID == WalletModel.INVALIDOID)
				m_nOID			= WalletModel.GenerateOID();
			else
				m_nOID			= aFolderInfo.OID;
			}

		// Protected constructor used for special folder creation
		protected WalletFolder()
			{
			}

		// Internal constructor used to load wallet folders
		internal WalletFolder(Wallet aWallet, CsvRecord aFolderRecord)
			{
			m_aWallet			= aWallet;
			m_aFolders			= aWallet.Folders;
			// int.Parse throws on a field that is not a number, so a damaged record fails here
			// rather than producing a folder.
			m_nOID				= int.Parse(aFolderRecord[WALLETFOLDER_INDEX_FOLDEROID]);
			m_nParentOID		= int.Parse(aFolderRecord[WALLETFOLDER_INDEX_PARENTFOLDEROID], CultureInfo.InvariantCulture);
			m_sName				= aFolderRecord[WALLETFOLDER_INDEX_NAME];
			m_sIconName			= aFolderRecord[WALLETFOLDER_INDEX_ICONNAME];
			m_nObjectType		= (WalletObjectType)int.Parse(aFolderRecord[WALLETFOLDER_INDEX_OBJECTTYPE]);
			m_sSchemaGUID		= aFolderRecord[WALLETFOLDER_INDEX_SCHEMAGUID];
			m_sTableGUID		= aFolderRecord[WALLETFOLDER_INDEX_TABLEGUID];
			// Whatever the record says, the root and history folders get no parent and a fixed
			// type, so GetParent returns null for them and _HaveAncestor stops at them.
			if (m_nOID == WalletModel.ROOTFOLDEROID)// Special System folder is always the root folder...
				{
				m_nParentOID = WalletModel.INVALIDOID;
				m_nObjectType = WalletObjectType.Folder;
				}
			if (m_nOID == WalletModel.HISTORYFOLDEROID)// Special history folder...
				{
				m_nParentOID = WalletModel.INVALIDOID;
				m_nObjectType = WalletObjectType.Links;
				}
			}

		#endregion

		#region Properties

		// Properties ----------------------------------------------- Properties -

		public Wallet Wallet
			{
			get { return m_aWallet; }
			}

		public int ParentOID
			{
			get { return m_nParentOID; }
			}


		public WalletFolder GetParent()
			{
			// A parent equal to the categories OID is looked up through the wallet instead of the
			// folder collection.
			if (m_nParentOID == WalletModel.INVALIDOID)
				return null;
			else if (m_nParentOID == WalletModel.CATEGORIESFOLDEROID)
				{
				return Wallet.GetFolder(WalletModel.CATEGORIESFOLDEROID);
				}
			return m_aFolders.GetFolder(m_nParentOID);
			}


		public string SchemaGUID
			{
				// Null comes back as an empty string, so the schema comparisons in CanMoveHere and
				// MoveHere treat null and empty alike.
				get { return (m_sSchemaGUID != null) ? m_sSchemaGUID: string.Empty; }
			}

		public WalletSchema GetSchema()
			{
			// A null or empty GUID returns null on every call and caches nothing; a found schema
			// is reused until SetSchemaGUID clears it.
			if (m_aSchema == null && m_sSchemaGUID != null && m_sSchemaGUID != "")
				m_aSchema = m_aWallet.GetSchema(m_sSchemaGUID);
			return m_aSchema;
			}

		public string TableGUID
			{
			get { return m_sTableGUID; }
			}


		public WalletObjects Objects
			{
			get
				{
				if (m_nObjectType == WalletObjectType.Folder)
					return null;

				if (m_aObjects == null)
					{
					// The field is assigned before LoadTable runs, because loading inserts through
					// Objects again; that nested read must get this collection rather than start a
					// second load.
					m_aObjects = new WalletObjects(this);
					LoadTable();
					}
				return m_aObjects;
				}
			}


		public int Count
			{
			get
				{
				int c = 0;

				// Reading Count also loads the object table if it has not been loaded yet.
				WalletFolder[] aSubFolders = GetAllSubFolders(false);
				if (aSubFolders != null)
					c += aSubFolders.Length;

				WalletObjects aObjects = Objects;
				if (aObjects != null)
					c += aObjects.Count;

				return c;
				}
			}

		public IWalletObject GetIObject(int nOID)
			{
			// Subfolders are searched before objects, so when both match the folder wins.
			IWalletObject aIFound = GetSubFolder(nOID);
			if (aIFound == null && Objects != null)
				aIFound = Objects.GetObject(nOID);
			return aIFound;
			}

		public WalletFolder GetSubFolder(int nOID)
			{
			// The lookup is wallet-wide, so the parent check is what limits the result to direct
			// children of this folder.
			WalletFolder aFolder = m_aWallet.GetFolder(nOID);
			if (aFolder != null && aFolder.ParentOID == m_nOID)
				return aFolder;
			return null;
			}

		public WalletFolder[] GetAllSubFolders(bool fSort)
			{
			WalletFolder[] aSubFolders = m_aFolders.GetAllSubFolders(m_nOID);
			// Sorting is by name through WalletObjectNameComparer; without fSort the collection's
			// order is returned.
			if (fSort)
				Array.Sort(aSubFolders, 0, aSubFolders.Length, WalletObjectNameComparer.Comparer);
			return aSubFolders;
			}

		public virtual WalletObject[] GetAllObjects(bool fSort)
			{
			WalletObject[] aObjects;
			// Link folders prune links whose targets are gone before anything is listed.
			if (m_nObjectType == WalletObjectType.Links)
				{
				WalletLinkFolder aLinkFolder = (WalletLinkFolder)this;
				aLinkFolder.RemoveDeadLinks();
				}

			if (m_nParentOID == WalletModel.CATEGORIESFOLDEROID) // Keychain folder, construct from actual keychain list
				{
				List<WalletObject> objectsInFolder = new List<WalletObject>();
				var keychainWallet = this.Wallet as KeychainWallet;
				if (keychainWallet != null)
					{
					var entries = keychainWallet.Keychain.GetEntriesByCategory(Name);
					foreach (GenericEntry entry in entries)
						{
						// The OID is the CRC32 of the entry GUID, so a given GUID always maps to
						// the same wallet object OID.
						int entryOID = gfoidl.HashFunktionen.CRC32.GetHash(entry.GetGuid());
						WalletObject entryObject = keychainWallet.GetObject(entryOID);
						if (entryObject == null)
							{
							App.Singleton.Logging.Message("Category object not found for guid: " + entry.GetGuid() + " oid:" + entryOID.ToString());
							continue;
							}
						// An entry linked here by an earlier listing keeps its link, so the list and
						// the preview's siblings (prev/next) hold the same objects. This branch casts
						// this folder to WalletLinkFolder, so any folder placed under OID 3 must be a
						// link folder.
						WalletObject entryLink = null;
						foreach (WalletLinkObject aLink in Objects)
							if (aLink.TargetOID == entryOID) { entryLink = aLink; break; }
						if (entryLink == null)
							entryLink = (this as WalletLinkFolder).LinkHere(entryObject);
						if (entryLink != null)
							{
							objectsInFolder.Add(entryLink);
							}
						}
					}
				// This branch sorts by name whatever fSort says, and entries whose object cannot
				// be found are only logged.
				aObjects = objectsInFolder.ToArray();
				Array.Sort(aObjects, WalletObjectNameComparer.Comparer);
				return aObjects;
				}

			WalletObjects aObjs = Objects;
			if (aObjs == null)
				aObjects = new WalletObject[0];
			else
				{
				aObjects = new WalletObject[aObjs.Count];
				// The copy is a new array, so callers can sort or change it without touching the
				// folder's collection.
				aObjs.CopyTo(aObjects, 0);
				if (fSort)
					{
					// History is ordered by visit time, newest first; every other folder is
					// ordered by name.
					if (m_nOID == WalletModel.HISTORYFOLDEROID)
						{
						Array.Sort(aObjects, new VisitDateComparer());
						}
					else
						{
						Array.Sort(aObjects, WalletObjectNameComparer.Comparer);
						}
					}
				}
			return aObjects;
			}

		/// <summary>
		/// Entries that are not links sort first; links sort by TargetVisitStamp descending, e.g.
		/// stamps x=10, y=20 give 20-10=10, so x goes after y.
		/// </summary>
		private class VisitDateComparer : IComparer
			{
			int IComparer.Compare(object x, object y)
				{
				WalletLinkObject oX = x as WalletLinkObject;
				WalletLinkObject oY = y as WalletLinkObject;
				if (oX == oY)
					return 0;
				if (oX == null)
					return -1;
				if (oY == null)
					return 1;

				return oY.TargetVisitStamp - oX.TargetVisitStamp;
				}
			}

		public IWalletObject[] GetAllContent(bool fIncludeSpecialFolders)
			{
			List<IWalletObject> aList = new List<IWalletObject>();
			// Only the root, when asked, lists the search, history and (for keychain wallets only)
			// categories folders ahead of its own content.
			if (fIncludeSpecialFolders && m_nOID == WalletModel.ROOTFOLDEROID)
				{
				WalletLinkFolder aSearchFolder = m_aWallet.SearchFolder;
				if (aSearchFolder != null)
					aList.Add(aSearchFolder);
				WalletLinkFolder aHistoryFolder = m_aWallet.HistoryFolder;
				if (aHistoryFolder != null)
					aList.Add(aHistoryFolder);
				if (m_aWallet is KeychainWallet)
					{
					WalletFolder aCategoriesFolder = m_aWallet.CategoriesFolder;
					if (aCategoriesFolder != null)
						aList.Add(aCategoriesFolder);
					}
				}

			// The root's subfolders keep the collection's order; the subfolders of any other
			// folder are sorted by name.
			WalletFolder[] aSubFolders = GetAllSubFolders(OID != WalletModel.ROOTFOLDEROID);
			aList.AddRange(aSubFolders);

			WalletObject[] aObjects = GetAllObjects(true);
			aList.AddRange(aObjects);

			return aList.ToArray();
			}


		// Create an instance of this folders object type.
		public WalletObject CreateObject()
			{
			// Plain Folder folders cannot hold objects, so they return null here.
			if (m_nObjectType == WalletObjectType.Folder)
				return null;

			WalletObject aObject = OnCreateObject();
			string sDefaultName = OnGetDefaultObjectName();
			// The default name is made unique within this folder, e.g. "Note" when taken becomes
			// "Note 2".
			if (sDefaultName != null && sDefaultName != "")
				aObject.Name = _CreateUniqueName(sDefaultName);

			aObject.OnInitDefault();
			return aObject;
			}


		// delete the specified object from this folder
		public virtual void DeleteObject(int nOID)
			{
			// A subfolder with this OID is deleted and the folder list flushed at once; otherwise
			// the OID goes to the object collection.
			WalletFolder aSubFolder = GetSubFolder(nOID);
			if (aSubFolder != null)
				{
				m_aFolders.Delete(aSubFolder);
				m_aWallet.FlushFolders();
				}
			else
				{
				WalletObjects aObjects = Objects;
				if (aObjects != null)
					aObjects.DeleteObject(nOID);
				}
			}


		// Delete all the subfolders and objects in this folder.
		public void DeleteAllObjects()
			{
			// All subfolders are deleted before a single flush, then the object table is emptied.
			WalletFolder[] aSubFolders = GetAllSubFolders(false);
			if (aSubFolders.Length > 0)
				{
				for (int i = 0; i < aSubFolders.Length; i++)
					m_aFolders.Delete(aSubFolders[i]);
				m_aWallet.FlushFolders();
				}

			WalletObjects aObjects = Objects;
			if (aObjects != null)
				aObjects.DeleteAllObjects();
			}


		public bool CanMoveHere(IWalletObject aObject)
			{
			// Both the target and the moved item are rejected if they are meta folders; the root
			// itself can never be moved.
			if (WalletModel.IsMetaFolderOID(m_nOID, false))
				return false;
			if (aObject.OID == WalletModel.ROOTFOLDEROID || WalletModel.IsMetaFolderOID(aObject.OID, false))
				return false;

			if (WalletModel.IsFolderObjectType(aObject.ObjectType))
				{
				WalletFolder aFolder = (WalletFolder)aObject;
				if (aFolder == this)
					return false;
				// Refuses to move a folder into one of its own descendants, which would cut that
				// branch off the tree into a loop.
				if (_HaveAncestor(aFolder.OID))
					return false;
				if (aFolder.ParentOID == m_nOID)
					return false;
				return true;
				}

			// Objects can only go into a folder of the same object type and schema GUID as their
			// current one.
			if (m_nObjectType == WalletObjectType.Folder)
				return false;
			WalletObject aOldObject = (WalletObject)aObject;
			WalletFolder aOldFolder = aOldObject.Folder;
			// Reports false for an object already in this folder, while MoveHere returns true for
			// that same case.
			if (aOldFolder == this)
				return false;
			if (aOldFolder.ObjectType != m_nObjectType)
				return false;
			if (aOldFolder.SchemaGUID != SchemaGUID)
				return false;
			return true;
			}

		// Move the given object to this folder.
		public bool MoveHere(IWalletObject aObject)
			{
			if (WalletModel.IsMetaFolderOID(m_nOID, false))
				return false;
			if (aObject.OID == WalletModel.ROOTFOLDEROID || WalletModel.IsMetaFolderOID(aObject.OID, false))
				return false;

			if (WalletModel.IsFolderObjectType(aObject.ObjectType))
				{
				WalletFolder aFolder = (WalletFolder)aObject;
				if (aFolder == this)
					return false;
				if (_HaveAncestor(aFolder.OID))
					return false;
				if (aFolder.ParentOID == m_nOID)
					return false;
				// Moving a folder only changes its parent OID; its table and objects stay where
				// they are.
				aFolder.SetParentOID(m_nOID);
				m_aWallet.FlushFolders();
				return true;
				}

			// else move a wallet object
			if (m_nObjectType == WalletObjectType.Folder)
				return false;

			WalletObject aOldObject = (WalletObject)aObject;
			WalletFolder aOldFolder = aOldObject.Folder;
			if (aOldFolder == this)
				return true;
			if (aOldFolder.ObjectType != m_nObjectType)
				return false;
			if (aOldFolder.SchemaGUID != SchemaGUID)
				return false;

			// Create a copy of the object with a new unique OID
			WalletObject aNewObject = OnCreateObject();
			// Only columns both objects share are copied, so the copy keeps min(old, new) values
			// when the column counts differ.
			int nLength = Math.Min(aOldObject.ColCount, aNewObject.ColCount);
			for (int i = 0; i < nLength; i++)
				aNewObject[i] = aOldObject[i];

			// Insert the new object in this folder
			Objects.InsertObject(aNewObject);

			// Remove the old object from its source folder
			aOldFolder.Objects.InternalRemoveObject(aOldObject.OID);
			aOldFolder.SaveTable();
			m_aWallet.FlushFolders();

			return true;
			}


		/// <summary>
		/// Unlike moving, copying accepts meta folders as the source and compares only object
		/// types, not schema GUIDs.
		/// </summary>
		public bool CanCopyHere(IWalletObject aObject)
			{
			if (WalletModel.IsMetaFolderOID(m_nOID, false))
				return false;
			if (aObject.OID == WalletModel.ROOTFOLDEROID)
				return false;

			if (WalletModel.IsFolderObjectType(aObject.ObjectType))
				{
				if (aObject == this)
					return false;
				if (_HaveAncestor(aObject.OID))
					return false;
				return true;
				}

			if (m_nObjectType == WalletObjectType.Folder)
				return false;
			WalletObject aOldObject = (WalletObject)aObject;
			if (aOldObject.Folder.ObjectType != m_nObjectType)
				return false;
			return true;
			}

		// Create a copy of the given object in this folder.
		// Return null if the object can not be copied into this folder.
		public IWalletObject CopyHere(IWalletObject aObject)
			{
			if (WalletModel.IsMetaFolderOID(m_nOID, false))
				return null;
			if (aObject.OID == WalletModel.ROOTFOLDEROID)
				return null;

			if (WalletModel.IsFolderObjectType(aObject.ObjectType))
				{
				if (aObject == this)
					return null;
				// A folder cannot be copied into itself or into any folder below it.
				if (_HaveAncestor(aObject.OID))
					return null;

				// Create a copy of the folder
				WalletFolder aFromFolder = (WalletFolder)aObject;
				WalletFolderInfo aNewInfo = new WalletFolderInfo();
				// The copy gets a name unique among this folder's children and a new OID from
				// m_aFolders.Create.
				aNewInfo.Name = _CreateUniqueName(aFromFolder.Name);
				aNewInfo.IconName = aFromFolder.IconName;
				aNewInfo.ObjectType = aFromFolder.ObjectType;
				aNewInfo.SchemaGUID = aFromFolder.SchemaGUID;
				aNewInfo.ParentOID = m_nOID;
				WalletFolder aNewFolder = m_aFolders.Create(aNewInfo);

				// Copy the SubFolders
				WalletFolder[] aSubFolders = aFromFolder.GetAllSubFolders(false);
				// Subfolders are copied recursively through CopyHere and objects through
				// CopyObjectHere, and then the new folder's table is saved once.
				foreach (WalletFolder aSubFolder in aSubFolders)
					aNewFolder.CopyHere(aSubFolder);

				// Copy the Objects
				WalletObject[] aObjects = aFromFolder.GetAllObjects(false);
				foreach (WalletObject aObjectFromFolder in aObjects)
					aNewFolder.CopyObjectHere(aObjectFromFolder);

				aNewFolder.SaveTable();
				m_aWallet.FlushFolders();
				return aNewFolder;
				}

			// Else copy a wallet object
			if (m_nObjectType == WalletObjectType.Folder)
				return null;
			WalletObject aFromObject = (WalletObject)aObject;
			if (aFromObject.Folder.ObjectType != m_nObjectType)
				return null;

			// The table is saved only when OnCopyHere accepted the copy; the folder list is
			// flushed either way.
			WalletObject aNewObject = CopyObjectHere(aFromObject);
			if (aNewObject != null)
				SaveTable();
			m_aWallet.FlushFolders();
			return aNewObject;
			}


		// return array of objects that match search pattern
		public WalletObject[] FindObjects(string sSearchPattern, bool fDeepSearch)
			{
			ArrayList aList = new ArrayList(42);

			// The pattern is lowercased once here, and deep search passes the lowercased value on
			// to every subfolder.
			sSearchPattern = sSearchPattern.ToLower();
			// Folder and Links folders contribute no objects of their own, but their subfolders
			// are still searched when fDeepSearch is set.
			if (m_nObjectType != WalletObjectType.Folder && m_nObjectType != WalletObjectType.Links)
				{
				foreach (WalletObject aObject in Objects)
					{
					if (WalletModel.MatchSearchPattern(aObject.Name, sSearchPattern) ||
							WalletModel.MatchSearchPattern(aObject.Notes, sSearchPattern) ||
							aObject.OnMatchSearchPattern(sSearchPattern))
						{
						aList.Add(aObject);
						}
					}
				}

			if (fDeepSearch)
				{
				WalletFolder[] aFolders = GetAllSubFolders(false);
				foreach (WalletFolder aSubFolder in aFolders)
					aList.AddRange(aSubFolder.FindObjects(sSearchPattern, fDeepSearch));
				}

			return (WalletObject[])aList.ToArray(typeof(WalletObject));
			}

		#endregion

		#region IWalletObject

		// ----------------------------------------------- IWalletObject -

		public WalletObjectType ObjectType
			{
			get { return m_nObjectType; }
			}

		public int OID
			{
			get { return m_nOID; }
			}

		public int UpdateStamp
			{
			// Folders carry no update stamp, so this is always 0.
			get { return 0; }
			}

		public string Name
			{
			get { return m_sName; }

			set
				{
				// Saving happens only when the value actually changes, and _Save skips the search
				// folder.
				if (value != m_sName)
					{
					m_sName = value;
					_Save();
					}
				}
			}

		public string IconName
			{
			get { return m_sIconName; }

			set
				{
				if (value != m_sIconName)
					{
					m_sIconName = value;
					_Save();
					}
				}
			}

		public string Notes
			{
			// Folders have no notes: reads return null and writes are ignored.
			get { return null;}
			set {}
			}

		public void ExportHTML(TextWriter aWriter)
			{
			// ----------------------------------------------- ExportHTML -

			// folder name
			aWriter.Write("<H2>");
			// Each folder and object gets an anchor named by its OID, so "#OID" links between
			// sections resolve inside one document.
			aWriter.Write("<a name=\"");
			aWriter.Write(m_nOID);
			aWriter.Write("\">");
			if (m_sName != null)
				{
				aWriter.Write(WebUtility.HtmlEncode(m_sName));
				}
			aWriter.Write("</a>");
			aWriter.Write("</H2>");
			// Every section except the root links back to its parent's anchor.
			if (m_nOID != WalletModel.ROOTFOLDEROID)
				{
				aWriter.Write("<div class=\"parent\">");
				aWriter.Write("<a href=\"#");
				aWriter.Write(m_nParentOID);
				aWriter.Write("\">");
				aWriter.Write(Txt.Get("WalletFolder_Parent"));
				aWriter.Write("</a>");
				aWriter.Write("</div>");
				}
			// folder content in alphabetical order
			WalletObject[] aObjects = GetAllObjects(true);
			WalletFolder[] aSubFolders = GetAllSubFolders(true);
			if (aObjects.Length > 0 || aSubFolders.Length > 0)
				{
				aWriter.Write("<ul>");
				foreach (WalletObject aObject in aObjects)
					{
					aWriter.Write("<li>");
					aWriter.Write("<a href=\"#");
					aWriter.Write(aObject.OID);
					aWriter.Write("\">");
					if (aObject.Name != null)
						{
						aWriter.Write(WebUtility.HtmlEncode(aObject.Name));
						}
					aWriter.Write("</a>");
					aWriter.Write("</li>");
					}
				foreach (WalletFolder aFolder in aSubFolders)
					{
					if (aFolder.OID != WalletModel.HISTORYFOLDEROID)
						{
						aWriter.Write("<li>");
						aWriter.Write("<a href=\"#");
						aWriter.Write(aFolder.OID);
						aWriter.Write("\">");
						if (aFolder.Name != null)
							{
							aWriter.Write(WebUtility.HtmlEncode(aFolder.Name));
							}
						aWriter.Write("</a>");
						aWriter.Write("</li>");
						}
					}
				aWriter.Write("</ul>");
				}
			// folder objects
			foreach (WalletObject aObject in aObjects)
				{
				aWriter.Write("<H2>");
				aWriter.Write("<a name=\"");
				aWriter.Write(aObject.OID);
				aWriter.Write("\">");
				if (aObject.Name != null)
					{
					aWriter.Write(WebUtility.HtmlEncode(aObject.Name));
					}
				aWriter.Write("</a>");
				aWriter.Write("</H2>");
				aWriter.Write("<div class=\"parent\">");
				aWriter.Write("<a href=\"#");
				aWriter.Write(m_nOID);
				aWriter.Write("\">");
				aWriter.Write(Txt.Get("WalletFolder_Parent"));
				aWriter.Write("</a>");
				aWriter.Write("</div>");
				// After its heading and parent link, each object writes its own body.
				aObject.ExportHTML(aWriter);
				}
			// subfolders
			foreach (WalletFolder aFolder in aSubFolders)
				{
				// Subfolders are exported recursively after all of this folder's objects.
				if (aFolder.OID != WalletModel.HISTORYFOLDEROID)
					aFolder.ExportHTML(aWriter);
				}
			}


		// Return an array of preview items the can be used to display a preview of this object.
		public WalletPreviewItem[] GetPreviewItems()
			{
			// Folders offer no preview items.
			return null;
			}

		#endregion

		#region Virtual Interface

		//-------------------------------------------------------- Virtual Interface -

		// Called to initialize the objects schema layout
		// Default columns are: OID, UpdateStamp, Name, IconName, Notes
		protected virtual void OnInitTableSchema(CsvTable aCsvTable)
			{
			}

		// Return the name for a newly created object in this folder
		protected virtual string OnGetDefaultObjectName()
			{
			return Txt.Get("WalletFolder_DefaultObjectName");
			}

		// Create a new object of the type that belongs in this folder
		protected virtual WalletObject OnCreateObject()
			{
			// The base returns null; subclasses that hold objects supply the instance, and
			// CreateObject never calls this for Folder type.
			return null;
			}

		#endregion

		#region Internal

		// Internal --------------------------------------------------- Internal -

		// return the csv table that is the schema for the object type that belongs in this folder
		internal CsvTable GetCsvTable()
			{
			// The five default columns come first, then OnInitTableSchema adds the subclass's own
			// columns.
			if (m_nObjectType == WalletObjectType.Folder)
				return null;

			if (m_aCsvTable == null)
				{
				m_aCsvTable = new CsvTable();
				m_aCsvTable.AddColumn("OID");
				m_aCsvTable.AddColumn("UpdateStamp");
				m_aCsvTable.AddColumn("Name");
				m_aCsvTable.AddColumn("IconName");
				m_aCsvTable.AddColumn("Notes");
				OnInitTableSchema(m_aCsvTable);
				}
			return m_aCsvTable;
			}

		// Load wallet object table from the wallet storage
		protected virtual bool LoadTable()
			{
			// Returns false when there is no table GUID or the storage stream cannot be opened;
			// the stream is closed even if reading throws.
			if (m_sTableGUID != null && m_sTableGUID != "")
				{
				Stream aStream = m_aWallet.OpenRead(m_sTableGUID);
				if (aStream == null)
					return false;
				try
					{
					LoadTable(aStream);
					}
				finally
					{
					aStream.Close();
					}
				return true;
				}
			return false;
			}


		// Load wallet object table from stream
		internal void LoadTable(Stream aStream, bool bEnsureNewOID = false)
			{
			CsvFile aCsvFile = new CsvFile();
			aCsvFile.Asv = true;
			StreamReader aTextReader = new StreamReader(aStream, Encoding.UTF8);
			CsvReader aCsvReader = new CsvReader(aCsvFile, aTextReader);

			// Each pass builds a fresh object; the first ReadRecord that returns false ends the
			// loop and that object is dropped.
			for (; ; )
				{
				WalletObject aObject = OnCreateObject();
				if (aObject.ReadRecord(aCsvReader, bEnsureNewOID) == false)
					break;
				// InternalInsertObject is used while loading, so nothing is saved during the read.
				Objects.InternalInsertObject(aObject);
				}
			aCsvReader.Close();
			}


		// Save wallet object table to the wallet storage
		public virtual void SaveTable()
			{
			// Without a table GUID nothing is written; otherwise every object in Objects is
			// written as one record.
			if (m_sTableGUID != null && m_sTableGUID != "")
				{
				Stream aStream = m_aWallet.OpenWrite(m_sTableGUID, true);
				try
					{
					SaveTable(aStream);
					}
				finally
					{
					aStream.Close();
					}
				}
			}


		// Save wallet object table to stream
		internal void SaveTable(Stream aStream)
			{
			CsvFile aCsvFile = new CsvFile();
			aCsvFile.Asv = true;
			StreamWriter aTextWriter = new StreamWriter(aStream, Encoding.UTF8);
			CsvWriter aCsvWriter = new CsvWriter(aCsvFile, aTextWriter);

			foreach (WalletObject aObject in Objects)
				aObject.WriteRecord(aCsvWriter);

			// The writer is flushed before closing so the buffered records reach the stream.
			aCsvWriter.Flush();
			aCsvWriter.Close();
			}

		// Delete this folders table storage object
		internal void DeleteTable()
			{
			if (m_sTableGUID != null && m_sTableGUID != "")
				m_aWallet.Delete(m_sTableGUID);
			}


		// Internal worker function.  Create a copy of the given object in this folder.
		// Return null if the object can not be copied into this folder.
		internal WalletObject CopyObjectHere(WalletObject aFromObject)
			{
			WalletObject aObject = OnCreateObject();

			// Name, icon and notes are copied first, then OnCopyHere copies the rest and can
			// refuse by returning false.
			aObject.Name = _CreateUniqueName(aFromObject.Name);
			aObject.IconName = aFromObject.IconName;
			aObject.Notes = aFromObject.Notes;
			if (aObject.OnCopyHere(aFromObject))
				{
				// The object is inserted without saving; CopyHere saves the table once its copying
				// is done.
				Objects.InternalInsertObject(aObject);
				return aObject;
				}
			return null;

			}


		// Fill the given folder record with this folders values
		internal void FillRecord(CsvRecord aFolderRecord)
			{
			// Writes the same positions the record constructor reads, so a folder saved here loads
			// back with the same values.
			aFolderRecord[WALLETFOLDER_INDEX_FOLDEROID]		= m_nOID.ToString();
			aFolderRecord[WALLETFOLDER_INDEX_PARENTFOLDEROID] = m_nParentOID.ToString();
			aFolderRecord[WALLETFOLDER_INDEX_NAME]	= m_sName;
			aFolderRecord[WALLETFOLDER_INDEX_ICONNAME] = m_sIconName;
			aFolderRecord[WALLETFOLDER_INDEX_OBJECTTYPE] = ((int)m_nObjectType).ToString();
			aFolderRecord[WALLETFOLDER_INDEX_SCHEMAGUID] = m_sSchemaGUID;
			aFolderRecord[WALLETFOLDER_INDEX_TABLEGUID] = m_sTableGUID;
			}


		internal void SetParentOID(int nParentOID)
			{
			// These setters only mark the folder list dirty; callers such as MoveHere flush it.
			m_nParentOID = nParentOID;
			m_aFolders.SetDirty();
			}

		internal void SetSchemaGUID(string sSchemaGUID)
			{
			m_sSchemaGUID = sSchemaGUID;
			// Both caches depend on the schema, so they are cleared and rebuilt on the next
			// GetSchema or GetCsvTable.
			m_aSchema = null;
			m_aCsvTable = null;
			m_aFolders.SetDirty();
			}


		internal void SetTableGUID(string sTableGUID)
			{
			m_sTableGUID = sTableGUID;
			m_aFolders.SetDirty();
			}
		#endregion

		#region Private

		// Private --------------------------------------------------- Private -

		private void _Save()
			{
			// Changes to the search folder are never written to the folder list.
			if (m_nOID != WalletModel.SEARCHFOLDEROID)
				{
				m_aFolders.SetDirty();
				m_aWallet.FlushFolders();
				}
			}


		/// <summary>
		/// Walks up the parent chain recursively, e.g. for this=10 with parent 5 whose parent is
		/// the root, asking for 5 or for the root gives true.
		/// </summary>
		private bool _HaveAncestor(int nFolderOID)
			{
			if (nFolderOID == m_nParentOID)
				return true;
			if (m_nParentOID == WalletModel.INVALIDOID)
				return false;

			WalletFolder aParentFolder = GetParent();
			if (aParentFolder != null && aParentFolder._HaveAncestor(nFolderOID))
				return true;
			return false;
			}

		// Create a new unique name in this folder based on the given base name
		private string _CreateUniqueName(string sBaseName)
			{
			// Suffixes start at 2: with "Notes" and "Notes 2" taken, the result is "Notes 3".
			string sNewName = sBaseName;
			int nSuffix = 1;
			while (_IsUniqueName(sNewName) == false)
				{
				nSuffix++;
				sNewName = sBaseName + " " + nSuffix.ToString();
				}
			return sNewName;
			}

		// return will be true if this name is unique in this folder
		private bool _IsUniqueName(string sName)
			{
			WalletFolder[] aFolders = m_aFolders.GetAllSubFolders(m_nOID);
			foreach (WalletFolder aFolder in aFolders)
				{
				// The comparison is exact and case-sensitive, over direct subfolders and then
				// objects, and reading Objects loads the table.
				if (aFolder.Name == sName)
					return false;
				}

			WalletObjects aObjects = Objects;
			if (aObjects != null)
				{
				foreach (WalletObject aObject in aObjects)
					{
					if (aObject.Name == sName)
						return false;
					}
				}
			return true;
			}

		#endregion

		#region Object

		// ------------------------------------------------------- Object -

		public override string ToString()
			{
			return Name + " (" + OID.ToString() + ")";
			}

		#endregion
		}

	#endregion
	#region WalletFolderFactory

	// ------------------------------------------- WalletFolderFactory ---

	class WalletFolderFactory
		{
		/// <summary>
		/// Built from a WalletFolderInfo, a folder never gets a keychain variant, and any type
		/// outside these four gives null.
		/// </summary>
		internal static WalletFolder CreateFolder( Wallet aWallet, WalletFolderInfo aFolderInfo )
			{
			WalletFolder aFolder = null;
			switch (aFolderInfo.ObjectType)
				{
				case WalletObjectType.Folder:
					aFolder = new WalletFolder(aWallet, aFolderInfo);
					break;
				case WalletObjectType.Table:
					aFolder = new WalletRecordFolder(aWallet, aFolderInfo);
					break;
				case WalletObjectType.TextNotes:
					aFolder = new WalletNotesFolder(aWallet, aFolderInfo);
					break;
				case WalletObjectType.Links:
					aFolder = new WalletLinkFolder(aWallet, aFolderInfo);
					break;
				default:
					return null;
				}
			return aFolder;
			}


		internal static WalletFolder CreateFolder( Wallet aWallet, CsvRecord aFolderRecord )
			{
			// A field that is not a number parses to 0, and the type value 1 is loaded as a plain
			// Folder.
			WalletObjectType nType = (WalletObjectType)Txt.TryParseInt32(aFolderRecord[WalletFolder.WALLETFOLDER_INDEX_OBJECTTYPE], 0);
			bool isKeychain = aWallet is KeychainWallet;
			switch (nType)
				{
				case (WalletObjectType)1: // Legacy.. fall through
				case WalletObjectType.Folder:
					// Keychain wallets get their own classes for Folder and Table; other types use
					// the shared classes.
					return isKeychain ? new KeychainWalletFolder( aWallet, aFolderRecord) : new WalletFolder(aWallet, aFolderRecord);
				case WalletObjectType.Table:
					return isKeychain ? new KeychainWalletRecordFolder( aWallet, aFolderRecord) : new WalletRecordFolder(aWallet, aFolderRecord);
				case WalletObjectType.TextNotes:
					return new WalletNotesFolder(aWallet, aFolderRecord);
				case WalletObjectType.Links:
					return new WalletLinkFolder(aWallet, aFolderRecord);
				default:
					return null;
				}
			}
		}

	#endregion
	#region WalletFolderInfo

	// ------------------------------------------- WalletFolderInfo ---

	public class WalletFolderInfo
		{
		public string			Name;
		public string			IconName;
		public WalletObjectType	ObjectType;
		public string			SchemaGUID;
		public bool				UserSchema;
		public int				OID;
		public int				ParentOID;

		public WalletFolderInfo()
			{
			// With OID left invalid, the WalletFolder constructor generates a new OID for the
			// created folder.
			OID = WalletModel.INVALIDOID;
			ParentOID = WalletModel.INVALIDOID;
			}

		public override string ToString()
			{
			string sName = Name;
			// A null or empty name shows as the localized generic folder label.
			if (sName == null || sName == "")
				sName = Txt.Get("WalletFolderInfo_Folder");
			return sName;
			}


		/// <summary>
		/// Lists a plain folder, a text-notes folder and one entry per wallet schema; link folders
		/// are not offered.
		/// </summary>
		public static WalletFolderInfo[] GetAllFolderInfos(Wallet aWallet)
			{
			ArrayList aList = new ArrayList();
			WalletFolderInfo aInfo = null;

			aInfo = new WalletFolderInfo();
			aInfo.Name			= Txt.Get("WalletFolderInfo_Folder");
			aInfo.IconName		= null;
			aInfo.ObjectType	= WalletObjectType.Folder;
			aInfo.SchemaGUID	= null;
			aList.Add(aInfo);

			aInfo = new WalletFolderInfo();
			aInfo.Name			= Txt.Get("WalletFolderInfo_TextNotes");
			aInfo.IconName		= null;
			aInfo.ObjectType	= WalletObjectType.TextNotes;
			aInfo.SchemaGUID	= null;
			aList.Add(aInfo);

			WalletSchema[] aSchemas = aWallet.GetAllSchemas();
			foreach (WalletSchema aSchema in aSchemas)
				aList.Add(aSchema.GetFolderInfo());

			return (WalletFolderInfo[])aList.ToArray(typeof(WalletFolderInfo));
			}
		}

	#endregion
	}
