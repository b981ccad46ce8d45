using System.IO;
using System.Text;

namespace Galvira.Csv
{
/// <summary>
/// A class that represents a CSV file.
/// </summary>
/// 
public class CsvFile
{
#region Public constants

  /// <summary>
  /// The default field separator character for CSV files.
  /// </summary>
  public const char CSV_DEFAULTCOMMA = ';';

  /// <summary>
  /// The default quote character for CSV files.
  /// </summary>
  public const char CSV_DEFAULTQUOTE = '"';

  /// <summary>
  /// The field separator character for ASV (ASCII Separated Values) files.
  /// </summary>
  public const char CSV_ASCIIUNITSEPARATOR = (char)0x1F;

  /// <summary>
  /// The record separator character for ASV (ASCII Separated Values) files.
  /// </summary>
  public const char CSV_ASCIIRECORDSEPARATOR = (char)0x1E;

#endregion

/// <summary>
/// Constructs an uninitialized <c>CsvFile</c> instance.
/// </summary>

  public CsvFile()
  {
    // Index 0 and 1 of the special-character array must track Comma and Quote, which their setters
    // keep in step.
    m_chComma = CSV_DEFAULTCOMMA;
    m_chQuote = CSV_DEFAULTQUOTE;
    // Fields holding any of these characters need quoting when written.
    m_vchSpecialChars = new char[4];
    m_vchSpecialChars[0] = CSV_DEFAULTCOMMA;
    m_vchSpecialChars[1] = CSV_DEFAULTQUOTE;
    m_vchSpecialChars[2] = '\r';
    m_vchSpecialChars[3] = '\n';
  }

  /// <summary>
  /// Gets or sets the current field separator for the CSV file.
  /// </summary>
  public char Comma
  {
    get
    {
      return m_chComma;
    }
    set
    {
      m_chComma = value;
      m_vchSpecialChars[0] = value;
    }
  }

  /// <summary>
  /// Gets or sets the current quote character for the CSV file.
  /// </summary>
  public char Quote
  {
    get
    {
      return m_chQuote;
    }
    set
    {
      m_chQuote = value;
      m_vchSpecialChars[1] = value;
    }
  }

  /// <summary>
  /// Gets or sets a boolean value that specifies whether the CSV file has a
  /// header record.
  /// </summary>
  public bool Header
  {
    get
    {
      return m_fHeader;
    }
    set
    {
      m_fHeader = value;
    }
  }

  /// <summary>
  /// Gets or sets a boolean value that specifies whether the CSV file is an
  /// ASV (ASCII Separated Values) file.
  /// </summary>
  public bool Asv
  {
    get
    {
      return m_fAsv;
    }
    set
    {
      // This only records the flag; Comma is not changed to the ASCII unit separator here.
      m_fAsv = value;
    }
  }

  public CsvReader OpenRead(string sFilename, Encoding aEncoding)
  {
    StreamReader aReader = new StreamReader(sFilename, aEncoding);

    return new CsvReader(this, aReader);
  }

  public CsvWriter Create(string sFilename, Encoding aEncoding)
  {
    // The file is overwritten, not appended to.
    StreamWriter aWriter = new StreamWriter(sFilename, false, aEncoding);

    return new CsvWriter(this, aWriter);
  }

  /// <summary>
  /// Returns the live array, so later Comma or Quote changes show up in readers and writers already
  /// opened.
  /// </summary>
  internal char[] GetInternalSpecialCharsArray()
  {
    return m_vchSpecialChars;
  }

#region Private fields

  private char m_chComma;
  private char m_chQuote;
  private char[] m_vchSpecialChars;
  private bool m_fHeader;
  private bool m_fAsv;

#endregion
}

}
