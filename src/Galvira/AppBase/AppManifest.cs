/*
 * Holds the values read from the app's Manifest.xml asset and checks them with AppXmlReader's
 * running hash. LoadManifestXml opens the asset and has ReadManifestXml read the elements in a
 * fixed order. It then checks the hash before the closing tag; any error makes it return false
 * instead of throwing. A Localized block that matches the current UI language replaces the About
 * and shop texts. AppProdId and AppInstallationGUID are derived on demand, and the GUID is
 * persisted through App settings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

using Galvira.Util;

namespace Galvira.AppBase
{
	internal sealed class AppManifest
	{
		// Constructed from Manifest.xml file

		public string	AppProductID;
		public string	AppFullName;
		public string	AppExeName;
		public string	AppIcon;		// optional
		public string	AppLogo;		// optional
		public string	AppPublisher;
		public string	AppBaseName;
		public string	AppVersion;
		public string	AppCopyright;
		public string	AppAbout;
		public string	AppBranding;	// optional
		public string	AppProductLink;	// optional
		public string	AppShopLink;	// optional
		public string	AppShopLinkHeadingText;	// optional
		public string	AppShopLinkBodyText;	// optional
		public string	AppUpdateLink;
		public bool		AppRoaming;		// optional
		/// <summary>
		/// Filled from AppParameter elements; a duplicate Name makes Add throw, which aborts
		/// loading with a false result.
		/// </summary>
		public Dictionary<string, string>	AppParameters;

		public AppManifest()
		{
			AppParameters = new Dictionary<string, string>();
		}

		// Internally used for reading Manifest.xml


		internal bool LoadManifestXml(App aApp)
		{
			// These bytes enter the hash before any element, so the expected Hash value depends on
			// them as well as on the manifest text.
			byte[] vbHashSalt = new byte[] {
				0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

			Stream aStream = aApp.OpenAsset("Manifest.xml");
			if (aStream == null)
			{
				// A false result makes App._LoadManifest throw.
				return false;
			}

			AppXmlReader aReader = new AppXmlReader(aStream, vbHashSalt);

			try
			{
				// The Hash element must follow the last Localized block, and </Manifest> must
				// follow Hash.
				this.ReadManifestXml(aReader);
				aReader.EnforceHash();
				aReader.ReadEndElement();
			}
			catch
			{
				// Just abort
				return false;
			}
			finally
			{
				// Runs on both the success and the false-return paths.
				aReader.Close();
				aStream.Close();
			}

			// Turns literal backslash-r and backslash-n sequences into real CR and LF. It runs
			// after localization, so a localized AppAbout is converted too; AppAbout is mandatory,
			// so it is non-null here.
			AppAbout = AppAbout.Replace(@"\r", "\r");
			AppAbout = AppAbout.Replace(@"\n", "\n");

			return true;
		}

		public String	LanguageId
		{
			get
			{
				string	sLangId = "en";

				// Lowercased two-letter code of the current UI culture, for example "en".
				sLangId = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

				return sLangId.ToLower();
			}
		}

		internal void ReadManifestXml(AppXmlReader aXmlReader)
		{
			// Elements must appear in exactly this order because each read checks only the current
			// element. A missing optional element leaves its field null, and a missing mandatory
			// one throws XmlException. Every element read here feeds its name and text into the
			// hash.
			aXmlReader.ReadStartElement("Manifest");

			AppProductID = aXmlReader.ReadElementString("AppProductID", true);
			AppFullName = aXmlReader.ReadElementString("AppFullName", true);
			AppExeName = aXmlReader.ReadElementString("AppExeName", true);
			AppIcon = aXmlReader.ReadElementString("AppIcon", false);
			AppLogo = aXmlReader.ReadElementString("AppLogo", false);
			AppPublisher = aXmlReader.ReadElementString("AppPublisher", true);
			AppBaseName = aXmlReader.ReadElementString("AppBaseName", true);
			AppVersion = aXmlReader.ReadElementString("AppVersion", true);
			AppCopyright = aXmlReader.ReadElementString("AppCopyright", true);
			// The hash was taken from the raw text, so the {{year}} placeholder does not affect
			// verification.
			AppCopyright = AppCopyright.Replace("{{year}}", DateTime.Now.Year.ToString());
			AppAbout = aXmlReader.ReadElementString("AppAbout", true);
			AppBranding = aXmlReader.ReadElementString("AppBranding", false);
			AppProductLink = aXmlReader.ReadElementString("AppProductLink", false);
			AppShopLink = aXmlReader.ReadElementString("AppShopLink", false);
			AppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
			AppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);
			AppUpdateLink = aXmlReader.ReadElementString("AppUpdateLink", false);
			// Absent gives false; text other than a valid XML boolean throws and fails the load.
			AppRoaming = aXmlReader.ReadElementBool("AppRoaming", false);

			// AppParameter blocks must follow AppRoaming and come before any Localized block.
			while (aXmlReader.IsStartElement("AppParameter"))
			{
				aXmlReader.ReadStartElement();

				string sName = aXmlReader.ReadElementString("Name", true);
				string sValue = aXmlReader.ReadElementString("Value", true);

				aXmlReader.ReadEndElement();

				AppParameters.Add(sName, sValue);
			}

			string sLangId;

			sLangId = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

			// Every Localized block is read and hashed even when its language does not match, and
			// the last matching block wins.
			while (aXmlReader.IsStartElement("Localized"))
			{
				string sAppAbout, sAppShopLinkHeadingText, sAppShopLinkBodyText;
				// Read before ReadStartElement, which moves past the start tag that carries the
				// attribute.
				string sLang = aXmlReader.GetAttribute("Lang");

				aXmlReader.ReadStartElement();

				sAppAbout = aXmlReader.ReadElementString("AppAbout", false);
				sAppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
				sAppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);

				aXmlReader.ReadEndElement();

				// A matching block with no AppAbout keeps the default AppAbout, which the Replace
				// calls after loading need.
				if (sLang == sLangId)
				{
					if (sAppAbout != null)
						AppAbout = sAppAbout;
					// A matching block that lacks these elements sets them to null.
					AppShopLinkHeadingText = sAppShopLinkHeadingText;
					AppShopLinkBodyText = sAppShopLinkBodyText;
				}
			}
		}

		public String AppProdId
		{
			// Internal product Id/version
			get
			{
				if (_appProdId == null)
				{
					// Cached after the first read; for example, AppVersion "2.1" gives
					// "SMP2.1ANDROID".
					_appProdId = "SMP" + this.AppVersion + "ANDROID";
				}
				return _appProdId;
			}
		}
        private String _appProdId;

		public String AppInstallationGUID
		{
			get
			{
				// Generated once and stored under "guid", so later calls return the same value
				// until that setting is removed; requires App.Singleton.
				String sGUID = App.Singleton.Settings.GetValue("guid");
				if (sGUID == null || sGUID == "")
				{
					sGUID = Guid.NewGuid().ToString();
					App.Singleton.Settings.SetValue("guid", sGUID);
				}

				return sGUID;
			}
		}
	}
}
