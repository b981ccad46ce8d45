using System;
using System.IO;

namespace Galvira.SubFileSystem
{
  /// <summary>
  /// One named stream of a SubFile.
  /// </summary>
  public class SubDirEntry
  {
    readonly SubFile m_aFile;
    readonly string m_sName;
    readonly SubDirEntryFlags m_nFlags;
    byte[] m_vbStored;

    internal SubDirEntry(SubFile aFile, string sName, SubDirEntryFlags nFlags, byte[] vbStored)
    {
      m_aFile = aFile;
      m_sName = sName;
      m_nFlags = nFlags;
      m_vbStored = vbStored;
    }

    /// <summary>
    /// A read-only stream of the entry's (decrypted) contents.
    /// </summary>
    public Stream OpenRead()
    {
      return new MemoryStream(m_aFile.ReadEntry(this), false);
    }

    /// <summary>
    /// A stream that replaces the entry's contents; they are stored (and the file rewritten)
    /// when the stream is closed or disposed.
    /// </summary>
    public Stream OpenWrite()
    {
      return new WriteStream(this);
    }

    internal string Name
    {
      get { return m_sName; }
    }

    internal SubDirEntryFlags Flags
    {
      get { return m_nFlags; }
    }

    internal bool IsEncrypted
    {
      get { return (m_nFlags & SubDirEntryFlags.Encrypted) != 0; }
    }

    /// <summary>
    /// The bytes as kept in the file: the IV and cipher text when encrypted, else the contents.
    /// </summary>
    internal byte[] Stored
    {
      get { return m_vbStored; }
      set { m_vbStored = value; }
    }

    /// <summary>
    /// Collects what is written and hands it to the entry once, on Close/Dispose.
    /// </summary>
    class WriteStream : MemoryStream
    {
      readonly SubDirEntry m_aEntry;
      bool m_fCommitted;

      internal WriteStream(SubDirEntry aEntry)
      {
        m_aEntry = aEntry;
      }

      protected override void Dispose(bool fDisposing)
      {
        try
        {
          if (fDisposing && !m_fCommitted)
          {
            m_fCommitted = true;
            m_aEntry.m_aFile.WriteEntry(m_aEntry, ToArray());
          }
        }
        finally
        {
          base.Dispose(fDisposing);
        }
      }
    }
  }
}
