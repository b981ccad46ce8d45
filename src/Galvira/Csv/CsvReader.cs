/*
 * Parses delimited text from a TextReader one record at a time into a caller-supplied CsvRecord,
 * choosing a quoted CSV grammar or a separator-character format by the CsvFile's Asv flag. Chars
 * come through a 16K buffer via _ReadChar and _PeekChar, which refill it with _FillReadBuffer and
 * report end of input as -1. Both parsers write straight into the record's internal array. They
 * count values past its length without storing them, blank unused slots, and return the number of
 * values seen, with 0 meaning no record remained.
 */
using System;
using System.IO;
using System.Text;

namespace Galvira.Csv
{
  public class CsvReader : IDisposable
  {
    CsvFile m_aCsvFile;
    TextReader m_aTextReader;
    /// <summary>
    /// Counts only reads that returned at least one value, so reaching end of input leaves it
    /// unchanged.
    /// </summary>
    int m_nRecordNumber = 0;
    /// <summary>
    /// m_nReadOffset is the next unread char in m_vchReadBuffer and m_nEndOffset is one past the
    /// last valid char; when they meet the buffer must be refilled, and once m_fEndOfFile is set no
    /// further read is tried.
    /// </summary>
    int m_nReadOffset = 0;
    int m_nEndOffset = 0;
    char[] m_vchReadBuffer;
    bool m_fEndOfFile = false;
    const int CSVREADER_BUFSIZE = 16 * 1024;
    const int CSVREADER_STRINGBUILDERINITIALCAPACITY = 1024;

    #region Public methods

    public CsvReader(CsvFile aCsvFile,
                     TextReader aTextReader)
    {
      m_aCsvFile = aCsvFile;
      m_aTextReader = aTextReader;
      m_vchReadBuffer = new char[CSVREADER_BUFSIZE];
    }

    void IDisposable.Dispose() { this.Close(); }

    public void Close()
    {
      if (m_aTextReader != null)  {
        m_aTextReader.Close();
        m_aTextReader = null;
      }
    }

    public int RecordNumber
    {
      get { return m_nRecordNumber; }
    }

    /// <summary>
    /// The result can exceed aRecord.NumValues, because excess values are counted but dropped; 0
    /// means end of input.
    /// </summary>
    public int ReadRecord(CsvRecord aRecord)
    {
      if (aRecord == null) throw new ArgumentNullException();
      int nTotalSize;
      if (m_aCsvFile.Asv) {
        nTotalSize = _ReadRecordAsv(aRecord);
      } else {
        nTotalSize = _ReadRecordCsv(aRecord);
      }
      if (nTotalSize > 0) { m_nRecordNumber++; }
      return nTotalSize;
    }

    #endregion


    #region CSV parser

    enum ParseState { StartValue, QuotedValue, QuoteInQuotedValue,
                      VanillaValue, Done }

    /// <summary>
    /// Uses a state machine over single chars: StartValue decides whether a field is quoted,
    /// VanillaValue collects unquoted text, and QuotedValue collects text until the next quote.
    /// With a comma delimiter and a double-quote quote char, the line x,"a""b" gives the two values
    /// x and a"b.
    /// </summary>
    int _ReadRecordCsv(CsvRecord aCsvRecord)
    {
      // Trim leading empty lines.

      int ch;
      while (true) {
        ch = _PeekChar();
        if (ch < 0)  return 0;  // Hit EOF.
        if (ch != '\r' && ch != '\n') break;
        // Advancing the offset directly is valid because a successful peek leaves that char in the
        // buffer.
        m_nReadOffset++;
      }
      // After this point, there is at least one more char.

      StringBuilder sbValue = new StringBuilder(CSVREADER_STRINGBUILDERINITIALCAPACITY);
      ParseState nParseState = ParseState.StartValue;
      string[] vsValues = aCsvRecord.GetInternalValuesArray();
      int nMaxValues = vsValues.Length, nRecordSize = 0;
      char coDelimiter = m_aCsvFile.Comma, coQuote = m_aCsvFile.Quote;
      while (nParseState != ParseState.Done) {
        ch = _ReadChar();
        if (ch == '\r') {  // Change lone CR (or a CRLF) to LF in all cases.
          if (_PeekChar() == '\n') { m_nReadOffset++; }
          ch = '\n';
        }
        switch (nParseState)  {
          case ParseState.StartValue:
            if (ch == coQuote) {
              nParseState = ParseState.QuotedValue;
            } else if (ch == coDelimiter) {
              if (nRecordSize < nMaxValues) {
                vsValues[nRecordSize] = String.Empty;
              } else {
                // Throw away the excess value.
              }
              // The count rises even when the value is dropped, so the caller learns how many
              // values the line really had.
              nRecordSize++;
            } else if (ch == '\n' || ch == -1) {
              // A newline or end of input right after a delimiter yields a trailing empty value,
              // so a,b, followed by a newline gives three values.
              if (nRecordSize < nMaxValues) vsValues[nRecordSize] = String.Empty;
              nRecordSize++;
              nParseState = ParseState.Done;
            } else {
              sbValue.Append((char)ch);
              nParseState = ParseState.VanillaValue;
            }
            break;
          case ParseState.VanillaValue:
            if (ch == coDelimiter) {
              if (nRecordSize < nMaxValues) {
                vsValues[nRecordSize] = sbValue.ToString();
              }
              nRecordSize++;
              sbValue.Length = 0;  // Surely the shortest way to clear the StringBuilder.
              nParseState = ParseState.StartValue;
            } else if (ch == '\n' || ch == -1) {
              if (nRecordSize < nMaxValues) {
                vsValues[nRecordSize] = sbValue.ToString();
              }
              nRecordSize++;
              sbValue.Length = 0;
              nParseState = ParseState.Done;
            } else {
              sbValue.Append((char)ch);
            }
            break;
          case ParseState.QuotedValue:
            if (ch == coQuote) {
              nParseState = ParseState.QuoteInQuotedValue;
            } else {
              // End of input inside an open quoted value is a format error. A newline inside it is
              // kept as Environment.NewLine, so quoted values can span lines.
              if (ch == -1) throw new FormatException();
              if (ch == '\n') {
                sbValue.Append(Environment.NewLine);
              } else {
                sbValue.Append((char)ch);
              }
            }
            break;
          // After a quote inside a quoted value, a second quote is an escaped literal. A
          // delimiter, newline or end of input closes the value, and any other char is a format
          // error.
          case ParseState.QuoteInQuotedValue:
            if (ch == coQuote) {
              sbValue.Append((char)ch);
              nParseState = ParseState.QuotedValue;
            } else if (ch == coDelimiter) {
              if (nRecordSize < nMaxValues) {
                vsValues[nRecordSize] = sbValue.ToString();
              }
              nRecordSize++;
              sbValue.Length = 0;
              nParseState = ParseState.StartValue;
            } else if (ch == '\n' || ch == -1) {
              if (nRecordSize < nMaxValues) {
                vsValues[nRecordSize] = sbValue.ToString();
              }
              nRecordSize++;
              sbValue.Length = 0;
              nParseState = ParseState.Done;
            } else {
              throw new FormatException();
            }
            break;
        }
      }

      // Clear out any unfilled array elements.
      int nTotalSize = nRecordSize;
      // Setting the rest to empty means no value from an earlier record survives when the same
      // CsvRecord is reused.
      while (nRecordSize < nMaxValues) {
        vsValues[nRecordSize++] = String.Empty;
      }
      return nTotalSize;  // Number of values in this record.
    }

