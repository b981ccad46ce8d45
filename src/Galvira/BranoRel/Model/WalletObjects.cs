/*
 * Keeps a folder's objects in a list sorted by ascending OID and provides comparers for OID order
 * and name order. Public insert and delete save the folder's table at once, while the Internal
 * variants only change the list. Each insert sets the object's back reference to this collection
 * and each removal clears it, and WalletObject uses that reference to decide whether a change is
 * saved.
 */
using System;
using System.Collections;
using Galvira.Csv;
using Galvira.Util;

namespace Galvira.BranoRel.Model
{
  /// <summary>
  /// Either side may be an IWalletObject or a boxed int OID, so a sorted list of objects can be
  /// searched with a bare OID; any other type fails the cast. Example: an object with OID 7
  /// compared with 9 gives -2.
  /// </summary>
  internal sealed class WalletObjectComparer : IComparer
  {
    public int Compare(object x, object y)
    {
      IWalletObject aWalletX = x as IWalletObject;
      int nOIDX;
      if (aWalletX != null)
      {
        nOIDX = aWalletX.OID;
      }
      else
      {
        nOIDX = (int)x;
      }
      IWalletObject aWalletY = y as IWalletObject;
      int nOIDY;
      if (aWalletY != null)
      {
        nOIDY = aWalletY.OID;
      }
      else
      {
        nOIDY = (int)y;
      }
      return nOIDX - nOIDY;
    }

    /// <summary>
    /// Shared instance; the comparer holds no state.
    /// </summary>
    public static WalletObjectComparer Comparer = new WalletObjectComparer();
  }
  /// <summary>
  /// Orders by name without regard to case; values that are not wallet objects compare by ToString.
  /// </summary>
  internal sealed class WalletObjectNameComparer : IComparer
  {
    public int Compare(object x, object y)
    {
      IWalletObject aWalletX = x as IWalletObject;
      string sNameX;
      if (aWalletX != null)
      {
        sNameX = aWalletX.Name;
      }
      else
      {
        sNameX = x.ToString();
      }
      IWalletObject aWalletY = y as IWalletObject;
      string sNameY;
      if (aWalletY != null)
      {
        sNameY = aWalletY.Name;
      }
      else
      {
        sNameY = y.ToString();
      }
      return string.Compare(sNameX, sNameY, true);
    }

    public static WalletObjectNameComparer Comparer = new WalletObjectNameComparer();
  }

  public sealed class 
  WalletObjects : ICollection
  {
    private WalletFolder                               m_aFolder;
    private ArrayList                                  m_vObjects;

    internal	
    WalletObjects(WalletFolder aFolder)
    {
      m_aFolder	= aFolder;
      m_vObjects = new ArrayList();
    }

    public int Count
    {
      get
      {
        return m_vObjects.Count;
      }
    }

    public
    WalletObject
    GetObject(int nOID)
    {
      int nIndex = _Find(nOID);
      if (nIndex >= 0)
      {
        return (WalletObject)m_vObjects[nIndex];
      }
      return null;
    }

    public 
    int
    InsertObject(WalletObject aObject)
    {
      int nIndex = InternalInsertObject(aObject);
      m_aFolder.SaveTable();
      return nIndex;
    }

    public 
    bool
    DeleteObject(int nOID)
    {
      WalletObject aObject = InternalRemoveObject(nOID);
      if (aObject != null)
      {
        aObject.OnDeleteObject();
        m_aFolder.SaveTable();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Runs each object's delete hook and detaches it, then deletes the folder's whole table
    /// instead of saving an empty one.
    /// </summary>
    public
    void
    DeleteAllObjects()
    {
      foreach (WalletObject aObject in m_vObjects)
      {
        aObject.OnDeleteObject();
        aObject.SetObjectsCollection(null);
      }
      m_vObjects.Clear();
      m_aFolder.DeleteTable();
    }

    public WalletObject this[int nIndex] 
    { 
      get
      {
        // An out-of-range index returns null instead of throwing.
        if (nIndex < 0 || nIndex >= m_vObjects.Count)
        {
          return null;
        }
        return (WalletObject)m_vObjects[nIndex];
      }
    }
    public int IndexOfObject(int nOID)
    {
      int nIndex = _Find(nOID);
      if (nIndex >= 0)
      {
        return nIndex;
      }
      return (-1);
    }
    public void CopyTo(Array vArray, int nIndex)
    {
      m_vObjects.CopyTo(vArray, nIndex);
    }
    public IEnumerator GetEnumerator()
    {
      return m_vObjects.GetEnumerator();
    }
    bool ICollection.IsSynchronized
    {
      get 
      {
        return m_vObjects.IsSynchronized;
      }
    }
    object ICollection.SyncRoot	
    {
      get 
      {
        return m_vObjects.SyncRoot;
      }
    }

    internal int InternalInsertObject(WalletObject aObject)
    {
      // Although the public API lets client code set the OIDs, the Wallet and its Storage 
      // need to ensure that the objects are always OID ordered, and that the OIDs are always unique.
      int nIndex = _Find(aObject.OID);

      if (nIndex < 0)
      {
        // Not found. Insert before index.
        nIndex = ~nIndex;
        m_vObjects.Insert(nIndex, aObject);   
      }
      else
      {
        // An existing OID is overwritten in place, so OIDs stay unique.
        m_vObjects[nIndex] = aObject;
      }
      // Attaching makes later changes to the object save this folder's table.
      aObject.SetObjectsCollection(this);
      return nIndex;
    }
    internal 
    WalletObject 
    InternalRemoveObject(int nOID)
    {
      int nIndex = _Find(nOID);
      if (nIndex >= 0)
      {
        return InternalRemoveAt(nIndex);
      }
      return null;
    }
    internal 
    WalletObject 
    InternalRemoveAt(int nIndex)
    {
      if (nIndex < 0 || nIndex >= m_vObjects.Count)
      {
        return null;
      }
      WalletObject aObject = (WalletObject)m_vObjects[nIndex];
      m_vObjects.RemoveAt(nIndex);   
      // Detaching stops later changes to the removed object from saving this folder's table.
      aObject.SetObjectsCollection(null);
      return aObject;
    }
    /// <summary>
    /// Linear scan of the OID ordered list; when the OID is absent it returns the bitwise
    /// complement of the insertion point, as a binary search does.
    /// </summary>
    private int _Find(int nOID)
    {
      for (int nIndex = 0; nIndex < m_vObjects.Count; nIndex++)
      {
        WalletObject aObject = (WalletObject)m_vObjects[nIndex];
        if (aObject.OID == nOID)
        {
          return nIndex;
        }
        // The early exit relies on ascending order: once a larger OID appears, the wanted one
        // cannot follow.
        if (aObject.OID > nOID)
        {
          return ~nIndex;
        }
      }
      // The OID is larger than all stored ones, so the insertion point is the end of the list.
      return ~m_vObjects.Count;
    }
  }
}
