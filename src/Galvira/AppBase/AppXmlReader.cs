/*
 * Wraps an XmlTextReader and feeds every element read through ReadElementString into a Hash seeded
 * with a salt. The values can then be checked against a Base64 Hash element that follows them.
 * Callers read elements in document order and then call EnforceHash, which finalizes the hash and
 * compares the two strings. Start tags, end tags, attributes and skipped content do not enter the
 * hash.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using Galvira.Util;

namespace Galvira.AppBase
{
	/* 
	 * Basic pseudo "signed" XML reading facilities for App use
	 * -- computes a "hash" over the read XML data
	 */

	internal class AppXmlReader
	{
		private Hash	m_aMD;
		private XmlTextReader	m_aXmlReader;

		internal AppXmlReader(Stream aStream, byte[] vbHashSalt)
		{
			try
			{
				m_aXmlReader = new XmlTextReader(aStream);
				// Stops external resources such as DTDs or entities from being fetched while
				// parsing.
				m_aXmlReader.XmlResolver = null;
				m_aMD = new Hash();

				m_aMD.HashCore(vbHashSalt);

				// Insignificant whitespace is dropped, so IsStartElement sees the next element and
				// not the line breaks between elements.
				m_aXmlReader.WhitespaceHandling = WhitespaceHandling.Significant;
				m_aXmlReader.MoveToContent();
			}
			catch
			{
				// Releases the XML reader if setup fails; the stream still belongs to the caller.
				Close();
				throw;
			}
		}

		internal void Close()
		{
			if (m_aXmlReader != null)
			{
				m_aXmlReader.Close();
				m_aXmlReader = null;
			}
		}

		internal String GetAttribute(String sAttrName)
		{
			return m_aXmlReader.GetAttribute(sAttrName);
		}

		internal void Skip()
		{
			m_aXmlReader.Skip();
		}

		internal bool IsStartElement(String sElementName)
		{
			return m_aXmlReader.IsStartElement(sElementName);
		}

		internal void ReadStartElement(String sElementName)
		{
			m_aXmlReader.ReadStartElement(sElementName);
		}

		internal void ReadStartElement()
		{
			m_aXmlReader.ReadStartElement();
		}

		internal void ReadEndElement()
		{
			m_aXmlReader.ReadEndElement();
		}

		internal String ReadElementString(String sElementName, bool fMandatory)
		{
			String sValue = null;

			if (m_aXmlReader.IsStartElement(sElementName))
			{
				sValue = m_aXmlReader.ReadElementString();

				// Name and text are added separately as UTF-16 bytes, so
				// <AppVersion>2.1</AppVersion> adds "AppVersion" and then "2.1". An absent
				// optional element adds nothing.
				m_aMD.HashCore(Encoding.Unicode.GetBytes(sElementName));
				m_aMD.HashCore(Encoding.Unicode.GetBytes(sValue));
			}
			else if (fMandatory)
			{
				throw new XmlException("AppXmlReader: Mandatory element missing!");
			}

			return sValue;
		}

		internal bool ReadElementBool(String sElementName, bool fMandatory)
		{
			String sValue = ReadElementString(sElementName, fMandatory);
			// Null gives false, and "true" or "1" gives true. Other text, such as "yes", makes
			// XmlConvert throw.
			return (sValue != null && XmlConvert.ToBoolean(sValue));
		}

		internal String ComputeHash()
		{
			byte[] vbHash = m_aMD.HashFinal();
			return Convert.ToBase64String(vbHash, 0, vbHash.Length);
		}

		internal String ReadHash()
		{
			// Read the <Hash> element
			
			return m_aXmlReader.ReadElementString("Hash");
		}

		internal void EnforceHash()
		{
			// Computes the hash and reads the <Hash> element; they must match

			String	sComputedHash = this.ComputeHash();
			String	sReadHash = this.ReadHash();
			// Exact, case-sensitive comparison of the Base64 strings.
			if (sComputedHash != sReadHash)
				throw new XmlException("AppXmlReader: Hash mismatch!");
		}
	}

}
