using System;
using System.Security.Cryptography;
using System.Text;

namespace Galvira.Crypto
{
	/// <summary>
	/// Password-based encryption of short texts (cloud credentials in the app manifest, OAuth
	/// tokens in the settings). The key is PBKDF2-HMAC-SHA256 of the password over a random salt;
	/// the text is sealed with AES-256-GCM, so a wrong password or altered data makes Decrypt
	/// throw. The result is Base64 of salt (16) + nonce (12) + tag (16) + ciphertext.
	/// </summary>
	public class CrySimpleCrypt
	{
		private const int SALTSIZE = 16;
		private const int NONCESIZE = 12;
		private const int TAGSIZE = 16;
		private const int KEYSIZE = 32;
		private const int ROUNDS = 10000;

		private byte[] m_vbPassword = new byte[0];

		/// <summary>
		/// Sets the password for the following Encrypt and Decrypt calls. Null counts as empty.
		/// </summary>
		public void SetPassword(string sPassword)
		{
			m_vbPassword = Encoding.UTF8.GetBytes(sPassword ?? "");
		}

		public string Encrypt(string sPlainText)
		{
			byte[] vbPlain = Encoding.UTF8.GetBytes(sPlainText ?? "");
			byte[] vbData = new byte[SALTSIZE + NONCESIZE + TAGSIZE + vbPlain.Length];
			Span<byte> aSalt = vbData.AsSpan(0, SALTSIZE);
			Span<byte> aNonce = vbData.AsSpan(SALTSIZE, NONCESIZE);
			Span<byte> aTag = vbData.AsSpan(SALTSIZE + NONCESIZE, TAGSIZE);
			Span<byte> aCipher = vbData.AsSpan(SALTSIZE + NONCESIZE + TAGSIZE);
			RandomNumberGenerator.Fill(aSalt);
			RandomNumberGenerator.Fill(aNonce);

			byte[] vbKey = _DeriveKey(aSalt);
			using (AesGcm aAes = new AesGcm(vbKey, TAGSIZE))
			{
				aAes.Encrypt(aNonce, vbPlain, aCipher, aTag);
			}
			CryptographicOperations.ZeroMemory(vbKey);

			return Convert.ToBase64String(vbData);
		}

		/// <summary>
		/// Throws FormatException for text that is not Base64 or too short, and
		/// CryptographicException for a wrong password or altered data.
		/// </summary>
		public string Decrypt(string sCipherText)
		{
			byte[] vbData = Convert.FromBase64String(sCipherText);
			if (vbData.Length < SALTSIZE + NONCESIZE + TAGSIZE)
			{
				throw new FormatException("CrySimpleCrypt: encrypted text is too short");
			}
			ReadOnlySpan<byte> aSalt = vbData.AsSpan(0, SALTSIZE);
			ReadOnlySpan<byte> aNonce = vbData.AsSpan(SALTSIZE, NONCESIZE);
			ReadOnlySpan<byte> aTag = vbData.AsSpan(SALTSIZE + NONCESIZE, TAGSIZE);
			ReadOnlySpan<byte> aCipher = vbData.AsSpan(SALTSIZE + NONCESIZE + TAGSIZE);
			byte[] vbPlain = new byte[aCipher.Length];

			byte[] vbKey = _DeriveKey(aSalt);
			try
			{
				using (AesGcm aAes = new AesGcm(vbKey, TAGSIZE))
				{
					aAes.Decrypt(aNonce, aCipher, aTag, vbPlain);
				}
			}
			finally
			{
				CryptographicOperations.ZeroMemory(vbKey);
			}

			return Encoding.UTF8.GetString(vbPlain);
		}

		private byte[] _DeriveKey(ReadOnlySpan<byte> aSalt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(m_vbPassword, aSalt, ROUNDS, HashAlgorithmName.SHA256, KEYSIZE);
		}
	}
}
