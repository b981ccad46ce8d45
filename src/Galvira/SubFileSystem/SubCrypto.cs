using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace Galvira.SubFileSystem
{
  /// <summary>
  /// The key from the password (PBKDF2, SHA-256) and the Serpent encryption of entries
  /// (CBC, PKCS7 padding, a random 16-byte IV stored in front of the cipher text).
  /// </summary>
  internal static class SubCrypto
  {
    internal const int SALTSIZE = 16;
    internal const int KEYSIZE = 32;
    internal const int VERIFIERSIZE = 32;
    const int IVSIZE = 16;

    /// <summary>
    /// PBKDF2 iterations at password security level 0; each further level adds as many again.
    /// </summary>
    const int BASEITERATIONS = 100000;

    internal static int GetIterations(int nLevel)
    {
      return BASEITERATIONS * (1 + Math.Max(0, nLevel));
    }

    internal static byte[] NewSalt()
    {
      return RandomNumberGenerator.GetBytes(SALTSIZE);
    }

    /// <summary>
    /// Derives the entry key and the password verifier from the password: the first KEYSIZE
    /// bytes of PBKDF2 are the key, the next VERIFIERSIZE bytes the verifier kept in the header.
    /// </summary>
    internal static void DeriveKey(string sPassword, byte[] vbSalt, int nIterations, out byte[] vbKey, out byte[] vbVerifier)
    {
      byte[] vbPassword = Encoding.UTF8.GetBytes(sPassword ?? "");
      byte[] vbDerived = Rfc2898DeriveBytes.Pbkdf2(vbPassword, vbSalt, nIterations, HashAlgorithmName.SHA256, KEYSIZE + VERIFIERSIZE);
      vbKey = new byte[KEYSIZE];
      vbVerifier = new byte[VERIFIERSIZE];
      Buffer.BlockCopy(vbDerived, 0, vbKey, 0, KEYSIZE);
      Buffer.BlockCopy(vbDerived, KEYSIZE, vbVerifier, 0, VERIFIERSIZE);
    }

    internal static bool VerifierMatches(byte[] vbExpected, byte[] vbActual)
    {
      return CryptographicOperations.FixedTimeEquals(vbExpected, vbActual);
    }

    internal static byte[] Encrypt(byte[] vbKey, byte[] vbPlain)
    {
      byte[] vbIV = RandomNumberGenerator.GetBytes(IVSIZE);
      byte[] vbCipher = _Run(true, vbKey, vbIV, vbPlain, 0, vbPlain.Length);
      byte[] vbResult = new byte[IVSIZE + vbCipher.Length];
      Buffer.BlockCopy(vbIV, 0, vbResult, 0, IVSIZE);
      Buffer.BlockCopy(vbCipher, 0, vbResult, IVSIZE, vbCipher.Length);
      return vbResult;
    }

    internal static byte[] Decrypt(byte[] vbKey, byte[] vbStored)
    {
      if (vbStored.Length < IVSIZE)
      {
        throw new CryptographicException("Encrypted entry is too short");
      }
      byte[] vbIV = new byte[IVSIZE];
      Buffer.BlockCopy(vbStored, 0, vbIV, 0, IVSIZE);
      try
      {
        return _Run(false, vbKey, vbIV, vbStored, IVSIZE, vbStored.Length - IVSIZE);
      }
      catch (InvalidCipherTextException xError)
      {
        throw new CryptographicException("Encrypted entry cannot be decrypted", xError);
      }
    }

    static byte[] _Run(bool fEncrypt, byte[] vbKey, byte[] vbIV, byte[] vbInput, int nOffset, int nLength)
    {
      var aCipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new SerpentEngine()), new Pkcs7Padding());
      aCipher.Init(fEncrypt, new ParametersWithIV(new KeyParameter(vbKey), vbIV));
      return aCipher.DoFinal(vbInput, nOffset, nLength);
    }
  }
}
