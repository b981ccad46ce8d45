using System;
using System.Collections.Generic;

namespace Galvira.SubFileSystem
{
  /// <summary>
  /// The directory of named streams of a SubFile (SubFile.RootDir). Names are case-sensitive.
  /// Creating or deleting an entry rewrites the file.
  /// </summary>
  public class SubDir
  {
    readonly SubFile m_aFile;
    readonly Dictionary<string, SubDirEntry> m_vaEntries = new Dictionary<string, SubDirEntry>(StringComparer.Ordinal);

    internal SubDir(SubFile aFile)
    {
      m_aFile = aFile;
    }

    /// <summary>
    /// The entry with this name, or null.
    /// </summary>
    public SubDirEntry GetEntry(string sName)
    {
      lock (m_aFile.Sync)
      {
        SubDirEntry aEntry;
        return m_vaEntries.TryGetValue(sName, out aEntry) ? aEntry : null;
      }
    }

    /// <summary>
    /// Adds an empty entry. The name must not be in use.
    /// </summary>
    public SubDirEntry CreateEntry(string sName, SubDirEntryFlags nFlags)
    {
      if (string.IsNullOrEmpty(sName))
      {
        throw new ArgumentException("Entry name is empty", "sName");
      }
      lock (m_aFile.Sync)
      {
        if (m_vaEntries.ContainsKey(sName))
        {
          throw new ArgumentException("Entry exists: " + sName, "sName");
        }
        var aEntry = new SubDirEntry(m_aFile, sName, nFlags, null);
        m_vaEntries.Add(sName, aEntry);
        // An encrypted entry is stored encrypted even when empty.
        m_aFile.WriteEntry(aEntry, new byte[0]);
        return aEntry;
      }
    }

    /// <summary>
    /// Removes the entry with this name; false when there is none.
    /// </summary>
    public bool DeleteEntry(string sName)
    {
      lock (m_aFile.Sync)
      {
        if (!m_vaEntries.Remove(sName))
        {
          return false;
        }
        m_aFile.Flush();
        return true;
      }
    }

    internal int Count
    {
      get { return m_vaEntries.Count; }
    }

    internal IEnumerable<SubDirEntry> Entries
    {
      get { return m_vaEntries.Values; }
    }

    internal bool Contains(string sName)
    {
      return m_vaEntries.ContainsKey(sName);
    }

    internal void Add(SubDirEntry aEntry)
    {
      m_vaEntries.Add(aEntry.Name, aEntry);
    }
  }
}
