// Stand-in for Mono's System.Security.Cryptography.RijndaelManaged, which on Xamarin.Android takes a
// 256-bit block; .NET 10's takes only 128. Declared in the global namespace so that it is found
// before the BCL's class imported with `using System.Security.Cryptography`. Hands on to
// BouncyCastle's Rijndael engine (CBC, zero padding, as the keychain format uses).
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

public class RijndaelManaged
{
    public int BlockSize { get; set; } = 128;
    public int KeySize { get; set; } = 256;
    public PaddingMode Padding { get; set; } = PaddingMode.PKCS7;
    public byte[] IV { get; set; }
    public byte[] Key { get; set; }

    public void Clear()
    {
    }

    public ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
        return new Transform(BlockSize, key, iv, true);
    }

    public ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        return new Transform(BlockSize, key, iv, false);
    }

    private class Transform : ICryptoTransform
    {
        private readonly CbcBlockCipher m_cipher;
        private readonly bool m_encrypt;
        private readonly int m_block;

        public Transform(int blockSize, byte[] key, byte[] iv, bool encrypt)
        {
            m_block = blockSize / 8;
            m_encrypt = encrypt;
            m_cipher = new CbcBlockCipher(new RijndaelEngine(blockSize));
            m_cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv, 0, m_block));
        }

        public int InputBlockSize => m_block;
        public int OutputBlockSize => m_block;
        public bool CanTransformMultipleBlocks => true;
        public bool CanReuseTransform => false;

        public int TransformBlock(byte[] input, int offset, int count, byte[] output, int outputOffset)
        {
            for (int i = 0; i < count; i += m_block)
                m_cipher.ProcessBlock(input, offset + i, output, outputOffset + i);
            return count;
        }

        public byte[] TransformFinalBlock(byte[] input, int offset, int count)
        {
            // Zero padding: the last partial block is filled up with zeros (decryption gets whole blocks).
            int length = (count + m_block - 1) / m_block * m_block;
            byte[] data = new byte[length];
            Array.Copy(input, offset, data, 0, count);
            byte[] output = new byte[length];
            TransformBlock(data, 0, length, output, 0);
            return output;
        }

        public void Dispose()
        {
        }
    }
}
