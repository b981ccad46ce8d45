using System;
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	/// <summary>
	/// Cryptographically strong random numbers (the password generator draws from here).
	/// </summary>
	public static class CryRandom
	{
		/// <summary>
		/// Fills nCount bytes of vbBuffer, starting at nOffset, with random bytes.
		/// </summary>
		public static void FillRandomBytes(byte[] vbBuffer, int nOffset, int nCount)
		{
			RandomNumberGenerator.Fill(new Span<byte>(vbBuffer, nOffset, nCount));
		}
	}
}
