/*
 * Gives typed access to a string name/value store. AppSettings converts ints, bools, doubles and
 * dates to and from strings and routes every call through four abstract hooks. AppSettingsAndroid
 * implements the hooks on a private shared-preferences file named "App" and commits each write at
 * once. Missing or unparsable values come back as the caller's default, or as MinValue for dates.
 */
using System;
using System.Xml;
using System.Text;
using Android.Content;
using Android.Graphics;
using Galvira.Util;


namespace Galvira.AppBase
{
	// Wraps simple "App" level app preferences store

	internal abstract class AppSettings
	{
		protected abstract String	OnGetValue(String sValueName);
		protected abstract void		OnSetValue(String sValueName, String sValue);
		protected abstract void		OnDeleteValue(String sValueName);
		protected abstract String[]	OnGetValueNames();

		/// <summary>
		/// Milliseconds.
		/// </summary>
		public const int    TIMEOUT_DEFAULT = 30000; // 30 seconds

		protected AppSettings()	{}

		public String	GetValue(String sValueName)
		{
			return OnGetValue(sValueName);
		}

		public int	GetIntValue(String sValueName, int nDefaultValue)
		{
			String sValue = OnGetValue(sValueName);
			return Txt.TryParseInt32(sValue, nDefaultValue);
		}

		/// <summary>
		/// Missing or empty gives bDefault, and "true" or "false" match in any case. Other text is
		/// read as an integer, where non-zero means true.
		/// </summary>
		public bool	GetBoolValue(String sValueName, bool bDefault = false)
		{
			String sValue = OnGetValue(sValueName);
			if (sValue == null || sValue == "")
			{
				return bDefault;
			}

			if (String.Compare(sValue, "true", true) == 0)
			{
				return true;
			}

			if (String.Compare(sValue, "false", true) == 0)
			{
				return false;
			}

			return (Txt.TryParseInt32(sValue, 0) != 0);
		}

		/// <summary>
		/// Format "u" is yyyy-MM-dd HH:mm:ssZ. Missing or bad text gives MinValue, which
		/// SetDateTimeValue treats as a delete, so a round trip stays consistent.
		/// </summary>
		public DateTime	GetDateTimeValue(String sValueName)
		{
			String	sValue = OnGetValue(sValueName);
			if (sValue == null || sValue == "")
			{
				return DateTime.MinValue;
			}

			try
			{
				return DateTime.ParseExact(sValue, "u", null);
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		public double	GetDoubleValue(String sValueName)
		{
			return GetDoubleValue(sValueName, 0.0);
		}

		public double	GetDoubleValue(String sValueName, double nDefaultValue)
		{
			String	sValue = OnGetValue(sValueName);
			if (sValue == null || sValue == "")
			{
				return nDefaultValue;
			}

			try
			{
				// XmlConvert is culture-invariant, so "1.5" reads the same whatever the device
				// locale.
				return XmlConvert.ToDouble(sValue);
			}
			catch
			{
				return nDefaultValue;
			}
		}

		public void	SetValue(String sValueName, String sValue)
		{
			// A null value removes the key instead of storing null.
			if (sValue == null)
			{
				OnDeleteValue(sValueName);
			}
			else
			{
				OnSetValue(sValueName, sValue);
			}
		}

		public void	SetIntValue(String sValueName, int nValue)
		{
			OnSetValue(sValueName, nValue.ToString());
		}

		public void	SetBoolValue(String sValueName, bool fValue)
		{
			OnSetValue(sValueName, (fValue)? "true" : "false");
		}

		/// <summary>
		/// MinValue removes the key. Format "u" writes the value as given and does not convert it
		/// to UTC.
		/// </summary>
		public void	SetDateTimeValue(String sValueName, DateTime tValue)
		{
			if (tValue == DateTime.MinValue)
			{
				OnDeleteValue(sValueName);
			}
			else
			{
				OnSetValue(sValueName, tValue.ToString("u"));
			}
		}

		/// <summary>
		/// Negative values are clamped to 0 on both read and write, so setting -5 stores 0.
		/// </summary>
		public int	Timeout
		{
			get
			{
				int nTimeout = GetIntValue("Timeout", TIMEOUT_DEFAULT);
				if (nTimeout < 0)
				{
					nTimeout = 0;
				}
				return nTimeout;
			}
			set
			{
				int nTimeout = value;
				if (nTimeout < 0)
				{
					nTimeout = 0;
				}
				SetIntValue("Timeout", nTimeout);
			}
		}

		public void	SetDoubleValue(String sValueName, double nValue)
		{
			OnSetValue(sValueName, XmlConvert.ToString(nValue));
		}

		public void	DeleteValue(String sValueName)
		{
			OnDeleteValue(sValueName);
		}
			
		/// <summary>
		/// The base OnFlush does nothing, and AppSettingsAndroid does not override it because each
		/// edit is committed as it is made.
		/// </summary>
		public void	Flush()
		{
			OnFlush();
		}

		protected virtual void	OnFlush()
		{
		}

		public String[]	GetValueNames()
		{
			return OnGetValueNames();
		}

	} // end of AppSettings

	/// <summary>
	/// Implementation of Android Preferences Library as an optimal default handler
	/// for .NET App Data on the Android OS platform
	/// </summary>
	internal class AppSettingsAndroid : AppSettings
	{
		private ISharedPreferences	m_vPreferences;

		public AppSettingsAndroid(Context aContext)
		{
			// Every instance built on the same Context shares this "App" preferences file.
			m_vPreferences = aContext.GetSharedPreferences("App", FileCreationMode.Private);
		}

		protected override String OnGetValue(String sValueName)
		{
            return m_vPreferences.GetString(sValueName, null);
		}

		protected override void OnSetValue(String sValueName, String sValue)
		{
			ISharedPreferencesEditor editor = m_vPreferences.Edit();
			editor.PutString(sValueName, sValue);

			// Commit new preference data
			editor.Commit();
		}

		protected override void OnDeleteValue(String sValueName)
		{
			ISharedPreferencesEditor editor = m_vPreferences.Edit();
			editor.Remove(sValueName);

            // Commit the edits!
           	editor.Commit();
		}

		protected override String[] OnGetValueNames()
		{
            // Names are copied into a new array, so changing it does not touch the preferences.
            var preferences = m_vPreferences.All;
            var keys = preferences.Keys;

            var vsValueNames = new String[keys.Count];
            keys.CopyTo(vsValueNames, 0);
            return vsValueNames;
		}


	} // end of AppSettingsAndroid


} // end of Galvira.AppBase
