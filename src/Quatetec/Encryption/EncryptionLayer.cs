/*
 * Wraps a byte buffer in a password-encrypted container file and checks passwords against it.
 * EncryptionLayer holds a Rijndael cipher with a 256-bit block and key and zero padding, plus a
 * random 32-byte IV and salt. It turns a password into the key with PBKDF2 over HMAC-SHA256, or
 * Rfc2898DeriveBytes for older containers. EncryptedContainer writes a 132-byte header followed by
 * ciphertext padded to a multiple of 32 bytes. The header's verifier is a SHA-256 hash of up to
 * the first 256 plaintext bytes, so a password is checked by decrypting only the leading 256
 * bytes. Every file access goes through one static Mutex, and the layer's key must be set again
 * after each Encrypt or Decrypt.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;


namespace Quatetec.Encryption
{
    class Log
    {
        /// <summary>
        /// Appends to one static buffer shared by every caller; the field starts null, and string
        /// concatenation treats null as empty.
        /// </summary>
        public static void Add(string text)
        {
            _text += text;
        }

        public static void Write()
        {
        }

        private static string _text;

    }


    /// <summary>
    /// Derives a byte key from a password by salting it and hashing it repeatedly with SHA-256,
    /// independent of EncryptionLayer's PBKDF2 path apart from its constants.
    /// </summary>
    public class CPassword
    {
        protected byte[] m_password;

        public byte[] salt { get; set; }
        public int rounds { get; set; }

        public CPassword()
        {
            // Reads the static EncryptionLayer.ROUNDS at construction, so later changes to that
            // field only affect CPassword objects created afterwards.
            rounds = EncryptionLayer.ROUNDS;
            salt = System.Text.Encoding.UTF8.GetBytes("_QUATETEC");
        }

        public void Assign(byte[] pwbytes)
        {
            // Decodes the bytes as UTF-8 and reuses the string overload, so both overloads give
            // the same result for valid UTF-8 input.
            string password = System.Text.Encoding.UTF8.GetString(pwbytes);
            Assign(password);
        }

        public void Assign(string password)
        {
            // An empty password yields an empty array without salting or hashing, so
            // GetDerivedPassword returns zero bytes rather than a 32-byte digest.
            if (password.Length == 0)
            {
                m_password = System.Text.Encoding.UTF8.GetBytes("");
                return;
            }

            // convert string to bytes and combine with salt
            byte[] passwordEncoded = System.Text.Encoding.UTF8.GetBytes(password);
            passwordEncoded = CPassword.Combine(passwordEncoded, salt);

            // Only the first hash covers the whole password+salt buffer; for "abc" with the 9-byte
            // default salt that is 12 bytes, after which each further round hashes the previous
            // 32-byte digest.
            int hashLength = passwordEncoded.Length;
            SHA256 sha256 = SHA256.Create();

            // using SHA256, derive password string with multiple rounds
            if (rounds != 0)
            {
                passwordEncoded = sha256.ComputeHash(passwordEncoded, 0, hashLength);
                // With the default 1000 rounds this runs 999 more times, and with rounds set to 0
                // m_password stays the unhashed password+salt concatenation.
                for (int i = 1; i < rounds; i++)
                {
                    // always rehash with 32 byte key size
                    passwordEncoded = sha256.ComputeHash(passwordEncoded, 0, Quatetec.Encryption.EncryptionLayer.KEY_SIZE_BYTES);
                }
            }

            // set password member
            m_password = passwordEncoded;
        }

        /// <summary>
        /// Returns null until Assign has been called.
        /// </summary>
        public byte[] GetDerivedPassword()
        {
            return m_password;
        }

        /// <summary>
        /// Concatenates first then second into a new array of their combined length, leaving both
        /// inputs untouched.
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];

            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
    }

    /// <summary>
    /// Holds the cipher, IV, salt and iteration count; the caller must set the IV and salt before
    /// SetPassword, and re-key after every Encrypt or Decrypt.
    /// </summary>
    public class EncryptionLayer
    {
        // public properties
        public static int ROUNDS = 1000;        // 1000 iterations of hashing is default
        /// <summary>
        /// These are static mutable fields, not constants, so changing one at runtime affects every
        /// EncryptionLayer and CPassword configured afterwards; KEY_SIZE_BYTES must stay equal to
        /// KEY_SIZE / 8.
        /// </summary>
        public static int ROUNDS_ENTRY = 50;    // 50 is for entries.
        public static int BLOCK_SIZE = 256;     // AES block size is 256 bits, 32 byte
        public static int KEY_SIZE = 256;       // Key size of 256 bits
        public static int KEY_SIZE_BYTES = 32;  // Key size in bytes

        private byte[] m_iv;
        private byte[] m_salt;
        private int m_rounds;

        /// <summary>
        /// Rijndael rather than Aes is needed here because AES only allows 128-bit blocks, while
        /// BLOCK_SIZE asks for 256.
        /// </summary>
        private RijndaelManaged m_enc;
        private bool m_bUseSha256;

        public EncryptionLayer()
        {
            m_rounds = ROUNDS;

            // prepare encryption component
            m_enc = new RijndaelManaged();
            m_enc.BlockSize = BLOCK_SIZE;
            m_enc.KeySize = KEY_SIZE;
            // With zero padding the trailing zeros cannot be told apart from data, so callers must
            // remember the real length and Decrypt truncates to it.
            m_enc.Padding = PaddingMode.Zeros;
            // set sha256 as default
            m_bUseSha256 = true;
        }

        /// <summary>
        /// Restores the SHA-256 choice that UseSha1 may have switched off and draws a fresh IV and
        /// salt, but leaves the key and m_rounds unchanged.
        /// </summary>
        public void Init()
        {
            m_enc.BlockSize = BLOCK_SIZE;
            m_enc.KeySize = KEY_SIZE;
            m_enc.Padding = PaddingMode.Zeros;
            m_bUseSha256 = true;

            GenerateIV();
            GenerateSalt();
        }

        public void Reset()
        {
            Init();
        }

        public void ResetEncryption()
        {
            // SymmetricAlgorithm.Clear zeroes and releases the key and IV held by the cipher.
            m_enc.Clear();
        }

        public void GenerateSalt()
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            // The salt is 32 bytes; it only reaches the key when SetPassword runs next.
            m_salt = new byte[32];
            rng.GetBytes(m_salt); 
        }

        public void GenerateIV()
        {
            // random number generator
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            // initialize initialization vector
            m_iv = new byte[32];
            // fill with random bytes
            rng.GetBytes(m_iv);

            // A Rijndael IV must match the block size, so 32 bytes pairs with the 256-bit
            // BLOCK_SIZE.
            m_enc.IV = m_iv;
        }

        public void SetSalt(byte[] salt)
        {
            m_salt = salt;
        }

        public byte [] GetSalt()
        {
            return m_salt;
        }

        public void SetIV(byte[] iv)
        {
            m_iv = iv;
            // Assigning the cipher's IV throws when the array is not 32 bytes long.
            m_enc.IV = m_iv;
        }

        public byte [] GetIV()
        {
            return m_iv;
        }

        public void SetRounds(int rounds)
        {
            m_rounds = rounds;
        }

        public int GetRounds()
        {
            return m_rounds;
        }

        /// <summary>
        /// The switch stays in place until Init or Reset sets SHA-256 again.
        /// </summary>
        public void UseSha1()
        {
            m_bUseSha256 = false;
        }

        public void SetPassword(string password)
        {
            if (m_bUseSha256)
            {
                byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
                using (HMACSHA256 hmac = new HMACSHA256())
                {
                    // Derives KEY_SIZE_BYTES (32) key bytes from the UTF-8 password, the current
                    // salt and m_rounds iterations; the HMAC object is disposed once those bytes
                    // are taken.
                    Medo.Security.Cryptography.Pbkdf2 pbkdf2 = new Medo.Security.Cryptography.Pbkdf2(hmac, passwordBytes, m_salt, m_rounds);
                    m_enc.Key = pbkdf2.GetBytes(KEY_SIZE_BYTES);
                }
            }
            else 
            { 
                // This overload passes no iteration count, so Rfc2898DeriveBytes uses its default
                // count rather than m_rounds; it also throws when the salt is shorter than 8
                // bytes.
                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, m_salt);
                m_enc.Key = rfc.GetBytes(m_enc.KeySize / 8);
            }
        }
        
        public void SetPassword(byte [] password)
        { 
            if (m_bUseSha256)
            {
                using (HMACSHA256 hmac = new HMACSHA256())
                {
                    Medo.Security.Cryptography.Pbkdf2 pbkdf2 = new Medo.Security.Cryptography.Pbkdf2(hmac, password, m_salt, m_rounds);
                    m_enc.Key = pbkdf2.GetBytes(KEY_SIZE_BYTES);
                }
            }
            else
            {
                // Unlike the string overload, this one passes m_rounds, so both overloads give the
                // same SHA-1 key only when m_rounds equals the library default.
                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, m_salt, m_rounds);
                m_enc.Key = rfc.GetBytes(m_enc.KeySize / 8);
            }
        }

        /// <summary>
        /// Returns ciphertext rounded up to a whole 32-byte block: 40 bytes give 64 and 32 give 32.
        /// The finally block clears the cipher's key and IV, so they must be set again before the
        /// next call.
        /// </summary>
        public byte[] Encrypt(byte[] data, int len)
        // encrypt data to bytes
        {
            byte[] encryptedbytes;
            try
            {
                // create encryptor
                ICryptoTransform encryptor = m_enc.CreateEncryptor(m_enc.Key, m_enc.IV);

                // create streams
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (BinaryWriter bw = new BinaryWriter(cryptoStream))
                        {
                            bw.Write(data, 0, len);
                        }
                        // Taken after the writer is disposed, because closing the CryptoStream
                        // flushes the final padded block; ToArray still works on the closed
                        // MemoryStream.
                        encryptedbytes = ms.ToArray();
                    }
                }
            }
            finally
            {
                if (m_enc != null)
                {
                    m_enc.Clear();
                }
            }

            return encryptedbytes;
        }

        /// <summary>
        /// Decrypts crypt with the current key and IV and returns at most size bytes, dropping the
        /// zero padding beyond the real length. Like Encrypt, it clears the key and IV on exit.
        /// </summary>
        public byte[] Decrypt(byte[] crypt, int size)
        // decrypts into an expanded string
        {
            byte[] data = new byte[size];

            try
            {
                byte[] cipherText = crypt;
                // create memory stream from cipher
                using (MemoryStream ms = new MemoryStream(cipherText))
                {
                    // create decryptor
                    ICryptoTransform decryptor = m_enc.CreateDecryptor(m_enc.Key, m_enc.IV);

                    // create crypto stream
                    using (CryptoStream cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        // read crypto stream
                        using (BinaryReader br = new BinaryReader(cryptoStream))
                        {
                            // ReadBytes returns fewer than size bytes if the decrypted stream ends
                            // early.
                            data = br.ReadBytes(size);
                        }
                    }
                }
            }
            finally
            {
                if (m_enc != null)
                {
                    m_enc.Clear();
                }
            }

            return data;
        }

    }

    /// <summary>
    /// Pairs the header fields with plaintext and ciphertext buffers. Create, or ReadHeader after
    /// m_el exists, must run before the methods that use m_el.
    /// </summary>
    public class EncryptedContainer
    {
        EncryptionLayer m_el;
        ENCRYPTED_CONTAINER_HEADER m_header;
        byte[] m_data;
        /// <summary>
        /// m_data holds plaintext, m_crypt ciphertext, and m_chunk the leading 256 encrypted bytes
        /// used for password checks.
        /// </summary>
        byte[] m_crypt;
        byte[] m_chunk;
        /// <summary>
        /// Raw password bytes, kept so the key can be derived again after each Encrypt or Decrypt
        /// clears it.
        /// </summary>
        byte[] m_password;

        string m_path;
        /// <summary>
        /// An unnamed Mutex only works inside the process; being static, it serialises file access
        /// across all containers, whatever their path.
        /// </summary>
        static readonly Mutex m_mutex = new Mutex();
        int m_paddedsize;

        /// <summary>
        /// Does not create m_el, so the Rounds setter, ReadHeader, SetPassword and Reset throw
        /// until Create has run.
        /// </summary>
        public EncryptedContainer()
        {
            m_header = new ENCRYPTED_CONTAINER_HEADER();
            m_header.magic = new byte[4];
            m_header.magic = System.Text.Encoding.UTF8.GetBytes("EC03");
            m_header.rounds = EncryptionLayer.ROUNDS;
        }

        /// <summary>
        /// Starts a new container: a fresh layer with random IV and salt copied into the header, an
        /// all-zero verifier and GUID, and no data.
        /// </summary>
        public int Create()
        {
            m_el = new EncryptionLayer();
            m_el.Init();
            
            // initialize header
            m_header.magic = new byte[4];
            m_header.magic = System.Text.Encoding.UTF8.GetBytes("EC03");
            m_header.flags = 0;
            // 132 = five 4-byte fields + salt, IV and verifier at 32 bytes each + a 16-byte GUID,
            // which is exactly what WriteHeader emits.
            m_header.headersize = 132;  // ENCRYPTED_CONTAINER_HEADER_SIZE_1;
            m_header.rounds = EncryptionLayer.ROUNDS;

            m_header.iv = m_el.GetIV();
            m_header.salt = m_el.GetSalt();
            m_header.verifier = new byte[32];
            m_header.keydeviceguid = new byte[16];
            m_header.realdatasize = 0;

            m_paddedsize = 0;

            return 0;
        }

        /// <summary>
        /// Zeroes the buffers in place but keeps the arrays; m_el.Reset gives the layer a new IV
        /// and salt while the header keeps its old ones.
        /// </summary>
        public void Reset()
        {
            if (m_data != null && m_data.Length > 0)
            {
                Array.Clear(m_data, 0, m_data.Length);
            }

            if (m_crypt != null && m_crypt.Length > 0)
            {
                Array.Clear(m_crypt, 0, m_crypt.Length);
            }

            if (m_chunk != null && m_chunk.Length > 0)
            {
                Array.Clear(m_chunk, 0, m_chunk.Length);
            }

            m_header.realdatasize = 0;
            m_paddedsize = 0;

            m_el.Reset();
        }

        /// <summary>
        /// Rounds up to a multiple of 32 using integer division: 1→32, 32→32, 33→64, and 0→32
        /// because -1/32 truncates to 0.
        /// </summary>
        public int FixSize(int originalsize)
        {
            return ((originalsize - 1) / 32 + 1) * 32;
        }

        public int Rounds
        {
            // get encryption rounds of container header
            get
            {
                return m_header.rounds;
            }
            // set encryption rounds of conatiner header
            set
            {
                m_header.rounds = value;
                // The layer only picks up the new count at the next SetPassword.
                m_el.SetRounds(m_header.rounds);
            }
        }

        public byte [] Salt
        {
            get
            {
                return m_header.salt;
            }
            set
            {
                // Only the header changes; the layer takes the salt when SetPassword or ReadHeader
                // copies it across.
                m_header.salt = value;
            }
        }
        
        /// <summary>
        /// Reads fields in the order WriteHeader writes them, with BitConverter's machine byte
        /// order. Each Read must return the full count in one call or it throws. Salt, IV and
        /// rounds go straight into the layer.
        /// </summary>
        public int ReadHeader(Stream s)
        {
            byte[] magicp = new byte[4];
            if (s.Read(magicp, 0, magicp.Length) != magicp.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.magic = magicp;

            byte[] bufferp = new byte[4];
            if (s.Read(bufferp, 0, bufferp.Length) != bufferp.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.flags = BitConverter.ToInt32(bufferp, 0);

            byte[] buffer1 = new byte[4];
            if (s.Read(buffer1, 0, buffer1.Length) != buffer1.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.headersize = BitConverter.ToInt32(buffer1, 0);

            byte[] buffer2 = new byte[4];
            if (s.Read(buffer2, 0, buffer2.Length) != buffer2.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.realdatasize = BitConverter.ToInt32(buffer2, 0);

            byte[] buffer3 = new byte[4];
            if (s.Read(buffer3, 0, buffer3.Length) != buffer3.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.rounds = BitConverter.ToInt32(buffer3, 0);
            m_el.SetRounds(m_header.rounds);

            byte[] buffer4 = new byte[32];
            if (s.Read(buffer4, 0, buffer4.Length) != buffer4.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }
            m_header.salt = buffer4;
            m_el.SetSalt(buffer4);

            byte[] buffer5 = new byte[32];
            if (s.Read(buffer5, 0, buffer5.Length) != buffer5.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }
            m_header.iv = buffer5;
            m_el.SetIV(buffer5);

            byte[] buffer6 = new byte[32];
            if (s.Read(buffer6, 0, buffer6.Length) != buffer6.Length)
            {
                throw new SystemException("Did not read header properly");
            }
            m_header.verifier = buffer6;

            // "EC01" doesn't contain a GUID
            if (!m_header.magic.SequenceEqual(System.Text.Encoding.UTF8.GetBytes("EC01")))
            {
                byte[] buffer7 = new byte[16];
                if (s.Read(buffer7, 0, buffer7.Length) != buffer7.Length)
                {
                    throw new SystemException("Did not read header properly");
                }
                m_header.keydeviceguid = buffer7;
            }
            else
            {
                m_header.magic = System.Text.Encoding.UTF8.GetBytes("EC02");
                // set proper length
                m_header.headersize = 132;  // ENCRYPTED_CONTAINER_HEADER_SIZE_1; 
            }

            if (m_header.magic.SequenceEqual(System.Text.Encoding.UTF8.GetBytes("EC02")))
            {
                // SHA-1 for derived password
                m_el.UseSha1();
            }

            m_paddedsize = FixSize(m_header.realdatasize);

            // Derives the key again whenever a password is already known, because the salt and
            // rounds were just replaced from the file.
            if (m_password != null && m_password.Length != 0)
            {
                m_el.SetPassword(m_password);
            }

            return 0;
        } 

        /// <summary>
        /// Expects the stream positioned right after the header, so ReadHeader must have run on the
        /// same stream first.
        /// </summary>
        public int ReadData(Stream s)
        {
            m_paddedsize = FixSize(m_header.realdatasize);

            m_crypt = new byte[m_paddedsize];
            if (s.Read(m_crypt, 0, m_crypt.Length) != m_paddedsize)
            {
                throw new SystemException("Did not read data array properly");
            }

            return 0;
        }

        /// <summary>
        /// Reads 256 bytes (eight 32-byte blocks) but accepts a shorter read when the padded data
        /// is smaller, e.g. 64 bytes for a 50-byte payload.
        /// </summary>
        int ReadVerifierChunk(Stream s)
        {
            m_chunk = new byte[256];  // one cipher block
            if (s.Read(m_chunk, 0, m_chunk.Length) != Math.Min(m_paddedsize, 256))
            {
                throw new SystemException("Did not read validator chunk properly");
            }

            return 0;
        }

        /// <summary>
        /// Always writes the 132-byte GUID layout; salt, IV and verifier must hold at least 32
        /// bytes and the GUID 16, otherwise Write throws.
        /// </summary>
        public int WriteHeader(Stream s)
        {
            s.Write(m_header.magic, 0, 4);
            s.Write(BitConverter.GetBytes(m_header.flags), 0, 4);
            s.Write(BitConverter.GetBytes(m_header.headersize), 0, 4);
            s.Write(BitConverter.GetBytes(m_header.realdatasize), 0, 4);
            s.Write(BitConverter.GetBytes(m_header.rounds), 0, 4);

            s.Write(m_header.salt, 0, 32);
            s.Write(m_header.iv, 0, 32);
            s.Write(m_header.verifier, 0, 32);
            s.Write(m_header.keydeviceguid, 0, 16);

            return 0;
        }

        public int WriteData(Stream s)
        {
            // m_paddedsize must match the ciphertext length; Save recomputes it from m_data just
            // before encrypting.
            s.Write(m_crypt, 0, m_paddedsize);
            return 0;
        }

        /// <summary>
        /// Wipes plaintext and the verifier chunk; unlike Reset, it leaves m_crypt, the header and
        /// the layer untouched.
        /// </summary>
        public void Clear()
        {
            if (m_data != null && m_data.Length > 0)
            {
                for (int i = 0; i < m_data.Length; i++)
                {
                    m_data[i] = 0;
                }
            }
            if (m_chunk != null && m_chunk.Length > 0)
            {
                for (int i = 0; i < m_chunk.Length; i++)
                {
                    m_chunk[i] = 0;
                }
            }
        }

        public string Path
        {
            get
            {
                return m_path;
            }

            set
            {
                m_path = value;
            }
        }

        public int GetPasswordType()
        {
            // The low two bits of flags, so the result is 0–3; flags 6 gives 2.
            return m_header.flags & 3;
        }

        public void SetPassword(string password)
        {
            // Header IV and salt go into the layer before the key is derived, since derivation
            // reads the layer's salt.
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
            m_el.SetPassword(password);
            // Keeps the UTF-8 bytes so later re-keying through the byte overload uses the same
            // input.
            m_password = System.Text.Encoding.UTF8.GetBytes(password);
        }

        public void SetPassword(byte[] password, bool use_cpassword=false)
        {
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
            m_el.SetPassword(password);
            m_password = password;
        }

        public void SetData(byte[] data, int len)
        {
            // Stores the caller's array itself, so later changes to it show up in the container
            // until Save encrypts.
            m_data = data;

            SHA256 sha256 = SHA256.Create();
            // The verifier covers at most 256 bytes: for len 1000 it hashes the first 256, and the
            // padded size becomes 1024.
            m_header.verifier = sha256.ComputeHash(m_data, 0, Math.Min(len, 256));
            m_header.realdatasize = len;
            m_paddedsize = FixSize(len);
        }

        public byte[] GetData()
        {
            return m_data;
        }

        public int GetRealDataSize()
        {
            return m_header.realdatasize;
        }

        /// <summary>
        /// Loads only the header, setting salt, IV and rounds and re-keying if a password is known;
        /// returns 0 whether or not the file exists.
        /// </summary>
        public int Prefetch()
        {
            if (File.Exists(m_path))
            {
                try
                {
                    m_mutex.WaitOne();

                    using (FileStream x = new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        ReadHeader(x);
                    }
                }
                finally
                {
                    m_mutex.ReleaseMutex();
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns 711 when the current password fails, otherwise re-encrypts the data under a new
        /// IV and the new password and saves. The salt stays the same.
        /// </summary>
        public int ChangePassword(byte[] newpassword)
        {
            // check existing password if open
            if (m_data != null)
            {
                // Once data is loaded, earlier Encrypt or Decrypt calls have cleared the key, so
                // the layer is re-keyed with the current password before checking.
                m_el.Reset();
                m_el.SetIV(m_header.iv);
                m_el.SetSalt(m_header.salt);
                m_el.SetPassword(m_password);
            }

            if (!CheckPassword())
            {
                return 711;
            }

            // check open
            if (m_data == null || m_header.realdatasize == 0)
            {
                // try open
                Open();
            }

            // reset the salt and iv
            m_el.Reset();
            m_header.iv = m_el.GetIV();
            m_el.SetSalt(m_header.salt);

            // set password (will always be SHA256, which "EC03" tells readers)
            m_header.magic = System.Text.Encoding.UTF8.GetBytes("EC03");
            // The byte overload copies the new IV and the kept salt into the layer, derives the
            // new key, and replaces m_password.
            SetPassword(newpassword);

            // calculate new password verifier
            SHA256 sha256 = SHA256.Create();
            // Hashed over at most the first 256 plaintext bytes, matching what CheckPassword
            // recomputes.
            m_header.verifier = sha256.ComputeHash(m_data, 0, Math.Min(m_data.Length, 256));

            // save container
            Save();

            return 0;
        }

        /// <summary>
        /// Rereads the header and the leading 256 encrypted bytes, then decrypts min(realdatasize,
        /// 256) bytes and compares their SHA-256 with the stored verifier. For a 100-byte payload,
        /// 100 bytes are decrypted, as SetData hashed. It needs m_password set first, since
        /// ReadHeader only re-keys when a password is known.
        /// </summary>
        public bool CheckPassword()
        {
            // read header and data
            byte[] verifier;
            try
            {
                m_mutex.WaitOne();
                using (FileStream x = new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ReadHeader(x);
                    ReadVerifierChunk(x);

                    // and decrypt data
                    verifier = m_el.Decrypt(m_chunk, Math.Min(m_header.realdatasize, 256));
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }

            SHA256 sha256 = SHA256.Create();
            byte[] verifiervalue = sha256.ComputeHash(verifier);

            bool verified = false;
            if (m_header.verifier.SequenceEqual(verifiervalue))
            {
                verified = true;
            }
            else
            {
                verified = false;
            }

            // reinitialize EL
            m_el.Reset();
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);

            m_el.SetPassword(m_password);

            return verified;
        }

        /// <summary>
        /// Returns 2 when the file is missing and 3 when the password fails; otherwise it loads and
        /// decrypts the payload and returns 0.
        /// </summary>
        public int Open()
        {
            if (!File.Exists(m_path))
            {
                return 2;
            }

            if (!CheckPassword())
            {
                return 3;
            }

            try
            {
                m_mutex.WaitOne();
                using (FileStream x = new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The header is read again so the stream sits at the start of the ciphertext.
                    ReadHeader(x);
                    ReadData(x);
                    // Decrypting to realdatasize drops the zero padding.
                    m_data = m_el.Decrypt(m_crypt, m_header.realdatasize);
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
            return 0;
        }

        public int Save()
        {
            try
            {
                m_mutex.WaitOne();
                // FileMode.Create truncates an existing file, so the whole container is rewritten
                // each time.
                using (FileStream x = new FileStream(m_path, FileMode.Create))
                {
                    // The stored size always becomes the full length of m_data, whatever len
                    // SetData was given.
                    m_header.realdatasize = m_data.Length;
                    m_paddedsize = FixSize(m_header.realdatasize);

                    m_crypt = m_el.Encrypt(m_data, m_data.Length);

                    WriteHeader(x);
                    WriteData(x);
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }

            return 0;
        }
         
        /// <summary>
        /// Saves and then wipes the plaintext; it returns Save's result.
        /// </summary>
        public int Close()
        {
            int ret = Save();
            Clear();
            return ret;
        }

        /// <summary>
        /// Round-trips text through a new layer with a fixed password and returns the recovered
        /// string. It replaces m_el, discarding the container's layer.
        /// </summary>
        public string Test_Cipher(string text)
        {
            // initialize encryption layer
            m_el = new EncryptionLayer();
            m_el.Init();
            // set raw password
            m_el.SetPassword("ruckedigu");
            // get SALT and IV
            byte[] salt = m_el.GetSalt();
            byte[] iv = m_el.GetIV();

            // save data for encryption
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(text);
            int len = dataBytes.Length;
            // encrypt bytes
            byte[] encrypted = m_el.Encrypt(dataBytes, len);

            // reset salt and iv
            m_el.SetSalt(salt);
            m_el.SetIV(iv);
            // set same password
            m_el.SetPassword("ruckedigu");

            // decrypt encrypted bytes
            byte[] recovered = m_el.Decrypt(encrypted, len);

            return Encoding.UTF8.GetString(recovered);
        }

    }

}
