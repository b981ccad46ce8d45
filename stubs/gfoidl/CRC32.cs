// Stand-in for the outside library gfoidl.HashFunktionen (its CRC32), which no package registry
// serves. It hands on to System.IO.Hashing.Crc32 (the IEEE 802.3 CRC-32).
using System.IO.Hashing;
using System.Text;

namespace gfoidl.HashFunktionen
{
  public static class CRC32
  {
    /// <summary>
    /// The CRC-32 of the string's UTF-8 bytes, as a signed int (the keychain model uses it as
    /// the OID of an entry, WalletFolder.cs: CRC32 of the entry GUID).
    /// </summary>
    public static int GetHash(string sText)
    {
      uint nCrc = Crc32.HashToUInt32(Encoding.UTF8.GetBytes(sText));
      return unchecked((int)nCrc);
    }
  }
}