    /// <summary>
    /// Char 0x1F ends a field, and 0x1E or end of input ends the record. There is no quoting, so
    /// the delimiter and quote chars are literal. Only end of input at the very start returns 0.
    /// </summary>
    int _ReadRecordAsv(CsvRecord aRecord)
    {
      if (_PeekChar() < 0) { return 0; }

      // After this point, there is at least one more char.

      StringBuilder sbValue = new StringBuilder(CSVREADER_STRINGBUILDERINITIALCAPACITY);
      string[] vsValues = aRecord.GetInternalValuesArray();
      int nMaxValues = vsValues.Length, nRecordSize = 0;
      bool fWasCr = false;
      while (true) {
        int ch = _ReadChar();
        // fWasCr makes a CRLF pair produce one newline, while a lone CR or a lone LF each produce
        // one as well.
        if (ch == '\r') {  // Convert both lone CR chars and CRLF pairs to newlines.
          sbValue.Append(Environment.NewLine);
          fWasCr = true;
        } else if (ch == '\n') {
          if (fWasCr) {
            fWasCr = false;
          } else {
            sbValue.Append(Environment.NewLine);
          }
        } else {
          // Unit separator ends a field, record separator ends the record.
          if (ch == '\u001F' ||
              ch == '\u001E' ||
              ch == -1)
          {
            fWasCr = false;
            // Store the collected value.
            if (nRecordSize < nMaxValues) {
              vsValues[nRecordSize] = sbValue.ToString();
            } else {
              // Throw away the excess value.
            }
            nRecordSize++;
            sbValue.Length = 0;  // Surely the shortest way to clear a StringBuilder.
            if (ch == '\u001E') {
              break;
            } else if (ch == -1) {
              break;
            }
          } else {
            fWasCr = false;
            sbValue.Append((char)ch);
          }
        }
      }

      // Clear out any unfilled array elements.
      int nTotalSize = nRecordSize;
      while (nRecordSize < nMaxValues) {
        vsValues[nRecordSize++] = String.Empty;
      }
      return nTotalSize;  // Number of values in this record.
    }

    #endregion


    #region Helper methods

    int _ReadChar()
    {
      // Returns -1 instead of a char once the buffer cannot be refilled, which both parsers treat
      // as end of input.
      if (m_nReadOffset < m_nEndOffset) return m_vchReadBuffer[m_nReadOffset++];
      if (!_FillReadBuffer()) return -1;
      return m_vchReadBuffer[m_nReadOffset++];
    }

    int _PeekChar()
    {
      if (m_nReadOffset < m_nEndOffset) return m_vchReadBuffer[m_nReadOffset];
      if (!_FillReadBuffer()) return -1;
      return m_vchReadBuffer[m_nReadOffset];
    }

    /// <summary>
    /// Restarts at offset 0 on every refill, so it is only called once all buffered chars are
    /// consumed, as _ReadChar and _PeekChar ensure.
    /// </summary>
    bool _FillReadBuffer()
    {
      if (m_fEndOfFile) return false;
      m_nReadOffset = 0;
      m_nEndOffset = m_aTextReader.Read(m_vchReadBuffer, 0, CSVREADER_BUFSIZE);
      if (m_nEndOffset == 0)  {
        m_fEndOfFile = true;
        return false;
      }
      return true;
    }

    #endregion
  }
}
