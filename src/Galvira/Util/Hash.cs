using System;
using System.Security.Cryptography;

namespace Galvira.Util
{
	/// <summary>
	/// Incremental SHA-256: feed data with HashCore, take the digest once with HashFinal.
	/// AppXmlReader hashes the manifest's elements with it.
	/// </summary>
	internal class Hash
	{
		private IncrementalHash m_aHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

		public void HashCore(byte[] vbData)
		{
			m_aHash.AppendData(vbData);
		}

		/// <summary>
		/// Returns the 32-byte digest of everything fed so far and starts over.
		/// </summary>
		public byte[] HashFinal()
		{
			return m_aHash.GetHashAndReset();
		}
	}
}
