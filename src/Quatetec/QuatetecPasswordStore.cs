using System;
using System.Text;
using Android.Content;
using Java.Security;
using Javax.Crypto;

namespace Quatetec
{
    /// <summary>
    /// The master passwords kept for fingerprint login, one per keychain, in the app's preferences
    /// file "QuatetecPasswordStore" as "&lt;IV&gt;:&lt;cipher text&gt;" (Base64), encrypted under the
    /// key of CryptoObjectHelper; the plain password is never written.
    /// </summary>
    public class QuatetecPasswordStore
    {
        const string PREFERENCES_NAME = "QuatetecPasswordStore";

        readonly ISharedPreferences m_aPreferences;

        public QuatetecPasswordStore(Context aContext)
        {
            m_aPreferences = aContext.GetSharedPreferences(PREFERENCES_NAME, FileCreationMode.Private);
        }

        /// <summary>The stored password of the keychain; null when none is stored or it can no longer be decrypted.</summary>
        public string GetCredential(string sWalletName)
        {
            string sStored = m_aPreferences.GetString(sWalletName, null);
            if (sStored == null)
            {
                return null;
            }
            string[] vParts = sStored.Split(':');
            if (vParts.Length != 2)
            {
                return null;
            }
            try
            {
                Cipher aCipher = CryptoObjectHelper.CreateCipher(Convert.FromBase64String(vParts[0]));
                if (aCipher == null)
                {
                    return null;
                }
                return Encoding.UTF8.GetString(aCipher.DoFinal(Convert.FromBase64String(vParts[1])));
            }
            catch (GeneralSecurityException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public void SaveCredential(string sWalletName, string sPassword)
        {
            CryptoObjectHelper.CreateKey();
            Cipher aCipher = CryptoObjectHelper.CreateCipher();
            byte[] vCipherText = aCipher.DoFinal(Encoding.UTF8.GetBytes(sPassword));
            m_aPreferences.Edit()
                .PutString(sWalletName, Convert.ToBase64String(aCipher.GetIV()) + ":" + Convert.ToBase64String(vCipherText))
                .Commit();
        }

        public void DeleteCredential(string sWalletName)
        {
            m_aPreferences.Edit().Remove(sWalletName).Commit();
        }

        /// <summary>Drops every stored password and the key they were encrypted under.</summary>
        public void DeleteAllCredentials()
        {
            m_aPreferences.Edit().Clear().Commit();
            CryptoObjectHelper.DeleteKey();
        }
    }
}
