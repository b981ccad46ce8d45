using System;

namespace Galvira.SubFileSystem
{
  /// <summary>
  /// Result of SubFile.Select, Open, Create and ChangePassword. Ok and Success are the same value (0).
  /// </summary>
  public enum SubFileResult
  {
    Ok = 0,
    Success = Ok,
    /// <summary>Any other failure; the out Exception, where there is one, tells more.</summary>
    UnknownError,
    /// <summary>The password does not match the file's password verifier.</summary>
    EvilPassword,
    /// <summary>The file's checksum does not match its contents.</summary>
    FileChecksum,
    /// <summary>Another process holds the file.</summary>
    FileInUse,
    /// <summary>The file is not a SubFile, is truncated, or has an unknown version or cipher.</summary>
    PackageCorrupt,
    /// <summary>Used by keychains (cloud entries must be merged first); SubFile does not return it.</summary>
    Busy
  }

  /// <summary>
  /// Result of SubFile.Close.
  /// </summary>
  public enum SubFileCloseResult
  {
    /// <summary>Nothing was written since the file was opened or created.</summary>
    Ok = 0,
    /// <summary>The file was written since it was opened or created.</summary>
    DirtyClose
  }

  /// <summary>
  /// Security flags kept in the file header.
  /// </summary>
  [Flags]
  public enum SubFileSecurityFlags
  {
    None = 0
  }

  /// <summary>
  /// Cipher of the encrypted entries.
  /// </summary>
  public enum SubFileCipher
  {
    /// <summary>Serpent (BouncyCastle SerpentEngine), 256-bit key, CBC with a random IV per entry, PKCS7 padding.</summary>
    Serpent20 = 1
  }

  /// <summary>
  /// Flags of one named stream in the SubFile.
  /// </summary>
  [Flags]
  public enum SubDirEntryFlags
  {
    None = 0,
    /// <summary>The stream is kept encrypted under the key from the password.</summary>
    Encrypted = 1
  }
}
