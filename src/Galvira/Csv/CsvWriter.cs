/*
 * Formats CsvRecord values as quoted CSV or as separator-delimited ASV text, chosen by the
 * CsvFile's Asv flag. Output goes into a 16K char buffer that is handed to the TextWriter whenever
 * it fills and on Flush or Close. WriteRecord is the entry point, and each call emits exactly one
 * record, terminator included. Nothing reaches the TextWriter until the buffer fills or Flush
 * runs.
 */
using System.IO;

namespace Galvira.Csv
{
  public class CsvWriter : System.IDisposable
  {
    CsvFile m_aCsvFile;
    TextWriter m_aTextWriter;
    int m_nRecordNumber = 0;
    /// <summary>
    /// Number of buffered chars not yet written to the TextWriter.
    /// </summary>
    int m_nWriteOffset = 0;
    char[] m_vchWriteBuffer;
    const int CSVWRITER_BUFSIZE = 16 * 1024;

    #region Public methods

    public CsvWriter(CsvFile aCsvFile,
                     TextWriter aTextWriter)
    {
      m_aCsvFile = aCsvFile;
      m_aTextWriter = aTextWriter;
      m_vchWriteBuffer = new char[CSVWRITER_BUFSIZE];
    }

    void System.IDisposable.Dispose() { this.Close(); }

    public void Flush()  // Write from write buffer to TextWriter.
    {
      if (m_nWriteOffset > 0) {
        m_aTextWriter.Write(m_vchWriteBuffer, 0, m_nWriteOffset);
        m_nWriteOffset = 0;
      }
    }

    /// <summary>
    /// Flushes before closing so buffered chars are not lost; a second call finds nothing to write
    /// and no writer to close.
    /// </summary>
    public void Close()
    {
      this.Flush();
      if (m_aTextWriter != null)  {
        m_aTextWriter.Close();
        m_aTextWriter = null;
      }
    }

    public int RecordNumber
    {
      get { return m_nRecordNumber; }
    }

    public void WriteRecord(CsvRecord aRecord)
    {
      if (aRecord == null) throw new System.ArgumentNullException();
      m_nRecordNumber++;
      if (m_aCsvFile.Asv) {
        _WriteRecordAsv(aRecord);
      } else {
        _WriteRecordCsv(aRecord);
      }
    }

    #endregion

    #region ASV writer

    /// <summary>
    /// Every line break form, whether CR, LF or CRLF, becomes CRLF, and a null value is written as
    /// empty. Values are separated by 0x1F and the record ends with 0x1E, matching what CsvReader's
    /// ASV parser splits on.
    /// </summary>
    void _WriteRecordAsv(CsvRecord aRecord)
    {
      string[] vsValues = aRecord.GetInternalValuesArray();
      int nCount = vsValues.Length, nOffset = 0;
      while (true) {
        // Null fields are written as empty values.
        if (vsValues[nOffset] != null) {
          int nLength = vsValues[nOffset].Length;
          bool fWasCr = false;
          for (int nCharOffset = 0;  nCharOffset < nLength;  nCharOffset++) {
            char ch = vsValues[nOffset][nCharOffset];
            if (ch == '\r') {
              _WriteChar('\r');
              _WriteChar('\n');
              fWasCr = true;
            } else if (ch == '\n') {
              if (fWasCr) {
                fWasCr = false;
              } else {
                _WriteChar('\r');
                _WriteChar('\n');
              }
            } else {
              _WriteChar(ch);
              fWasCr = false;
            }
          }
        }
        nOffset++;

        // After the last value, terminate the record.
        if (nOffset == nCount) {
          _WriteChar('\u001E');
          return;
        }
        _WriteChar('\u001F');
      }
    }

    #endregion

    #region CSV writer

    void _WriteRecordCsv(CsvRecord aRecord)
    {
      char coDelimiter = m_aCsvFile.Comma, coQuote = m_aCsvFile.Quote;
      int nCount = aRecord.NumValues;
      char[] vchReservedChars = m_aCsvFile.GetInternalSpecialCharsArray();
      for (int nOffset = 0;  nOffset < nCount;  nOffset++) {
        if (nOffset > 0) { _WriteChar(coDelimiter); }
        string sOldValue = aRecord[nOffset];
        // A null value writes nothing between its delimiters, so it reads back as an empty string.
        if (sOldValue != null) {
          int nOldLength = sOldValue.Length;
          // A value is quoted when it has a leading or trailing space or contains any char from
          // the file's special-chars array; for example, a space followed by x is written wrapped
          // in quote chars.
          bool fQuoteWholeValue = sOldValue.StartsWith(" ") ||
                                  sOldValue.EndsWith(" ") ||
                                  sOldValue.IndexOfAny(vchReservedChars) >= 0;
          if (fQuoteWholeValue) _WriteChar(coQuote);
          for (int nCharOffset = 0;  nCharOffset < nOldLength;  nCharOffset++) {
            char ch1 = sOldValue[nCharOffset];
            if (ch1 == '\r')  {
              ch1 = '\n';  // Change CR or CRLF to an LF.
              if (nCharOffset + 1 < nOldLength) {
                char ch2 = sOldValue[nCharOffset + 1];
                if (ch2 == '\n')  nCharOffset++;  // Skip the LF next round.
              }
            }
            // Double the CSV quote char wherever it appears.
            if (ch1 == coQuote) {
              _WriteChar(coQuote);
              _WriteChar(coQuote);
            } else {
              _WriteChar(ch1);
            }
          }
          if (fQuoteWholeValue) _WriteChar(coQuote);
        }
      }
      _WriteChar('\r');  // Always terminate a line with CRLF, even the last one.
      _WriteChar('\n');
    }
    #endregion

    /// <summary>
    /// Writes the whole buffer as soon as its last slot is filled, so the offset is always below
    /// the array length on entry.
    /// </summary>
    void _WriteChar(char ch)
    {
      m_vchWriteBuffer[m_nWriteOffset++] = ch;
      if (m_nWriteOffset == CSVWRITER_BUFSIZE) {
        m_aTextWriter.Write(m_vchWriteBuffer);
        m_nWriteOffset = 0;
      }
    }
  }
}
