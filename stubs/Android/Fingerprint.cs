// Stand-in for Mono.Android's fingerprint sensor and key store: Android.Hardware.Fingerprints.FingerprintManager (the
// device's one sensor, touched through AndroidHost.Device.Finger), Android.OS.CancellationSignal, the "AndroidKeyStore"
// provider (Java.Security.KeyStore, Javax.Crypto.KeyGenerator, Android.Security.Keystore.KeyGenParameterSpec) holding
// AES keys in memory and in the file <data>/AndroidKeyStore, and Javax.Crypto.Cipher for AES/CBC/PKCS7Padding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Android.OS;
using AndroidHost;
using Java.Security;
using Java.Security.Spec;
using Javax.Crypto;

namespace Android.Hardware.Fingerprints
{
    /// <summary>The error codes of FingerprintManager.AuthenticationCallback.OnAuthenticationError (platform values).</summary>
    public enum FingerprintState
    {
        ErrorCanceled = 5, ErrorLockout = 7, ErrorUserCanceled = 10
    }

    [Flags]
    public enum FingerprintAuthenticationFlags { None = 0 }

    /// <summary>The sensor: it has one finger enrolled; a scan waits for AndroidHost.Device.Finger.</summary>
    public class FingerprintManager : Java.Lang.Object
    {
        /// <summary>
        /// Both answers are fixed at true in this stub. Android reports whether the device has a
        /// sensor and whether any finger is enrolled.
        /// </summary>
        public bool IsHardwareDetected => true;
        public bool HasEnrolledFingerprints => true;

        /// <summary>
        /// Listens for one finger. A scan already waiting is cancelled (ErrorCanceled); during the 30 s lockout after
        /// five unknown fingers the scan ends at once with ErrorLockout. Callbacks come on the UI thread.
        /// </summary>
        public void Authenticate(CryptoObject crypto, CancellationSignal cancel, FingerprintAuthenticationFlags flags,
            AuthenticationCallback callback, Handler handler)
        {
            if (cancel != null && cancel.IsCanceled) return;
            // crypto, flags and handler are ignored, and every callback goes through Device.Post
            // with a result that carries nothing. Android delivers the callbacks on the handler's
            // looper when one is given, and hands the crypto object back in the result.
            FingerprintSensor.Listen(new FingerprintSensor.Scan(callback), cancel);
        }

        public class CryptoObject : Java.Lang.Object
        {
            public CryptoObject(Cipher cipher) { }
        }

        public class AuthenticationResult : Java.Lang.Object
        {
            internal AuthenticationResult() { }
        }

        public abstract class AuthenticationCallback : Java.Lang.Object
        {
            public virtual void OnAuthenticationSucceeded(AuthenticationResult result) { }
            public virtual void OnAuthenticationFailed() { }
            public virtual void OnAuthenticationError(FingerprintState errorCode, Java.Lang.ICharSequence errString) { }
        }
    }

    /// <summary>The sensor's state for the running device (reset when AndroidHost.Device starts another application).</summary>
    internal static class FingerprintSensor
    {
        /// <summary>One Authenticate call (a callback may listen again).</summary>
        internal sealed class Scan
        {
            internal readonly FingerprintManager.AuthenticationCallback Callback;
            internal Scan(FingerprintManager.AuthenticationCallback callback) { Callback = callback; }
        }

        const int MaxFailedAttempts = 5;
        const long LockoutMillis = 30000;
        static object s_owner;
        static Scan s_scan;
        static int s_failed;
        static long s_lockedUntil;

        static void Check()
        {
            if (s_owner == Device.Application) return;
            s_owner = Device.Application;
            s_scan = null;
            s_failed = 0;
            s_lockedUntil = 0;
        }

        internal static void Listen(Scan scan, CancellationSignal cancel)
        {
            Check();
            if (Device.NowMillis < s_lockedUntil)
            {
                Error(scan, FingerprintState.ErrorLockout);
                return;
            }
            if (s_scan != null) Error(s_scan, FingerprintState.ErrorCanceled);
            s_scan = scan;
            if (cancel != null)
                cancel.Canceled += () =>
                {
                    if (s_scan != scan) return;
                    s_scan = null;
                    Error(scan, FingerprintState.ErrorCanceled);
                };
        }

        /// <summary>A finger on the sensor: false when nothing listens.</summary>
        internal static bool Touch(bool good)
        {
            Check();
            Scan scan = s_scan;
            if (scan == null) return false;
            if (good)
            {
                s_scan = null;
                s_failed = 0;
                Device.Post(() => scan.Callback.OnAuthenticationSucceeded(new FingerprintManager.AuthenticationResult()));
            }
            else if (++s_failed < MaxFailedAttempts)
                Device.Post(() => scan.Callback.OnAuthenticationFailed());
            else
            {
                s_scan = null;
                s_failed = 0;
                s_lockedUntil = Device.NowMillis + LockoutMillis;
                Device.Post(() => scan.Callback.OnAuthenticationFailed());
                Error(scan, FingerprintState.ErrorLockout);
            }
            return true;
        }

