/*
 * Keeps a wallet's folders in a list sorted by OID, so that lookups and inserts go through a
 * binary search with WalletObjectComparer, which compares folders and bare integer OIDs alike.
 * Read replaces the list with folders built from an Asv-flagged CSV stream, then drops folders
 * with no objects whose type is not plain Folder, except in the keychain subclass. Write saves
 * each folder as one record. Both clear the dirty flag, while Create, Delete, inserting and
 * SetDirty set it. Create builds a folder through WalletFolderFactory, gives it a fresh table GUID
 * unless it is a plain Folder, and saves any schema it references. Through the IList interface the
 * collection is read-only: every mutator throws NotSupportedException.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using Galvira.Csv;

namespace Galvira.BranoRel.Model
{
  /// <summary>
  /// The collection of all folders belonging to a wallet. 
  /// Purely an internal class. User code should never directly deal with WalletFolders.
  /// </summary>
  public class WalletFolders : IList
  {
    /// <summary>
    /// Source of the schema collection that Create looks up by GUID.
    /// </summary>
    private WalletModel                m_aModel;
    /// <summary>
    /// Must stay in ascending OID order, because _Find's binary search depends on it; additions go
    /// through _InsertFolder, and removals keep the order intact.
    /// </summary>
    protected ArrayList                m_vaFolders;
    /// <summary>
    /// The Wallet this WalletFolders object belongs to.
    /// </summary>
    protected Wallet                   m_aWallet;
    /// <summary>
    /// True when the list may differ from what was last read or written. Read and Write clear it;
    /// _InsertFolder, Delete and SetDirty set it.
    /// </summary>
    private bool                       m_fDirty;

    public WalletFolders(WalletModel aModel, Wallet aWallet)
    {
      m_aModel  = aModel;
      m_aWallet   = aWallet;

      m_vaFolders = new ArrayList();
      m_fDirty    = true; // new folders file never read
    }

    public int Count
    {
      get 
      {
        return m_vaFolders.Count;
      }
    }

    public bool IsDirty
    {
      get 
      {
        return m_fDirty;
      }
    }
    internal void SetDirty()
    {
      m_fDirty = true;
    }

    public WalletFolder this[int nIndex]
    {
      get 
      {
        return (WalletFolder)m_vaFolders[nIndex];
      }
    }

    /// <summary>
    /// Returns the Table-type folders whose SchemaGUID equals the argument, in OID order. The typed
    /// ToArray throws InvalidCastException if any matching folder is not a WalletRecordFolder.
    /// </summary>
    public WalletRecordFolder[] GetAllRecordFolders(string sSchemaGUID)
    {
      ArrayList vaFolders = new ArrayList();
      foreach (WalletFolder aFolder in m_vaFolders)
      {
        if (aFolder.ObjectType == WalletObjectType.Table)
        {
          if (aFolder.SchemaGUID == sSchemaGUID)
          {
            vaFolders.Add(aFolder);
          }
        }
      }
      return (WalletRecordFolder[])vaFolders.ToArray(typeof(WalletRecordFolder));
    }

    // Needed when we re-create all Category Folders. 
    public void RemoveAllCategoryFolders() 
    {
      // Removing from an ArrayList inside foreach invalidates the enumerator, so each pass removes
      // one direct child of the categories folder, breaks, and rescans until a pass finds none; n
      // matches take n+1 passes.
      bool fContinue = true;
      do
      {
        fContinue = true;
        foreach (WalletFolder aFolder in m_vaFolders)
        {
          if (aFolder.ParentOID == WalletModel.CATEGORIESFOLDEROID)
          {
            m_vaFolders.Remove(aFolder);
            fContinue = false;
            break;
          }
        }
      } while (fContinue == false);
    }

    /// <summary>
    /// Returns the direct children of nParentOID in OID order. The root folder is left out even
    /// when its ParentOID matches, so asking for the root's children never yields the root itself.
    /// </summary>
    public WalletFolder[] GetAllSubFolders(int nParentOID)
    {
      ArrayList vaFolders = new ArrayList();
      foreach (WalletFolder aFolder in m_vaFolders)
      {
        if (aFolder.ParentOID == nParentOID && aFolder.OID != WalletModel.ROOTFOLDEROID)
        {
          vaFolders.Add(aFolder);
        }
      }
      return (WalletFolder[])vaFolders.ToArray(typeof(WalletFolder));
    }

    /// <summary>
    /// Returns null and changes nothing when the factory yields no folder.
    /// </summary>
    public WalletFolder Create(WalletFolderInfo aFolderInfo)
    {
      WalletFolder aFolder = WalletFolderFactory.CreateFolder(m_aWallet, aFolderInfo);
      if (aFolder != null)
      {
        // Every folder type other than plain Folder gets its own freshly generated table GUID
        // before it is inserted.
        if (aFolder.ObjectType != WalletObjectType.Folder)
        {
          aFolder.SetTableGUID(WalletModel.GenerateGUID());
        }
        // A folder whose OID is already present replaces the existing entry instead of being added
        // twice.
        _InsertFolder(aFolder);

        // Need to save the Schema object if the Folder references one.
        string sSchemaGUID = aFolder.SchemaGUID;
        // A null or empty GUID means no schema, and a GUID the model's schemas do not know is
        // skipped without error.
        if (sSchemaGUID != null && sSchemaGUID != "")
        {
          WalletSchema aSchema = m_aModel.Schemas.GetSchema(sSchemaGUID);
          if (aSchema != null)
          {
            m_aWallet.SaveSchema(aSchema);
          }
        }
      }
      return aFolder;
    }
    /// <summary>
    /// Empties the folder's objects first and detaches it by setting its parent to INVALIDOID. The
    /// folder must be in the list: otherwise _Find returns a negative value, which RemoveAt rejects
    /// with ArgumentOutOfRangeException.
    /// </summary>
    public void Delete(WalletFolder aFolder)
    {
      aFolder.DeleteAllObjects();
      aFolder.SetParentOID(WalletModel.INVALIDOID);
      int nIndex = _Find(aFolder.OID);
      m_vaFolders.RemoveAt(nIndex);
      m_fDirty = true;
    }
    /// <summary>
    /// Binary search by OID; returns null when the OID is absent.
    /// </summary>
    public WalletFolder GetFolder(int nFolderOID)
    {
      int nIndex = _Find(nFolderOID);
      if (nIndex >= 0)
      {
        return (WalletFolder)m_vaFolders[nIndex];
      }
      return null;
    }

    // Uses CSV format.
    internal void Read(Stream aStream)
    {
      // Reading replaces the list rather than merging into it.
      m_vaFolders.Clear();

      CsvFile aCsvFile = new CsvFile();
      aCsvFile.Asv = true; 
        
      StreamReader aStreamReader = new StreamReader(aStream, Encoding.UTF8); 
      CsvReader    aCsvReader    = new CsvReader(aCsvFile, aStreamReader);
      // One record object is reused for every row. Each row goes to the factory, and a null result
      // skips that row.
      CsvRecord    aCsvRecord    = new CsvRecord(WalletFolder.WALLETFOLDER_COUNT_VALUES);

      while (aCsvReader.ReadRecord(aCsvRecord) != 0)
      {
        WalletFolder aFolder = WalletFolderFactory.CreateFolder(m_aWallet, aCsvRecord);
        if (aFolder != null)
        {
          // A repeated OID replaces the folder read earlier for that OID.
          _InsertFolder(aFolder);
        }
      }

      // Delete all empty Tables (plain folders, the root among them, stay).
      if (!(this is Quatetec.KeychainWalletFolders))
      {
        // Not done for keychain folders, as the Root folder is empty.
        bool fContinue = false;
        // Uses the same remove-and-restart pattern as RemoveAllCategoryFolders, since the list
        // cannot change under foreach.
        do
        {
          fContinue = false;
          foreach(WalletFolder aFolder in m_vaFolders)
          {
            if (aFolder.ObjectType != WalletObjectType.Folder && aFolder.Count == 0)
            {
              m_vaFolders.Remove(aFolder);
              fContinue = true;
              break;
            }
          }
        }
        while (fContinue);
      }

      // The removals above do not count as changes: after a read the collection is clean.
      m_fDirty = false;
    }
		/// <summary>
		/// Writes one record per folder in OID order, with the same reused record and Asv setting
		/// as Read. The writers are flushed but not closed, so the caller keeps the stream open and
		/// owns it.
		/// </summary>
		internal void Write(Stream aStream)
		{
			StreamWriter	aStreamWriter	= new StreamWriter(aStream, Encoding.UTF8);

			CsvFile				aCsvFile	= new CsvFile ();
			aCsvFile.Asv	= true; 

			CsvWriter			aCsvWriter	= new CsvWriter(aCsvFile, aStreamWriter);
			CsvRecord aCsvRecord	= new CsvRecord(WalletFolder.WALLETFOLDER_COUNT_VALUES);

			foreach (WalletFolder aFolder in m_vaFolders)
			{
				aFolder.FillRecord(aCsvRecord);
				aCsvWriter.WriteRecord(aCsvRecord);
			}

			aCsvWriter.Flush();
			aStreamWriter.Flush();
			m_fDirty = false;
		}
    /// <summary>
    /// A negative _Find result is the bitwise complement of the insertion point. Example: with OIDs
    /// 5 and 9, inserting 7 makes BinarySearch return ~1 = -2, and ~(-2) = 1 places 7 between them.
    /// Returns the index used.
    /// </summary>
    internal int _InsertFolder(WalletFolder aFolder)
    {
      int nIndex = _Find(aFolder.OID);
      if (nIndex < 0)
      {
        // Not found. Insert before index.
        nIndex = ~nIndex;
        m_vaFolders.Insert(nIndex, aFolder); 
      }
      else
      {
        m_vaFolders[nIndex] = aFolder;
      }
      m_fDirty = true;
      return nIndex;
    }

    /// <summary>
    /// Searches with a bare int, which WalletObjectComparer accepts on either side. Returns the
    /// index, or the complement of the insertion point when the OID is absent.
    /// </summary>
    private int _Find(int nFolderOID)
    {
      return m_vaFolders.BinarySearch(0, m_vaFolders.Count, nFolderOID, 
        WalletObjectComparer.Comparer);
    }

    /// <summary>
    /// Reports read-only and fixed-size, which matches the mutators below throwing
    /// NotSupportedException.
    /// </summary>
    bool IList.IsReadOnly   
    {
      get
      {
        return true;
      }
    }
    object IList.this[int nIndex]  
    { 
      get
      {
        return m_vaFolders[nIndex];
      }
      set
      {
        throw new NotSupportedException();
      }
    }
    void IList.RemoveAt(int nIndex)
    {
      throw new NotSupportedException();
    }
    void IList.Insert(int nIndex, object aObject)
    {
      throw new NotSupportedException();
    }
    void IList.Remove(object aObject)
    {
      throw new NotSupportedException();
    }
    bool IList.Contains(object aObject)
    {
      return m_vaFolders.Contains(aObject);
    }
    void IList.Clear()
    {
      throw new NotSupportedException();
    }
    int IList.IndexOf(object aObject)
    {
      return m_vaFolders.IndexOf(aObject);
    }
    int IList.Add(object aObject)
    {
      throw new NotSupportedException();
    }
    bool IList.IsFixedSize 
    {
      get
      {
        return true;
      }
    }
    bool ICollection.IsSynchronized
    {
      get 
      {
        return m_vaFolders.IsSynchronized;
      }
    }
    int ICollection.Count
    {
      get 
      {
        return m_vaFolders.Count;
      }
    }
    void ICollection.CopyTo(Array vArray, int nIndex)
    {
      m_vaFolders.CopyTo(vArray, nIndex);
    }
    object		ICollection.SyncRoot	
    {
      get 
      {
        return m_vaFolders.SyncRoot;
      }
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return m_vaFolders.GetEnumerator();
    }
  }
}
