/*
 * Holds one record's values in a fixed-size string array. Values can be reached by position or,
 * when a CsvTable created the record, by column name through that table's case-insensitive lookup.
 * CsvReader and CsvWriter work on the array directly.
 */
using System;

namespace Galvira.Csv
{
  public class CsvRecord
  {
    CsvTable m_aTable;
    string[]  m_vsValues;

    #region Public methods

    public CsvRecord(int nNumValues)
    {
      if (nNumValues <= 0) { throw new ArgumentOutOfRangeException(); }
      m_vsValues = new string[nNumValues];
    }

    /// <summary>
    /// Sizes the array from the table's column count at this moment, so columns added later are not
    /// reflected.
    /// </summary>
    protected internal CsvRecord(CsvTable aTable)  // To be called from CsvTable only.
    {
      m_aTable = aTable;
      m_vsValues = new string[m_aTable.ColumnCount];
    }

    public CsvTable Table
    {
      get { return m_aTable; }
    }

    public int NumValues
    {
      get { return m_vsValues.Length; }
    }

    public string this[int nIndex]
    {
      get {
        if (nIndex < 0 || m_vsValues.Length <= nIndex) {
          throw new ArgumentOutOfRangeException();
        }
        return m_vsValues[nIndex];
      }
      set {
        if (nIndex < 0 || m_vsValues.Length <= nIndex) {
          throw new ArgumentOutOfRangeException();
        }
        m_vsValues[nIndex] = value;
      }
    }

    /// <summary>
    /// An unknown column name reads as null and writes to it are ignored, while a record with no
    /// table throws InvalidOperationException.
    /// </summary>
    public string this[string sColumnName]
    {
      get {
        if (sColumnName == null) throw new ArgumentNullException();
        if (sColumnName == "") throw new ArgumentException();
        if (m_aTable == null) throw new InvalidOperationException();
        int nOffset = m_aTable.IndexOfColumn(sColumnName);
        if (nOffset < 0 || m_vsValues.Length <= nOffset) {
          return null;
        }
        return m_vsValues[nOffset];
      }
      set {
        if (sColumnName == null) throw new ArgumentNullException();
        if (sColumnName == "") throw new ArgumentException();
        if (m_aTable == null) throw new InvalidOperationException();
        int nOffset = m_aTable.IndexOfColumn(sColumnName);
        if (nOffset >= 0 && nOffset < m_vsValues.Length) {
          m_vsValues[nOffset] = value;
        }
      }
    }

    /// <summary>
    /// Array.Clear sets every slot to null, which CsvWriter writes as an empty value.
    /// </summary>
    public void Clean()  // Clears all values in a CsvRecord.
    {
      Array.Clear(m_vsValues, 0, m_vsValues.Length);
    }

    /// <summary>
    /// Returns the live array rather than a copy, so readers and writers fill and read it in place.
    /// </summary>
    internal string[] GetInternalValuesArray()
    { return m_vsValues; }

    #endregion
  }
}
