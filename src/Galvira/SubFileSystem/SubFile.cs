using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Galvira.SubFileSystem
{
  /// <summary>
  /// A wallet file (.wlt): one file that holds named streams (entries of RootDir), the encrypted
  /// ones under a Serpent key derived from the password.
  /// Layout (little endian): magic "GSUBFILE", version, block size, file type GUID, file GUID,
  /// security flags, cipher, PBKDF2 iterations, salt, password verifier, entry count, then per
  /// entry its name, flags, length and stored bytes (IV + cipher text when encrypted), and last
  /// a SHA-256 of everything before it.
  /// Select reads the whole file; Open checks the password; every change (a write stream closed,
  /// an entry created or deleted, a password change) rewrites the whole file at once.
  /// </summary>
  public class SubFile
  {
    static readonly byte[] g_vbMagic = Encoding.ASCII.GetBytes("GSUBFILE");
    const int FILEVERSION = 1;
    const int CHECKSUMSIZE = 32;

    readonly object m_aSync = new object();
    string m_sFilename;
    int m_nBlockSize;
    Guid m_tTypeGuid;
    Guid m_tFileGuid;
    SubFileSecurityFlags m_nSecurityFlags;
    SubFileCipher m_nCipher;
    int m_nIterations;
    byte[] m_vbSalt;
    byte[] m_vbVerifier;
    byte[] m_vbKey;
    SubDir m_aRootDir;
    bool m_fOpen;
    bool m_fDirty;

    #region Properties

    /// <summary>
    /// The path given to Create or Select.
    /// </summary>
    public string Filename
    {
      get { return m_sFilename; }
    }

    /// <summary>
    /// The file's own GUID, made when the file was created.
    /// </summary>
    public Guid FileGuid
    {
      get { return m_tFileGuid; }
    }

    public SubFileSecurityFlags SecurityFlags
    {
      get { return m_nSecurityFlags; }
    }

    /// <summary>
    /// The directory of named streams; null unless the file is open (Create, or Select and Open).
    /// </summary>
    public SubDir RootDir
    {
      get { return m_fOpen ? m_aRootDir : null; }
    }

    #endregion

    #region Create, Select, Open, Close, ChangePassword

    /// <summary>
    /// Creates a new, empty file and leaves it open. nBlockSize is kept in the header;
    /// nSecurityLevel sets the PBKDF2 work (level 0: 100,000 iterations). An existing file is
    /// not overwritten.
    /// </summary>
    public SubFileResult Create(string sFilename, int nBlockSize, string sPassword, int nSecurityLevel,
                                Guid tTypeGuid, SubFileSecurityFlags nFlags, SubFileCipher nCipher)
    {
      lock (m_aSync)
      {
        _Reset();
        try
        {
          if (nCipher != SubFileCipher.Serpent20)
          {
            return SubFileResult.UnknownError;
          }
          if (File.Exists(sFilename))
          {
            return SubFileResult.UnknownError;
          }

          byte[] vbSalt = SubCrypto.NewSalt();
          int nIterations = SubCrypto.GetIterations(nSecurityLevel);
          byte[] vbKey;
          byte[] vbVerifier;
          SubCrypto.DeriveKey(sPassword, vbSalt, nIterations, out vbKey, out vbVerifier);

          m_sFilename = sFilename;
          m_nBlockSize = nBlockSize;
          m_tTypeGuid = tTypeGuid;
          m_tFileGuid = SubUtil.GenerateGUID();
          m_nSecurityFlags = nFlags;
          m_nCipher = nCipher;
          m_nIterations = nIterations;
          m_vbSalt = vbSalt;
          m_vbVerifier = vbVerifier;
          m_vbKey = vbKey;
          m_aRootDir = new SubDir(this);

          _WriteFile(_BuildImage(m_vbSalt, m_nIterations, m_vbVerifier, m_nSecurityFlags, null));
          m_fOpen = true;
          m_fDirty = true;
          return SubFileResult.Ok;
        }
        catch (Exception xError)
        {
          _Reset();
          return _ResultOf(xError);
        }
      }
    }

    /// <summary>
    /// Reads the file and its header (security flags, file GUID) without the password.
    /// xResult holds the exception behind an UnknownError or FileInUse, otherwise null.
    /// </summary>
    public SubFileResult Select(string sFilename, out Exception xResult)
    {
      xResult = null;
      lock (m_aSync)
      {
        _Reset();
        byte[] vbImage;
        try
        {
          vbImage = File.ReadAllBytes(sFilename);
        }
        catch (Exception xError)
        {
          xResult = xError;
          return _ResultOf(xError);
        }

        try
        {
          return _ParseImage(sFilename, vbImage);
        }
        catch (EndOfStreamException)
        {
          _Reset();
          return SubFileResult.PackageCorrupt;
        }
        catch (Exception xError)
        {
          _Reset();
          xResult = xError;
          return SubFileResult.UnknownError;
        }
      }
    }

    /// <summary>
    /// Opens a selected file with the password. A wrong password gives EvilPassword.
    /// </summary>
    public SubFileResult Open(string sPassword, out Exception xResult)
    {
      xResult = null;
      lock (m_aSync)
      {
        if (m_aRootDir == null)
        {
          xResult = new InvalidOperationException("SubFile.Open: no file selected");
          return SubFileResult.UnknownError;
        }

        try
        {
          byte[] vbKey;
          byte[] vbVerifier;
          SubCrypto.DeriveKey(sPassword, m_vbSalt, m_nIterations, out vbKey, out vbVerifier);
          if (!SubCrypto.VerifierMatches(m_vbVerifier, vbVerifier))
          {
            return SubFileResult.EvilPassword;
          }

          m_vbKey = vbKey;
          m_fOpen = true;
          m_fDirty = false;
          return SubFileResult.Ok;
        }
        catch (Exception xError)
        {
          xResult = xError;
          return SubFileResult.UnknownError;
        }
      }
    }

    /// <summary>
    /// Closes the file. Everything is on disk already; DirtyClose tells that the file was written
    /// since it was opened or created.
    /// </summary>
    public SubFileCloseResult Close()
    {
      lock (m_aSync)
      {
        SubFileCloseResult eResult = (m_fOpen && m_fDirty) ? SubFileCloseResult.DirtyClose : SubFileCloseResult.Ok;
        if (m_vbKey != null)
        {
          Array.Clear(m_vbKey, 0, m_vbKey.Length);
        }
        m_vbKey = null;
        m_aRootDir = null;
        m_fOpen = false;
        m_fDirty = false;
        return eResult;
      }
    }

    /// <summary>
    /// Sets a new password (new salt, key and verifier) on the open file, re-encrypts the
    /// encrypted entries and rewrites the file. On failure the old password stays.
    /// </summary>
    public SubFileResult ChangePassword(string sPassword, int nSecurityLevel, SubFileSecurityFlags nFlags)
    {
      lock (m_aSync)
      {
        if (!m_fOpen)
        {
          return SubFileResult.UnknownError;
        }

        try
        {
          byte[] vbSalt = SubCrypto.NewSalt();
          int nIterations = SubCrypto.GetIterations(nSecurityLevel);
          byte[] vbKey;
          byte[] vbVerifier;
          SubCrypto.DeriveKey(sPassword, vbSalt, nIterations, out vbKey, out vbVerifier);

          var vaStored = new Dictionary<SubDirEntry, byte[]>();
          foreach (SubDirEntry aEntry in m_aRootDir.Entries)
          {
            byte[] vbStored = aEntry.Stored;
            if (aEntry.IsEncrypted)
            {
              vbStored = SubCrypto.Encrypt(vbKey, SubCrypto.Decrypt(m_vbKey, vbStored));
            }
            vaStored[aEntry] = vbStored;
          }

          _WriteFile(_BuildImage(vbSalt, nIterations, vbVerifier, nFlags, vaStored));

          foreach (KeyValuePair<SubDirEntry, byte[]> aPair in vaStored)
          {
            aPair.Key.Stored = aPair.Value;
          }
          Array.Clear(m_vbKey, 0, m_vbKey.Length);
          m_vbKey = vbKey;
          m_vbSalt = vbSalt;
          m_nIterations = nIterations;
          m_vbVerifier = vbVerifier;
          m_nSecurityFlags = nFlags;
          m_fDirty = true;
          return SubFileResult.Ok;
        }
        catch (Exception xError)
        {
          return _ResultOf(xError);
        }
      }
    }

    #endregion

    #region Entry access (SubDir, SubDirEntry)

    internal object Sync
    {
      get { return m_aSync; }
    }

    /// <summary>
    /// The plain contents of an entry of the open file.
    /// </summary>
    internal byte[] ReadEntry(SubDirEntry aEntry)
    {
      lock (m_aSync)
      {
        _CheckOpen();
        if (aEntry.IsEncrypted)
        {
          return SubCrypto.Decrypt(m_vbKey, aEntry.Stored);
        }
        return (byte[])aEntry.Stored.Clone();
      }
    }

    /// <summary>
    /// Replaces the contents of an entry of the open file and rewrites the file.
    /// </summary>
    internal void WriteEntry(SubDirEntry aEntry, byte[] vbPlain)
    {
      lock (m_aSync)
      {
        _CheckOpen();
        aEntry.Stored = aEntry.IsEncrypted ? SubCrypto.Encrypt(m_vbKey, vbPlain) : (byte[])vbPlain.Clone();
        Flush();
      }
    }

    /// <summary>
    /// Rewrites the whole file from the open directory.
    /// </summary>
    internal void Flush()
    {
      lock (m_aSync)
      {
        _CheckOpen();
        m_fDirty = true;
        _WriteFile(_BuildImage(m_vbSalt, m_nIterations, m_vbVerifier, m_nSecurityFlags, null));
      }
    }

    #endregion

    #region Implementation

    void _CheckOpen()
    {
      if (!m_fOpen)
      {
        throw new InvalidOperationException("SubFile is not open");
      }
    }

    void _Reset()
    {
      if (m_vbKey != null)
      {
        Array.Clear(m_vbKey, 0, m_vbKey.Length);
      }
      m_sFilename = null;
      m_nBlockSize = 0;
      m_tTypeGuid = Guid.Empty;
      m_tFileGuid = Guid.Empty;
      m_nSecurityFlags = SubFileSecurityFlags.None;
      m_nCipher = SubFileCipher.Serpent20;
      m_nIterations = 0;
      m_vbSalt = null;
      m_vbVerifier = null;
      m_vbKey = null;
      m_aRootDir = null;
      m_fOpen = false;
      m_fDirty = false;
    }

    /// <summary>
    /// Maps an exception to a result: a file held by someone else is FileInUse, anything else
    /// UnknownError.
    /// </summary>
    static SubFileResult _ResultOf(Exception xError)
    {
      // ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33), as Windows reports them; on
      // Unix .NET reports a lock held by someone else with EWOULDBLOCK (11).
      if (xError is IOException && !(xError is FileNotFoundException) && !(xError is DirectoryNotFoundException))
      {
        int nCode = xError.HResult & 0xFFFF;
        if (nCode == 32 || nCode == 33 || xError.HResult == 11)
        {
          return SubFileResult.FileInUse;
        }
      }
      return SubFileResult.UnknownError;
    }

    SubFileResult _ParseImage(string sFilename, byte[] vbImage)
    {
      if (vbImage.Length < g_vbMagic.Length + CHECKSUMSIZE)
      {
        return SubFileResult.PackageCorrupt;
      }
      for (int i = 0; i < g_vbMagic.Length; i++)
      {
        if (vbImage[i] != g_vbMagic[i])
        {
          return SubFileResult.PackageCorrupt;
        }
      }

      int nBodyLength = vbImage.Length - CHECKSUMSIZE;
      byte[] vbChecksum = SHA256.HashData(new ReadOnlySpan<byte>(vbImage, 0, nBodyLength));
      if (!vbChecksum.AsSpan().SequenceEqual(new ReadOnlySpan<byte>(vbImage, nBodyLength, CHECKSUMSIZE)))
      {
        return SubFileResult.FileChecksum;
      }

      using (var aReader = new BinaryReader(new MemoryStream(vbImage, 0, nBodyLength, false), Encoding.UTF8))
      {
        aReader.ReadBytes(g_vbMagic.Length);
        if (aReader.ReadInt32() != FILEVERSION)
        {
          return SubFileResult.PackageCorrupt;
        }
        int nBlockSize = aReader.ReadInt32();
        Guid tTypeGuid = new Guid(_ReadExactly(aReader, 16));
        Guid tFileGuid = new Guid(_ReadExactly(aReader, 16));
        var nFlags = (SubFileSecurityFlags)aReader.ReadInt32();
        var nCipher = (SubFileCipher)aReader.ReadInt32();
        int nIterations = aReader.ReadInt32();
        byte[] vbSalt = _ReadExactly(aReader, SubCrypto.SALTSIZE);
        byte[] vbVerifier = _ReadExactly(aReader, SubCrypto.VERIFIERSIZE);
        if (nCipher != SubFileCipher.Serpent20 || nIterations <= 0)
        {
          return SubFileResult.PackageCorrupt;
        }

        var aRootDir = new SubDir(this);
        int nCount = aReader.ReadInt32();
        if (nCount < 0)
        {
          return SubFileResult.PackageCorrupt;
        }
        for (int i = 0; i < nCount; i++)
        {
          string sName = aReader.ReadString();
          var nEntryFlags = (SubDirEntryFlags)aReader.ReadInt32();
          int nLength = aReader.ReadInt32();
          if (nLength < 0 || aRootDir.Contains(sName))
          {
            return SubFileResult.PackageCorrupt;
          }
          aRootDir.Add(new SubDirEntry(this, sName, nEntryFlags, _ReadExactly(aReader, nLength)));
        }
        if (aReader.BaseStream.Position != nBodyLength)
        {
          return SubFileResult.PackageCorrupt;
        }

        m_sFilename = sFilename;
        m_nBlockSize = nBlockSize;
        m_tTypeGuid = tTypeGuid;
        m_tFileGuid = tFileGuid;
        m_nSecurityFlags = nFlags;
        m_nCipher = nCipher;
        m_nIterations = nIterations;
        m_vbSalt = vbSalt;
        m_vbVerifier = vbVerifier;
        m_aRootDir = aRootDir;
        return SubFileResult.Ok;
      }
    }

    static byte[] _ReadExactly(BinaryReader aReader, int nCount)
    {
      byte[] vbData = aReader.ReadBytes(nCount);
      if (vbData.Length != nCount)
      {
        throw new EndOfStreamException();
      }
      return vbData;
    }

    /// <summary>
    /// The file image of the open directory under the given header values. vaStored, where given,
    /// replaces the stored bytes of the entries (used by ChangePassword).
    /// </summary>
    byte[] _BuildImage(byte[] vbSalt, int nIterations, byte[] vbVerifier, SubFileSecurityFlags nFlags,
                       Dictionary<SubDirEntry, byte[]> vaStored)
    {
      var aBuffer = new MemoryStream();
      using (var aWriter = new BinaryWriter(aBuffer, Encoding.UTF8, true))
      {
        aWriter.Write(g_vbMagic);
        aWriter.Write(FILEVERSION);
        aWriter.Write(m_nBlockSize);
        aWriter.Write(m_tTypeGuid.ToByteArray());
        aWriter.Write(m_tFileGuid.ToByteArray());
        aWriter.Write((int)nFlags);
        aWriter.Write((int)m_nCipher);
        aWriter.Write(nIterations);
        aWriter.Write(vbSalt);
        aWriter.Write(vbVerifier);
        aWriter.Write(m_aRootDir.Count);
        foreach (SubDirEntry aEntry in m_aRootDir.Entries)
        {
          byte[] vbStored = vaStored != null ? vaStored[aEntry] : aEntry.Stored;
          aWriter.Write(aEntry.Name);
          aWriter.Write((int)aEntry.Flags);
          aWriter.Write(vbStored.Length);
          aWriter.Write(vbStored);
        }
      }
      byte[] vbChecksum = SHA256.HashData(new ReadOnlySpan<byte>(aBuffer.GetBuffer(), 0, (int)aBuffer.Length));
      aBuffer.Write(vbChecksum, 0, vbChecksum.Length);
      return aBuffer.ToArray();
    }

    /// <summary>
    /// Writes the image beside the file and moves it over the file, so a failed write leaves the
    /// old file whole.
    /// </summary>
    void _WriteFile(byte[] vbImage)
    {
      string sTempFile = m_sFilename + ".tmp";
      File.WriteAllBytes(sTempFile, vbImage);
      File.Move(sTempFile, m_sFilename, true);
    }

    #endregion
  }
}
