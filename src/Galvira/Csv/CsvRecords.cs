/*
 * Keeps an ordered list of distinct CsvRecord instances in an ArrayList, exposed both through
 * typed methods and through the non-generic IList members, which cast and forward to the typed
 * ones. Adding or inserting an instance already held throws InvalidOperationException. A record's
 * identity is its reference, since CsvRecord defines no equality of its own. The sorting helpers
 * take an external IComparer, and BinarySearch is only meaningful once the list is ordered by that
 * same comparer.
 */
using System;
using System.Collections;

namespace Galvira.Csv
{
  public class CsvRecords : IList
  {
    ArrayList m_vaRecords;

    #region General methods

    internal CsvRecords(int nCapacity)
    {
      m_vaRecords = new ArrayList(nCapacity);
    }

    public int Count
    { get { return m_vaRecords.Count; } }

    public CsvRecord this[int nIndex]
    {
      get {
        if (nIndex < 0 || m_vaRecords.Count <= nIndex) { throw new ArgumentOutOfRangeException(); }
        return (CsvRecord)m_vaRecords[nIndex];
      }
      set {
        if (nIndex < 0 || m_vaRecords.Count <= nIndex) { throw new ArgumentOutOfRangeException(); }
        m_vaRecords[nIndex] = value;
      }
    }

    #endregion


    #region ArrayList data adapter methods.

    public void Clear()
    {
      m_vaRecords.Clear();
    }

    /// <summary>
    /// Returns the new record's position. The duplicate check compares against every record already
    /// held.
    /// </summary>
    public int AddRecord(CsvRecord aNewRecord)  // Return order index.
    {
      if (aNewRecord == null) { throw new ArgumentNullException(); }
      if (m_vaRecords.Contains(aNewRecord)) { throw new InvalidOperationException(); }
      return m_vaRecords.Add(aNewRecord);
    }

    public void RemoveAt(int nIndex)
    {
      if (nIndex < 0 || m_vaRecords.Count <= nIndex) { throw new ArgumentOutOfRangeException(); }
      m_vaRecords.RemoveAt(nIndex);
    }

    public void Remove(CsvRecord aRecord)
    {
      if (aRecord == null) { throw new ArgumentNullException(); }
      if (!m_vaRecords.Contains(aRecord)) { throw new InvalidOperationException(); }
      m_vaRecords.Remove(aRecord);
    }

    /// <summary>
    /// nIndex may equal Count, which appends.
    /// </summary>
    public void Insert(int nIndex, CsvRecord aRecord)
    {
      if (aRecord == null) { throw new ArgumentNullException(); }
      if (nIndex < 0 || m_vaRecords.Count < nIndex) { throw new ArgumentOutOfRangeException(); }
      if (m_vaRecords.Contains(aRecord)) { throw new InvalidOperationException(); }
      m_vaRecords.Insert(nIndex, aRecord);
    }

    /// <summary>
    /// Unlike ArrayList.IndexOf, a missing record throws instead of returning -1.
    /// </summary>
    public int IndexOf(CsvRecord aRecord)
    {
      if (aRecord == null) { throw new ArgumentNullException(); }
      if (!m_vaRecords.Contains(aRecord)) { throw new InvalidOperationException(); }
      return m_vaRecords.IndexOf(aRecord);
    }

    public bool Contains(CsvRecord aRecord)
    {
      if (aRecord == null) { throw new ArgumentNullException(); }
      return m_vaRecords.Contains(aRecord);
    }

    /// <summary>
    /// Returns the index of a match, or a negative number whose bitwise complement is the insertion
    /// point, as ArrayList.BinarySearch defines.
    /// </summary>
    public int BinarySearch(Object aValue, IComparer aComparer)
    {
      return m_vaRecords.BinarySearch(0, m_vaRecords.Count, aValue, aComparer);
    }

    /// <summary>
    /// Checks each adjacent pair, so empty and one-element lists count as sorted and equal
    /// neighbours are allowed.
    /// </summary>
    public bool IsSorted(IComparer aComparer)
    {
      int nCount = m_vaRecords.Count;
      for (int nOffset = 0;  nOffset < nCount - 1;  nOffset++) {
        if (aComparer.Compare(m_vaRecords[nOffset], m_vaRecords[nOffset+1]) > 0) {
          return false;
        }
      }
      return true;
    }

    bool IList.IsReadOnly
    { get { return false; } }

    object IList.this[int nIndex]
    {
      get {
        if (nIndex < 0 || m_vaRecords.Count <= nIndex) { throw new ArgumentOutOfRangeException(); }
        return m_vaRecords[nIndex];
      }
      set {
        if (nIndex < 0 || m_vaRecords.Count <= nIndex) { throw new ArgumentOutOfRangeException(); }
        // This also rejects null, since the is test yields false for null.
        if (!(value is CsvRecord)) { throw new ArgumentException(); }
        m_vaRecords[nIndex] = value;
      }
    }

    /// <summary>
    /// A non-CsvRecord argument fails the cast with InvalidCastException, while null reaches the
    /// typed method and raises ArgumentNullException.
    /// </summary>
    void IList.Insert(int nIndex, Object aObject)
    { Insert(nIndex, (CsvRecord)aObject); }

    void IList.Remove(Object aObject)
    { Remove((CsvRecord)aObject); }

    bool IList.Contains(Object aObject)
    { return Contains((CsvRecord)aObject); }

    int IList.IndexOf(Object aObject)
    { return IndexOf((CsvRecord)aObject); }

    int IList.Add(Object aObject)
    { return AddRecord((CsvRecord)aObject); }

    bool IList.IsFixedSize
    { get { return false; } }

    bool ICollection.IsSynchronized
    { get { return m_vaRecords.IsSynchronized; } }

    void ICollection.CopyTo(Array vArray, Int32 nIndex)
    { m_vaRecords.CopyTo(vArray, nIndex); }

    object ICollection.SyncRoot
    { get { return m_vaRecords.SyncRoot; } }

    IEnumerator System.Collections.IEnumerable.GetEnumerator()
    { return m_vaRecords.GetEnumerator(); }

    #endregion
  }
}
