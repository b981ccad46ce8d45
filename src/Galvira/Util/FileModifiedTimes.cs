using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galvira.AppBase;
using Quatetec.Helper;

namespace Galvira.Util
{
	/// <summary>
	/// The last modified time (UTC) the app has recorded for each local wallet, keychain or entry
	/// file, keyed by file path. Sync compares these with the cloud files' times. A time set to
	/// anything but the cloud file's own time is marked as a local save, until a transfer sets the
	/// cloud time again; such a file counts as changed even when it lies within the sync slack of
	/// the cloud time. Everything is kept in FileModifiedTimes.json in the app's data folder.
	/// </summary>
	internal class FileModifiedTimes
	{
		private const string FILENAME = "FileModifiedTimes.json";

		private readonly object m_aLock = new object();
		private readonly string m_sFilePath;
		private Dictionary<string, DateTime> m_vTimes = new Dictionary<string, DateTime>();
		private HashSet<string> m_vLocalSaves = new HashSet<string>();
		private Dictionary<string, CloudFile> m_vCloudFiles;
		private bool m_fDirty;

		public FileModifiedTimes()
		{
			m_sFilePath = Path.Combine(App.Singleton.AppDataPath, FILENAME);
			_Load();
		}

		/// <summary>
		/// Gets the recorded time of the file, or DateTime.MinValue when none is recorded. Setting
		/// DateTime.MinValue forgets the file.
		/// </summary>
		public DateTime this[string sFilePath]
		{
			get
			{
				lock (m_aLock)
				{
					DateTime tModified;
					return (sFilePath != null && m_vTimes.TryGetValue(sFilePath, out tModified)) ? tModified : DateTime.MinValue;
				}
			}
			set
			{
				lock (m_aLock)
				{
					DateTime tUTC = TimeHelper.ToUtc(value);
					if (tUTC == DateTime.MinValue)
					{
						m_fDirty |= m_vTimes.Remove(sFilePath);
						m_fDirty |= m_vLocalSaves.Remove(sFilePath);
						return;
					}

					DateTime tOld;
					if (!m_vTimes.TryGetValue(sFilePath, out tOld) || tOld != tUTC)
					{
						m_vTimes[sFilePath] = tUTC;
						m_fDirty = true;
					}

					// The time of a transfer is the cloud file's time; any other time is a local save.
					CloudFile aCloudFile;
					bool fFromCloud = m_vCloudFiles != null &&
						m_vCloudFiles.TryGetValue(Path.GetFileName(sFilePath), out aCloudFile) &&
						aCloudFile != null && TimeHelper.ToUtc(aCloudFile.Modified) == tUTC;
					if (fFromCloud)
						m_fDirty |= m_vLocalSaves.Remove(sFilePath);
					else
						m_fDirty |= m_vLocalSaves.Add(sFilePath);
				}
			}
		}

		/// <summary>
		/// The cloud's current file list, keyed by file name. Setting a time equal to the
		/// listed cloud time counts as a transfer, not as a local save.
		/// </summary>
		public Dictionary<string, CloudFile> CloudFiles
		{
			set
			{
				lock (m_aLock)
				{
					m_vCloudFiles = value;
				}
			}
		}

		/// <summary>
		/// True when the file's recorded time comes from a local save made since its last transfer.
		/// </summary>
		public bool WasLocalQuickSave(string sFilePath)
		{
			lock (m_aLock)
			{
				return sFilePath != null && m_vLocalSaves.Contains(sFilePath);
			}
		}

		/// <summary>
		/// Writes the times to the data folder: always with save true, otherwise only when
		/// something changed since the last write.
		/// </summary>
		public void Save(bool save)
		{
			lock (m_aLock)
			{
				if (!save && !m_fDirty)
					return;

				StringBuilder sb = new StringBuilder();
				sb.Append("{\n");
				bool fFirst = true;
				foreach (KeyValuePair<string, DateTime> aEntry in m_vTimes)
				{
					if (!fFirst)
						sb.Append(",\n");
					fFirst = false;
					sb.Append("  ").Append(_Quote(aEntry.Key)).Append(": { \"modified\": ");
					sb.Append(_Quote(aEntry.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture)));
					sb.Append(", \"localsave\": ").Append(m_vLocalSaves.Contains(aEntry.Key) ? "true" : "false").Append(" }");
				}
				sb.Append("\n}\n");

				string sTempPath = m_sFilePath + ".tmp";
				File.WriteAllText(sTempPath, sb.ToString(), new UTF8Encoding(false));
				File.Move(sTempPath, m_sFilePath, true);
				m_fDirty = false;
			}
		}

		private void _Load()
		{
			if (!File.Exists(m_sFilePath))
				return;

			try
			{
				JsonValue aRoot = new JsonParser(File.ReadAllText(m_sFilePath, Encoding.UTF8)).Parse();
				foreach (KeyValuePair<string, JsonValue> aEntry in aRoot.ValueAsObject)
				{
					IDictionary<string, JsonValue> aItem = aEntry.Value.ValueAsObject;
					m_vTimes[aEntry.Key] = JsonParser.StringToDateTime(aItem["modified"].ValueAsString);
					if (aItem.ContainsKey("localsave") && aItem["localsave"].ValueAsBoolean)
						m_vLocalSaves.Add(aEntry.Key);
				}
			}
			catch (Exception e)
			{
				// An unreadable file is started afresh; the missing times are repaired from the files.
				m_vTimes.Clear();
				m_vLocalSaves.Clear();
				App.Singleton.Logging.Exception(e, "FileModifiedTimes: cannot read " + m_sFilePath, false);
			}
		}

		private static string _Quote(string s)
		{
			return "\"" + WebHelper.JsonEscapeString(s) + "\"";
		}
	}
}
