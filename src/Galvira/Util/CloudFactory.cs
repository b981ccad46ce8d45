using System;
using Galvira.AppBase;
using Galvira.BotWallet;
using Galvira.Crypto;

namespace Galvira.Util
{
    public static class CloudFactory
    {
        public const string SERVICENAME_NONE       = "NONE";

        /// <summary>
        /// Check if the App was compiled with Dropbox support.
        /// </summary>
        /// <returns></returns>
        public static bool AppSupportsDropbox()
        {
            AppManifest m = Galvira.AppBase.App.Singleton.Manifest;
            string key = "WalletManager_Dropbox";
            // Key is api key and app pw encrypted together, see Create to see how encryption is done.
            return m.AppParameters.ContainsKey(key); 
        }

        /// <summary>
        /// Get the list of available cloud names as in the AppManifest settings.
        /// </summary>
        /// <returns></returns>
        public static string[] GetAvailableCloudNames()
        {
            string[] vCloudNames = new string[] { CloudDropbox2.SERVICENAME,
                                                  "Google",
                                                  "Microsoft",
                                                  "Magenta" }; 
            return vCloudNames;
        }

        /// <summary>
        /// Builds the named service from credentials decrypted out of the manifest. Returns null
        /// for an unknown name, and for Microsoft or Google when no client id was found.
        /// </summary>
        public static ICloudService Create(string strServiceName)
        {
            string sClientId = "";
            string sClientSecret = "";
            string sMagentaKey = "";
            
            // Get defaults encrypted into the app Manifest
            try
            {
                AppManifest m = Galvira.AppBase.App.Singleton.Manifest;
                string sPrefix = "WalletManager_";
                string sKey = sPrefix + strServiceName;
                if (m.AppParameters.ContainsKey(sKey))
                {
                    //============================================
                    string sData = m.AppParameters[sKey];

                    // Decrypt the signing data and check to see if we have matching data.
                    CrySimpleCrypt aSignCrypt = new CrySimpleCrypt();
                    // The manifest key itself serves as the decryption password.
                    aSignCrypt.SetPassword(sKey);
                    sData = aSignCrypt.Decrypt(sData);

                    // The data format is a list of keys with '&' delimiters: [0]: APIKEY, [1]: APISECRE, [2]: AppKey
                    string[] vData = sData.Split('&', StringSplitOptions.None);
                    if(vData != null)
                    {
                        if (vData.Length > 0) sClientId = vData[0];
                        if (vData.Length > 1) sClientSecret = vData[1];
                        if (vData.Length > 2) sMagentaKey = vData[2];
                    }
                    //============================================
                }
            }
            catch (Exception e)
            {
                // If decryption fails, only the message is logged and the credentials stay empty.
                Galvira.AppBase.App.Singleton.Logging.Message(e.Message);
            }

            // Dropbox is built even when its credentials are empty.
            if (strServiceName == CloudDropbox2.SERVICENAME)
                return new CloudDropbox2(sClientId, sClientSecret);
            if (strServiceName == "Microsoft")
            {
                if (sClientId != "") return new CloudMicrosoft(sClientId, sClientSecret);
            }
            else if (strServiceName == "Magenta")
            {
                // For Magenta, any values read from the manifest are overwritten by these
                // literals.
                sMagentaKey = "YOUR_MAGENTA_API_KEY";
                sClientSecret = "YOUR_MAGENTA_CLIENT_SECRET";
                sClientId = "YOUR_MAGENTA_CLIENT_ID";
                if (sClientId != "") return new CloudMagenta(sClientId, sMagentaKey, sClientSecret);
            }
            else if (strServiceName == "Google")
            {
                if (sClientId != "") return new CloudGoogle(sClientId, sClientSecret);
            }

            return null;

        }
    }
}
