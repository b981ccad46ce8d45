/*
 * Sets up OAuth with plain-text signing against the Dropbox endpoints and adds its connect-login
 * flow. The constructor keeps the client id and a 32-bit value taken from the SHA-1 of the secret,
 * the Build methods put both into connect URLs, and the callback parser stores the returned token
 * pair in the base class.
 */
using System;
using System.Text;

using Galvira.Crypto;

namespace Galvira.Util
{
	public class DropboxOAuth : OAuth
	{
		private string m_sClientIdentifier;
		private uint m_nClientSecretHash;

		public DropboxOAuth(string sClientIdentifier, string sClientSecret)
			: base(sClientIdentifier, sClientSecret, "https://api.dropbox.com/1/oauth/request_token", "https://www.dropbox.com/1/oauth/authorize", "https://api.dropbox.com/1/oauth/access_token", OAuthSignatureMethod.PlainText)
		{
			m_sClientIdentifier = sClientIdentifier;
			byte[] aSecretBytes = Encoding.UTF8.GetBytes(sClientSecret);
			CrySHA1 oSha1 = new CrySHA1();
			oSha1.HashCore(aSecretBytes, 0, aSecretBytes.Length);
			byte[] aHash = oSha1.HashFinal();
			int nLen = aHash.Length;
			// The last four hash bytes are read big-endian; for example, bytes 01 02 0A FF give
			// 0x01020AFF.
			m_nClientSecretHash = ((uint)aHash[nLen - 4] << 24) + ((uint)aHash[nLen - 3] << 16) + ((uint)aHash[nLen - 2] << 8) + aHash[nLen - 1]; // last four bytes of SHA1 hash
		}


		public string BuildDropboxConnectAppUrl()
		{
			// X8 writes exactly eight uppercase hex digits and keeps leading zeros, so a value of
			// 5 becomes 00000005.
			return string.Format("dbapi-1://1/connect?k={0}&s={1:X8}", m_sClientIdentifier, m_nClientSecretHash);
		}
		public string BuildDropboxConnectUrl()
		{
			return string.Format("https://www.dropbox.com/1/connect_login?k={0}&s={1:X8}", m_sClientIdentifier, m_nClientSecretHash);
		}

		public bool ProcessDropboxCallbackUrl(string sUrl)
		{
			if ((sUrl == null) || (sUrl == "")) return false;

			try
			{
				const string TOKEN_KEY = "oauth_token";
				const string TOKEN_SECRET_KEY = "oauth_token_secret";

				Uri aUri = new Uri(sUrl);
				string sQuery = aUri.Query;
				// The method succeeds only when the query holds a non-empty token and secret. Any
				// parsing exception yields false.
				if ((sQuery != null) && (sQuery != "") && (sQuery[0] == '?'))
				{
					UrlQueryParams aQuery = new UrlQueryParams(sQuery.Substring(1));

					string sToken = aQuery.GetValue(TOKEN_KEY);
					string sSecret = aQuery.GetValue(TOKEN_SECRET_KEY);

					if ((sToken != null) && (sToken != "") && (sSecret != null) && (sSecret != ""))
					{
						this.SetDropboxTokenSecret(sToken, sSecret);
						return true;
					}
				}
			}
			catch
			{
				// Failed to parse token - return false
			}

			return false;
		}

		public void SetDropboxTokenSecret(string sToken, string sSecret)
		{
			// Both parts are percent-escaped, so an ampersand inside either value cannot be
			// confused with the separator joined in below.
			sToken = Uri.EscapeDataString(sToken);
			sSecret = Uri.EscapeDataString(sSecret);	//for Android
			base.SetTokenSecret(sToken + "&" + sSecret);
		}


	}
}
