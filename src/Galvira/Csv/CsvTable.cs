/*
 * Holds an ordered list of column names and uses it to move whole tables through CsvReader and
 * CsvWriter. ReadHeader fills the columns from the first record and must run on an empty table
 * before ReadTable. ReadTable then creates one table-bound CsvRecord per record, sized to the
 * column count. WriteHeader and WriteTable mirror this for output, and both need at least one
 * column.
 */
using System;
using System.Collections;
using System.IO;

using CsvReader = Galvira.Csv.CsvReader;
using CsvWriter = Galvira.Csv.CsvWriter;

namespace Galvira.Csv
{
  public class CsvTable
  {
    ArrayList m_vsColumns;

    #region Public methods

    public CsvTable()
    {
      m_vsColumns = new ArrayList();
    }

    /// <summary>
    /// Accepts empty and repeated names, unlike SetColumn, which rejects empty ones; with repeated
    /// names IndexOfColumn finds only the first.
    /// </summary>
    public void AddColumn(string sColumnName)
    {
      if (sColumnName == null) throw new ArgumentNullException();
      m_vsColumns.Add(sColumnName);
    }

    /// <summary>
    /// Compares while ignoring case, so Name and NAME match the same column; returns -1 if no
    /// column matches.
    /// </summary>
    public int IndexOfColumn(string sColumnName)
    {
      int nColCount = m_vsColumns.Count;
      for (int nOffset = 0;  nOffset < nColCount;  nOffset++) {
        if (0 == String.Compare(sColumnName, (string)m_vsColumns[nOffset], true)) {
          return nOffset;
        }
      }
      return -1;
    }

    public string GetColumn(int nColumnIndex)
    {
      if (nColumnIndex < 0 || m_vsColumns.Count <= nColumnIndex) {
        throw new ArgumentOutOfRangeException();
      }
      return (string)m_vsColumns[nColumnIndex];
    }

    public void SetColumn(int nColumnIndex,
                          string sColumnName)
    {
      if (nColumnIndex < 0 || m_vsColumns.Count <= nColumnIndex) {
        throw new ArgumentOutOfRangeException();
      }
      if (sColumnName == null) throw new ArgumentNullException();
      if (sColumnName.Length == 0) throw new ArgumentException();
      m_vsColumns[nColumnIndex] = sColumnName;
    }

    public int ColumnCount
    {
      get { return m_vsColumns.Count; }
    }

    public string[] Columns
    {
      // Returns a new array, so changing it does not change the table.
      get { return (string[])m_vsColumns.ToArray(typeof(string)); }
    }

    /// <summary>
    /// nMaxValues caps the number of columns: a header line of 5 values read with nMaxValues 3
    /// yields 3 columns and drops the rest. Empty input throws EndOfStreamException.
    /// </summary>
    public void ReadHeader(CsvReader aCsvReader,
                           int nMaxValues)
    {
      if (aCsvReader == null) throw new ArgumentNullException();
      if (nMaxValues <= 0) throw new ArgumentOutOfRangeException();
      if (m_vsColumns.Count != 0) { throw new InvalidOperationException(); }
      CsvRecord aHeaderRecord = new CsvRecord(nMaxValues);
      int nNumValues = aCsvReader.ReadRecord(aHeaderRecord);
      if (nNumValues <= 0) { throw new EndOfStreamException(); }
      m_vsColumns.Capacity = nNumValues;
      string[] vsValues = aHeaderRecord.GetInternalValuesArray();
      int nColCount = Math.Min(nNumValues, vsValues.Length);
      for (int nOffset = 0;  nOffset < nColCount;  nOffset++) {
        m_vsColumns.Add(vsValues[nOffset]);
      }
    }

    public void WriteHeader(CsvWriter aCsvWriter)
    {
      if (aCsvWriter == null) throw new ArgumentNullException();
      if (m_vsColumns.Count == 0) { throw new InvalidOperationException(); }
      int nColCount = m_vsColumns.Count;
      CsvRecord aHeaderRecord = new CsvRecord(nColCount);
      string[] vsValues = aHeaderRecord.GetInternalValuesArray();
      for (int nOffset = 0;  nOffset < nColCount;  nOffset++) {
        vsValues[nOffset] = (string)m_vsColumns[nOffset];
      }
      aCsvWriter.WriteRecord(aHeaderRecord);
    }

    public CsvRecords ReadTable(CsvReader aCsvReader)
    {
      if (aCsvReader == null) throw new ArgumentNullException();
      if (m_vsColumns.Count == 0) { throw new InvalidOperationException(); }
      CsvRecords vRecords = new CsvRecords(42);
      while (true) {
        CsvRecord aRecord = new CsvRecord(this);
        int nNumValues = aCsvReader.ReadRecord(aRecord);
        // Only end of input returns 0, since any non-empty line yields at least one value. Records
        // longer than the header keep just the first ColumnCount values, and shorter ones are
        // padded with empty strings.
        if (nNumValues == 0) { break; }
        vRecords.AddRecord(aRecord);
      }
      return vRecords;
    }

    public void WriteTable(CsvRecords vRecords,
                           CsvWriter aCsvWriter)
    {
      if (vRecords == null || aCsvWriter == null) throw new ArgumentNullException();
      if (m_vsColumns.Count == 0) { throw new InvalidOperationException(); }
      int nCount = vRecords.Count;
      for (int nRecOffset = 0;  nRecOffset < nCount;  nRecOffset++) {
        CsvRecord aRecord = vRecords[nRecOffset];
        aCsvWriter.WriteRecord(aRecord);
      }
      // Flushes the writer's buffer but leaves the TextWriter open for the caller.
      aCsvWriter.Flush();
    }

    #endregion
  }
}
