/*
 * Keeps wallet schemas keyed by GUID string, built from three sources in order: a built-in
 * password schema, a language-specific or default asset file, and user XML files in a directory.
 * Each addition replaces any earlier schema with the same GUID, so a user file can override an
 * asset schema, and either can replace the built-in one. AddUserSchema and DeleteUserSchema keep
 * the user directory and the table in step. App.Singleton must exist first, because assets and
 * logging come from it.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Globalization;

using Galvira.AppBase;
using Galvira.Util;

namespace Galvira.BranoRel.Model
{
public class WalletSchemas : ICollection
{
	private string m_sUserSchemasPath;

	/// <summary>
	/// Key is the SchemaGUID string and value is the WalletSchema; the ICollection members expose
	/// the values.
	/// </summary>
	Hashtable	m_vaSchemas = new Hashtable();

	internal WalletSchemas(string sUserSchemasPath)
	{
		m_sUserSchemasPath = sUserSchemasPath;

		// Bring into existence the built-in
		// "Password" schema

		WalletSchema aPasswordsSchema;
		WalletSchemaField aUserIDField;
		WalletSchemaField aPasswordField;

		// This fixed GUID keys the built-in schema, so a later schema with the same GUID replaces
		// it.
		aPasswordsSchema = new WalletSchema("00000000-0000-0000-0000-000000000001");
		aPasswordsSchema.Name = Txt.Get("WalletSchemas_Password");
		aPasswordsSchema.TableIconName = "Passwords.ico";
		aPasswordsSchema.RecordIconName = "Password.ico";

		aUserIDField = new WalletSchemaField(aPasswordsSchema);
		aUserIDField.ColName = "UserID";
		aUserIDField.Caption = Txt.Get("WalletSchemas_User");

		aPasswordField = new WalletSchemaField(aPasswordsSchema);
		aPasswordField.ColName = "Password";
		aPasswordField.Caption = Txt.Get("WalletSchemas_Password");
		aPasswordField.Type = WalletFieldType.Password;

		aPasswordsSchema.Fields.Add(aUserIDField);
		aPasswordsSchema.Fields.Add(aPasswordField);

		_AddSchema(aPasswordsSchema);

		// Load localized Schemas.xx.xml if available, else load
		// default Schemas.xml

		String sLangId;
		String sFileName;
		Stream aStream;

		// For example, a German UI tries "Schemas.de.xml". The default file is used only when that
		// asset cannot be opened, not when it fails to parse.
		sLangId = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		sFileName = "Schemas." + sLangId + ".xml";

		aStream = App.Singleton.OpenAsset(sFileName);
		if (aStream != null)
		{
			_LoadSchemas(aStream);
		}
		else
		{
			aStream = App.Singleton.OpenAsset("Schemas.xml");
			if (aStream != null)
			{
				_LoadSchemas(aStream);
			}
		}

		// Get any User schemas we might have
		// from the User's schema file path

		String[] vsFiles = null;

		// A listing error is swallowed, leaving no user schemas.
		try
		{
			if (m_sUserSchemasPath != null && m_sUserSchemasPath != ""
				&& Directory.Exists(m_sUserSchemasPath))
			{
				vsFiles = Directory.GetFiles(m_sUserSchemasPath, "*.xml");
			}
		}
		catch
		{
			// Just skip
		}

		if (vsFiles != null)
		{
			for (int i = 0; i < vsFiles.Length; i++)
			{
				// Each file loads on its own, so one bad file skips only that schema.
				try
				{
					WalletSchema aUserSchema;

					aUserSchema = WalletSchema.Load(vsFiles[i]);
					_AddSchema(aUserSchema);
				}
				catch
				{
					// Just skip
				}
			}
		}
	}

	public WalletSchema GetSchema(String sSchemaGUID)
	{
		// Returns null for an unknown GUID.
		return (WalletSchema) m_vaSchemas[sSchemaGUID];
	}

	public WalletSchema FindSchema(String sSchemaName)
	{
		// Case-insensitive match that returns the first hit in hashtable order, which is
		// unspecified, so duplicate names give an arbitrary schema.
		foreach (WalletSchema aSchema in m_vaSchemas.Values)
		{
			if (String.Compare(aSchema.Name, sSchemaName, true) == 0)
			{
				return aSchema;
			}
		}
		
		return null;
	}

	public WalletSchema[] GetSchemas()
	{
		WalletSchema[] vSchemas = new WalletSchema[m_vaSchemas.Count];
		m_vaSchemas.Values.CopyTo(vSchemas, 0);
		return vSchemas;
	}

	public bool AddUserSchema(WalletSchema aSchema)
	{
		// Saves the new User schema to file and adds it to the collection

		if (m_sUserSchemasPath == null || m_sUserSchemasPath == "")
		{
			// Returns false when no user directory was given. Otherwise the file is <GUID>.xml,
			// and a SaveAs exception propagates before the schema is added.
			return false;
		}

		if (!Directory.Exists(m_sUserSchemasPath))
		{
			Directory.CreateDirectory(m_sUserSchemasPath);
		}

		String sFilePath = Path.Combine(m_sUserSchemasPath,
			aSchema.SchemaGUID + ".xml");

		aSchema.SaveAs(sFilePath);

		_AddSchema(aSchema);
		return true;
	}

	public void DeleteUserSchema(WalletSchema aSchema)
	{
		// Only delete if a User schema

		if (aSchema.FileName != null && aSchema.FileName != "")
		{
			// Only schemas with a FileName, the user files, are removed; built-in and asset
			// schemas stay. The table entry goes before the file.
			m_vaSchemas.Remove(aSchema.SchemaGUID);
			aSchema.Delete();
		}
	}

	// Helpers

	private int _LoadSchemas(Stream aStream)
	{
		// Counts the schemas read before any error; schemas added before a failure stay in the
		// table.
		int nSchemas = 0;

		try
		{
			XmlTextReader	aReader;

			aReader = new XmlTextReader(aStream);
			aReader.XmlResolver = null;
			aReader.WhitespaceHandling = WhitespaceHandling.Significant;
			aReader.MoveToContent();

			aReader.ReadStartElement("WalletSchemas");
			
			while (aReader.IsStartElement("WalletSchema"))
			{
				WalletSchema aSchema = new WalletSchema(null);

				aSchema.ReadXml(aReader);
				_AddSchema(aSchema);

				nSchemas++;
			}

			aReader.ReadEndElement();
			aReader.Close();
		}
		catch (Exception x)
		{
			// Parse errors are logged as crash reports and not rethrown, so the constructor
			// continues with user schemas.
			App.Singleton.Logging.Exception(x, "_LoadSchemas", true);
		}
		finally
		{
			// The stream is closed whether parsing succeeds or fails.
			aStream.Close();
			aStream = null;
		}

		return nSchemas;
	}

	private void _AddSchema(WalletSchema aSchema)
	{
		m_vaSchemas[aSchema.SchemaGUID] = aSchema;
	}

	// ICollection Interface

	bool	ICollection.IsSynchronized
	{
		get
		{
			return m_vaSchemas.IsSynchronized;
		}
	}

	int	ICollection.Count
	{
		get
		{
			return m_vaSchemas.Count;
		}
	}

	void ICollection.CopyTo(Array vArray, int nIndex)
	{
		m_vaSchemas.Values.CopyTo(vArray, nIndex);
	}

	object ICollection.SyncRoot
	{
		get
		{
			return m_vaSchemas.SyncRoot;
		}
	}

	// IEnumerable Interface

	System.Collections.IEnumerator IEnumerable.GetEnumerator()
	{
		return m_vaSchemas.Values.GetEnumerator();
		
	}


} // end of WalletSchemas

} // end of Galvira.BranoRel.Model