        static void Error(Scan scan, FingerprintState code) => Device.Post(() => scan.Callback.OnAuthenticationError(code,
            new Java.Lang.String(code == FingerprintState.ErrorLockout ? "Too many attempts. Try again later." : "Fingerprint operation canceled.")));
    }
}

namespace Android.OS
{
    public sealed class CancellationSignal : Java.Lang.Object
    {
        internal event Action Canceled;
        public bool IsCanceled { get; private set; }

        public void Cancel()
        {
            if (IsCanceled) return;
            IsCanceled = true;
            Canceled?.Invoke();
        }
    }
}

namespace Android.Security.Keystore
{
    public static class KeyProperties
    {
        public const string KeyAlgorithmAes = "AES";
        public const string BlockModeCbc = "CBC";
        public const string EncryptionPaddingPkcs7 = "PKCS7Padding";
    }

    [Flags]
    public enum KeyStorePurpose { Encrypt = 1, Decrypt = 2 }

    public sealed class KeyGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        KeyGenParameterSpec() { }
        public string KeystoreAlias { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly KeyGenParameterSpec m_spec = new KeyGenParameterSpec();
            /// <summary>
            /// purposes is ignored, so a key made for Encrypt alone can still decrypt here. Android
            /// Keystore refuses to use a key for a purpose it was not generated with.
            /// </summary>
            public Builder(string keystoreAlias, KeyStorePurpose purposes) { m_spec.KeystoreAlias = keystoreAlias; }
            /// <summary>The stand-in's keys are AES/CBC/PKCS7Padding only, so the modes and paddings are taken as given.</summary>
            public Builder SetBlockModes(params string[] blockModes) => this;
            public Builder SetEncryptionPaddings(params string[] paddings) => this;
            public KeyGenParameterSpec Build() => m_spec;
        }
    }
}

namespace Java.Lang
{
    public interface ICharSequence { }

    /// <summary>java.lang.String, as Xamarin hands a CharSequence argument.</summary>
    public sealed class String : Object, ICharSequence
    {
        readonly string m_value;
        public String(string value) { m_value = value; }
        public override string ToString() => m_value;
    }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec { }
}

namespace Java.Security
{
    public interface IKey { }

    public class GeneralSecurityException : Exception
    {
        public GeneralSecurityException(string message) : base(message) { }
    }

    public class KeyStoreException : GeneralSecurityException { public KeyStoreException(string message) : base(message) { } }
    public class NoSuchAlgorithmException : GeneralSecurityException { public NoSuchAlgorithmException(string message) : base(message) { } }
    public class InvalidKeyException : GeneralSecurityException { public InvalidKeyException(string message) : base(message) { } }

    /// <summary>Only the "AndroidKeyStore" provider: the device's keys, which the app can use but not read.</summary>
    public sealed class KeyStore : Java.Lang.Object
    {
        public interface ILoadStoreParameter { }

        bool m_loaded;
        KeyStore() { }

        public static KeyStore GetInstance(string type)
        {
            if (type != AndroidKeyStore.Name) throw new KeyStoreException(type + " not found");
            return new KeyStore();
        }

        public void Load(ILoadStoreParameter param) => m_loaded = true;
        public bool ContainsAlias(string alias) => Keys().ContainsKey(alias);
        public IKey GetKey(string alias, char[] password) => Keys().TryGetValue(alias, out byte[] k) ? new AndroidKeyStore.SecretKey(k) : null;
        public void DeleteEntry(string alias) { Keys(); AndroidKeyStore.Delete(alias); }

        Dictionary<string, byte[]> Keys()
        {
            if (!m_loaded) throw new KeyStoreException("Uninitialized keystore");
            return AndroidKeyStore.Keys;
        }
    }

    /// <summary>The keys of the device's key store: in memory, and in &lt;data&gt;/AndroidKeyStore (alias and key, one a line).</summary>
    internal static class AndroidKeyStore
    {
        internal const string Name = "AndroidKeyStore";
        static string s_file;
        static Dictionary<string, byte[]> s_keys;

        internal static Dictionary<string, byte[]> Keys
        {
            get
            {
                string file = Path.Combine(Device.DataDir ?? throw new InvalidOperationException("the device is not started"), Name);
                if (s_file != file)
                {
                    s_file = file;
                    s_keys = new Dictionary<string, byte[]>();
                    if (File.Exists(file))
                        foreach (string[] line in File.ReadAllLines(file).Select(l => l.Split(' ')).Where(p => p.Length == 2))
                            s_keys[line[0]] = Convert.FromBase64String(line[1]);
                }
                return s_keys;
            }
        }

