// Stand-in for Medo.Security.Cryptography.Pbkdf2 (an outside library that no registry serves).
// Hands on to the BCL's PBKDF2 for the hash of the given HMAC.
using System;
using System.Security.Cryptography;

namespace Medo.Security.Cryptography
{
    public class Pbkdf2
    {
        private readonly byte[] m_password;
        private readonly byte[] m_salt;
        private readonly int m_iterations;
        private readonly HashAlgorithmName m_hash;
        private int m_position;

        public Pbkdf2(HMAC algorithm, byte[] password, byte[] salt, int iterations)
        {
            m_password = password;
            m_salt = salt;
            m_iterations = iterations;
            m_hash = algorithm is HMACSHA1 ? HashAlgorithmName.SHA1
                   : algorithm is HMACSHA384 ? HashAlgorithmName.SHA384
                   : algorithm is HMACSHA512 ? HashAlgorithmName.SHA512
                   : HashAlgorithmName.SHA256;
        }

        /// <summary>Returns the next count bytes of the derived key.</summary>
        public byte[] GetBytes(int count)
        {
            byte[] all = Rfc2898DeriveBytes.Pbkdf2(m_password, m_salt, m_iterations, m_hash, m_position + count);
            byte[] result = new byte[count];
            Array.Copy(all, m_position, result, 0, count);
            m_position += count;
            return result;
        }
    }
}
