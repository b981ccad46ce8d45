using Android.Hardware.Fingerprints;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;

namespace Quatetec
{
    /// <summary>
    /// The AES key of the device's key store under which QuatetecPasswordStore keeps the master
    /// passwords, and the ciphers made with it (also handed to the fingerprint sensor as its CryptoObject).
    /// </summary>
    public static class CryptoObjectHelper
    {
        const string KEYSTORE_NAME = "AndroidKeyStore";
        const string KEY_NAME = "quatetec_fingerprint_key";
        const string TRANSFORMATION = KeyProperties.KeyAlgorithmAes + "/" + KeyProperties.BlockModeCbc + "/" + KeyProperties.EncryptionPaddingPkcs7;

        /// <summary>
        /// Creates the key unless the key store already holds it: a key made anew would leave the
        /// passwords stored under the old one unreadable.
        /// </summary>
        public static void CreateKey()
        {
            if (GetKey() != null)
            {
                return;
            }
            KeyGenerator aKeyGenerator = KeyGenerator.GetInstance(KeyProperties.KeyAlgorithmAes, KEYSTORE_NAME);
            aKeyGenerator.Init(new KeyGenParameterSpec.Builder(KEY_NAME, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                .SetBlockModes(KeyProperties.BlockModeCbc)
                .SetEncryptionPaddings(KeyProperties.EncryptionPaddingPkcs7)
                .Build());
            aKeyGenerator.GenerateKey();
        }

        /// <summary>Removes the key; passwords stored under it can no longer be read.</summary>
        internal static void DeleteKey()
        {
            KeyStore aKeyStore = _LoadKeyStore();
            if (aKeyStore.ContainsAlias(KEY_NAME))
            {
                aKeyStore.DeleteEntry(KEY_NAME);
            }
        }

        /// <summary>
        /// A cipher on the key: encrypting with a fresh IV (read it with GetIV) when iv is null,
        /// else decrypting with the given IV. Null while the key store holds no key.
        /// </summary>
        internal static Cipher CreateCipher(byte[] iv = null)
        {
            IKey aKey = GetKey();
            if (aKey == null)
            {
                return null;
            }
            Cipher aCipher = Cipher.GetInstance(TRANSFORMATION);
            if (iv == null)
            {
                aCipher.Init(CipherMode.EncryptMode, aKey);
            }
            else
            {
                aCipher.Init(CipherMode.DecryptMode, aKey, new IvParameterSpec(iv));
            }
            return aCipher;
        }

        /// <summary>The CryptoObject for a fingerprint scan; null while the key store holds no key.</summary>
        internal static FingerprintManager.CryptoObject BuildCryptoObject()
        {
            Cipher aCipher = CreateCipher();
            return aCipher == null ? null : new FingerprintManager.CryptoObject(aCipher);
        }

        static IKey GetKey()
        {
            return _LoadKeyStore().GetKey(KEY_NAME, null);
        }

        static KeyStore _LoadKeyStore()
        {
            KeyStore aKeyStore = KeyStore.GetInstance(KEYSTORE_NAME);
            aKeyStore.Load(null);
            return aKeyStore;
        }
    }
}