        internal static void Add(string alias, byte[] key) { Keys[alias] = key; Save(); }
        internal static void Delete(string alias) { if (Keys.Remove(alias)) Save(); }
        static void Save() => File.WriteAllLines(s_file, s_keys.Select(kv => kv.Key + " " + Convert.ToBase64String(kv.Value)));

        internal sealed class SecretKey : Java.Lang.Object, ISecretKey
        {
            internal readonly byte[] Material;
            internal SecretKey(byte[] material) { Material = material; }
        }
    }
}

namespace Javax.Crypto
{
    public interface ISecretKey : IKey { }

    public class BadPaddingException : GeneralSecurityException { public BadPaddingException(string message) : base(message) { } }

    public enum CipherMode { EncryptMode = 1, DecryptMode = 2 }

    /// <summary>Makes AES keys in the "AndroidKeyStore" provider.</summary>
    public sealed class KeyGenerator : Java.Lang.Object
    {
        Android.Security.Keystore.KeyGenParameterSpec m_spec;
        KeyGenerator() { }

        public static KeyGenerator GetInstance(string algorithm, string provider)
        {
            if (provider != AndroidKeyStore.Name) throw new NoSuchAlgorithmException("provider " + provider + " not found");
            if (algorithm != Android.Security.Keystore.KeyProperties.KeyAlgorithmAes) throw new NoSuchAlgorithmException(algorithm);
            return new KeyGenerator();
        }

        /// <summary>
        /// A spec of any other type throws InvalidCastException here. Android throws
        /// InvalidAlgorithmParameterException for it.
        /// </summary>
        public void Init(IAlgorithmParameterSpec @params) => m_spec = (Android.Security.Keystore.KeyGenParameterSpec)@params;

        public ISecretKey GenerateKey()
        {
            byte[] key = RandomNumberGenerator.GetBytes(32);
            AndroidKeyStore.Add(m_spec.KeystoreAlias, key);
            return new AndroidKeyStore.SecretKey(key);
        }
    }

    /// <summary>AES/CBC/PKCS7Padding with a key of the key store; encrypting picks a random IV (GetIV).</summary>
    public sealed class Cipher : Java.Lang.Object
    {
        CipherMode m_mode;
        byte[] m_key;
        byte[] m_iv;
        Cipher() { }

        public static Cipher GetInstance(string transformation)
        {
            // The name must match exactly in this stub. Java compares transformation names
            // case-insensitively and also offers other transformations.
            if (transformation != "AES/CBC/PKCS7Padding") throw new NoSuchAlgorithmException(transformation);
            return new Cipher();
        }

        public void Init(CipherMode opmode, IKey key) => Init(opmode, key, null);

        public void Init(CipherMode opmode, IKey key, IAlgorithmParameterSpec @params)
        {
            if (!(key is AndroidKeyStore.SecretKey secret)) throw new InvalidKeyException("not a key of the key store");
            byte[] iv = (@params as Spec.IvParameterSpec)?.GetIV();
            if (opmode == CipherMode.DecryptMode && iv == null) throw new InvalidKeyException("IV required when decrypting");
            m_mode = opmode;
            m_key = secret.Material;
            // A caller's IV is accepted for encryption too. Android Keystore by default rejects
            // one with InvalidAlgorithmParameterException and always picks its own.
            m_iv = iv ?? RandomNumberGenerator.GetBytes(16);
        }

        public byte[] GetIV() => (byte[])m_iv?.Clone();

        public byte[] DoFinal(byte[] input)
        {
            if (m_key == null) throw new InvalidOperationException("Cipher not initialized");
            using Aes aes = Aes.Create();
            aes.Key = m_key;
            try
            {
                return m_mode == CipherMode.EncryptMode ? aes.EncryptCbc(input, m_iv, PaddingMode.PKCS7) : aes.DecryptCbc(input, m_iv, PaddingMode.PKCS7);
            }
            catch (CryptographicException e)
            {
                // Every failure becomes BadPaddingException, including input whose length is not a
                // whole number of 16-byte blocks. Java throws IllegalBlockSizeException for such
                // lengths.
                throw new BadPaddingException(e.Message);
            }
        }
    }
}

namespace Javax.Crypto.Spec
{
    public sealed class IvParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        readonly byte[] m_iv;
        public IvParameterSpec(byte[] iv) { m_iv = (byte[])iv.Clone(); }
        public byte[] GetIV() => (byte[])m_iv.Clone();
    }
}
