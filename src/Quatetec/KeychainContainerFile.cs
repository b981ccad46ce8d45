using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galvira;
using Galvira.AppBase;
using Galvira.Util;
using Newtonsoft.Json;
using Quatetec.Encryption;

namespace Quatetec
{
  /// <summary>
  /// A keychain's entry files bundled into one file for cloud sync, so that a device fetches one
  /// file instead of every entry. The file "&lt;Name&gt;_container_&lt;timestamp&gt;.spc" lies in the
  /// keychain folder; the timestamp (seconds since 1970, UTC) tells which container is the latest.
  /// Like the keychain's own files it is an EncryptedContainer (keychain entry key, entry rounds)
  /// of JSON: the title, the timestamp, and per entry file its recorded modified time and its
  /// bytes as they lie on disk (each entry stays encrypted on its own).
  /// WalletManager.MergeKeychainFiles decides with it which entries still travel one by one.
  /// </summary>
  internal class KeychainContainerFile
  {
    /// <summary>
    /// The container is rebuilt (CreateFile) once more than this many local entries are newer
    /// than their version in it.
    /// </summary>
    private const int THRESHOLD = 10;

    private const string CONTAINER_EXTENSION = "spc";
    private const string CONTAINER_INFIX = "_container_";

    private KeychainInfo m_aKeychainInfo;
    private FileModifiedTimes m_aModifiedTimes;
    private List<string> m_vDeletedEntries;
    private long m_nTimestamp;
    private bool m_fActive = true;
    // File name of each entry in the container -> its version (recorded modified time, Unix ms).
    private Dictionary<string, ContainerEntryJsonData> m_vEntries;

    /// <summary>
    /// The JSON of a container file.
    /// </summary>
    private class ContainerJsonData
    {
      public string Title;
      public long Timestamp;
      public Dictionary<string, ContainerEntryJsonData> Entries;
    }

    private class ContainerEntryJsonData
    {
      /// <summary>Recorded modified time of the entry file (UTC), milliseconds since 1970.</summary>
      public long Modified;
      /// <summary>The entry file's bytes, Base64.</summary>
      public string Data;
    }

    public KeychainContainerFile(KeychainInfo aKeychainInfo, FileModifiedTimes aModifiedTimes, List<string> vDeletedEntries, long nTimestamp)
    {
      m_aKeychainInfo = aKeychainInfo;
      m_aModifiedTimes = aModifiedTimes;
      m_vDeletedEntries = vDeletedEntries != null ? vDeletedEntries : new List<string>();
      m_nTimestamp = nTimestamp;
    }

    public KeychainInfo KeychainInfo
    {
      get { return m_aKeychainInfo; }
    }

    /// <summary>
    /// Local path of the container with this timestamp (the file exists once it was created here
    /// or pulled from the cloud).
    /// </summary>
    public string FilePath
    {
      get { return Path.Combine(Path.GetDirectoryName(m_aKeychainInfo.FilePath), _GetFileName(m_aKeychainInfo, m_nTimestamp)); }
    }

    /// <summary>
    /// True when the file name (or path) is a container file of this keychain.
    /// </summary>
    public static bool IsContainerFile(string sFileName, KeychainInfo aKeychainInfo)
    {
      return aKeychainInfo != null && _GetTimestamp(Path.GetFileName(sFileName), aKeychainInfo) != null;
    }

    /// <summary>
    /// Timestamp of the latest container file of the keychain in its local folder; null if none.
    /// </summary>
    public static long? GetLatestLocalTimestamp(KeychainInfo aKeychainInfo)
    {
      long? nLatest = null;
      foreach (string sPath in aKeychainInfo.GetLocalFiles(false, false, true, false))
      {
        nLatest = _Max(nLatest, _GetTimestamp(Path.GetFileName(sPath), aKeychainInfo));
      }
      return nLatest;
    }

    /// <summary>
    /// Timestamp of the latest container file of the keychain among the cloud files; null if none.
    /// </summary>
    public static long? GetLatestCloudTimeStamp(KeychainInfo aKeychainInfo, Dictionary<string, CloudFile> vCloudFiles)
    {
      long? nLatest = null;
      if (vCloudFiles == null)
        return nLatest;
      foreach (CloudFile aFile in vCloudFiles.Values)
      {
        nLatest = _Max(nLatest, _GetTimestamp(aFile.FileName, aKeychainInfo));
      }
      return nLatest;
    }

    /// <summary>
    /// Writes the container's entries into the keychain folder where the container holds a newer
    /// version than the local file (or the local file is missing), and records their times.
    /// Entries listed as deleted are left out. Without a container file nothing happens.
    /// </summary>
    public void ExtractEntries()
    {
      string sFolder = Path.GetDirectoryName(m_aKeychainInfo.FilePath);
      foreach (KeyValuePair<string, ContainerEntryJsonData> aItem in _GetEntries())
      {
        string sGuid = WalletManager.GetEntryGuidFromFilename(aItem.Key, m_aKeychainInfo.Keychain.Name);
        if (sGuid == "" || m_vDeletedEntries.Contains(sGuid))
          continue;

        string sLocalPath = Path.Combine(sFolder, aItem.Key);
        if (File.Exists(sLocalPath) && _ToUnixMs(m_aModifiedTimes[sLocalPath]) >= aItem.Value.Modified)
          continue;

        File.WriteAllBytes(sLocalPath, Convert.FromBase64String(aItem.Value.Data));
        m_aModifiedTimes[sLocalPath] = DateTimeOffset.FromUnixTimeMilliseconds(aItem.Value.Modified).UtcDateTime;
      }
      m_aModifiedTimes.Save(false);
    }

    /// <summary>
    /// Builds a new container from the keychain's local entry files (without the deleted ones)
    /// with a timestamp later than this one's; FilePath then names the new file. Older local
    /// container files of the keychain are removed (the cloud's are deleted once the new one
    /// is pushed).
    /// </summary>
    public void CreateFile()
    {
      long nNow = _ToUnixMs(NTPServerRequest.Get()) / 1000;
      long nTimestamp = Math.Max(nNow, m_nTimestamp + 1);
      long? nLatestLocal = GetLatestLocalTimestamp(m_aKeychainInfo);
      if (nLatestLocal != null)
        nTimestamp = Math.Max(nTimestamp, (long)nLatestLocal + 1);

      Dictionary<string, ContainerEntryJsonData> vEntries = new Dictionary<string, ContainerEntryJsonData>();
      foreach (string sPath in m_aKeychainInfo.GetLocalFiles(true, false, false, false))
      {
        string sFileName = Path.GetFileName(sPath);
        string sGuid = WalletManager.GetEntryGuidFromFilename(sFileName, m_aKeychainInfo.Keychain.Name);
        if (m_vDeletedEntries.Contains(sGuid))
          continue;

        DateTime tModified = m_aModifiedTimes[sPath];
        if (tModified == DateTime.MinValue)
        {
          tModified = File.GetLastWriteTimeUtc(sPath);
          m_aModifiedTimes[sPath] = tModified;
        }
        ContainerEntryJsonData aEntry = new ContainerEntryJsonData();
        aEntry.Modified = _ToUnixMs(tModified);
        aEntry.Data = Convert.ToBase64String(File.ReadAllBytes(sPath));
        vEntries[sFileName] = aEntry;
      }

      ContainerJsonData aJson = new ContainerJsonData();
      aJson.Title = m_aKeychainInfo.Keychain.Name + " Container";
      aJson.Timestamp = nTimestamp;
      aJson.Entries = vEntries;
      byte[] vData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(aJson));

      List<string> vOldContainers = m_aKeychainInfo.GetLocalFiles(false, false, true, false);

      m_nTimestamp = nTimestamp;
      m_vEntries = vEntries;
      string sFilePath = FilePath;
      EncryptedContainer aContainer = new EncryptedContainer();
      aContainer.Create();
      aContainer.Path = sFilePath;
      aContainer.Rounds = EncryptionLayer.ROUNDS_ENTRY;
      aContainer.SetPassword(_GetPassword());
      aContainer.SetData(vData, vData.Length);
      aContainer.Close();
      m_aModifiedTimes[sFilePath] = NTPServerRequest.Get();

      foreach (string sOldPath in vOldContainers)
      {
        if (sOldPath != sFilePath)
        {
          File.Delete(sOldPath);
          m_aModifiedTimes[sOldPath] = DateTime.MinValue;
        }
      }
      m_aModifiedTimes.Save(false);
    }

    /// <summary>
    /// When the cloud holds no container file of the keychain, the entries of this container are
    /// not in the cloud through it, so from now on every local entry counts as newer than its
    /// container version (IsNewerThanContainerEntryVersion) and travels on its own.
    /// </summary>
    public void DeactivateContainerOnLackOfCloudContainerfiles(Dictionary<string, CloudFile> vCloudFiles)
    {
      if (GetLatestCloudTimeStamp(m_aKeychainInfo, vCloudFiles) == null)
        m_fActive = false;
    }

    /// <summary>
    /// True when the local file must travel on its own: the container is deactivated, does not
    /// hold the file, or holds an older version of it than the one recorded locally.
    /// </summary>
    public bool IsNewerThanContainerEntryVersion(string sLocalPath)
    {
      return !m_fActive || _IsNewerThanContained(sLocalPath);
    }

    /// <summary>
    /// True when more than THRESHOLD local entries (not deleted ones) are missing from the
    /// container or newer than their version in it; then a new container is worth building.
    /// </summary>
    public bool IsThresholdExceeded()
    {
      int nCount = 0;
      foreach (string sPath in m_aKeychainInfo.GetLocalFiles(true, false, false, false))
      {
        string sGuid = WalletManager.GetEntryGuidFromFilename(Path.GetFileName(sPath), m_aKeychainInfo.Keychain.Name);
        if (!m_vDeletedEntries.Contains(sGuid) && _IsNewerThanContained(sPath))
          nCount++;
      }
      return nCount > THRESHOLD;
    }

    private bool _IsNewerThanContained(string sLocalPath)
    {
      ContainerEntryJsonData aEntry;
      if (!_GetEntries().TryGetValue(Path.GetFileName(sLocalPath), out aEntry))
        return true;
      return _ToUnixMs(m_aModifiedTimes[sLocalPath]) > aEntry.Modified;
    }

    /// <summary>
    /// The entries of the container file, read once it exists; empty when there is no file (yet)
    /// or it cannot be read (wrong key, damaged).
    /// </summary>
    private Dictionary<string, ContainerEntryJsonData> _GetEntries()
    {
      if (m_vEntries != null)
        return m_vEntries;

      string sFilePath = FilePath;
      if (!File.Exists(sFilePath))
        return new Dictionary<string, ContainerEntryJsonData>();

      m_vEntries = new Dictionary<string, ContainerEntryJsonData>();

      try
      {
        EncryptedContainer aContainer = new EncryptedContainer();
        aContainer.Create();
        aContainer.Path = sFilePath;
        aContainer.Prefetch();
        aContainer.SetPassword(_GetPassword());
        if (aContainer.Open() != 0)
        {
          App.Singleton.Logging.Message("KeychainContainerFile: cannot open " + sFilePath);
          return m_vEntries;
        }
        string sJson = Encoding.UTF8.GetString(aContainer.GetData());
        // Clear zeroes the decrypted bytes (GetData hands out the container's own array).
        aContainer.Clear();

        ContainerJsonData aJson = JsonConvert.DeserializeObject<ContainerJsonData>(sJson);
        if (aJson != null && aJson.Entries != null)
          m_vEntries = aJson.Entries;
      }
      catch (Exception aException)
      {
        App.Singleton.Logging.Exception(aException, "KeychainContainerFile: cannot read " + sFilePath, false);
      }
      return m_vEntries;
    }

    /// <summary>
    /// The key the keychain's entries are encrypted with (the header must be open).
    /// </summary>
    private byte[] _GetPassword()
    {
      return m_aKeychainInfo.Keychain.GetHeader().GetPassword();
    }

    private static string _GetFileName(KeychainInfo aKeychainInfo, long nTimestamp)
    {
      return aKeychainInfo.Keychain.Name + CONTAINER_INFIX + nTimestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + CONTAINER_EXTENSION;
    }

    /// <summary>
    /// The timestamp in a container file name of the keychain, or null for any other name.
    /// </summary>
    private static long? _GetTimestamp(string sFileName, KeychainInfo aKeychainInfo)
    {
      if (sFileName == null)
        return null;
      string sPrefix = aKeychainInfo.Keychain.Name + CONTAINER_INFIX;
      string sSuffix = "." + CONTAINER_EXTENSION;
      if (!sFileName.StartsWith(sPrefix, StringComparison.Ordinal) || !sFileName.EndsWith(sSuffix, StringComparison.Ordinal))
        return null;

      string sDigits = sFileName.Substring(sPrefix.Length, sFileName.Length - sPrefix.Length - sSuffix.Length);
      long nTimestamp;
      if (!long.TryParse(sDigits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out nTimestamp))
        return null;
      return nTimestamp;
    }

    private static long? _Max(long? n1, long? n2)
    {
      if (n1 == null)
        return n2;
      if (n2 == null)
        return n1;
      return Math.Max((long)n1, (long)n2);
    }

    private static long _ToUnixMs(DateTime t)
    {
      if (t == DateTime.MinValue)
        return long.MinValue;
      return new DateTimeOffset(TimeHelper.ToUtc(t)).ToUnixTimeMilliseconds();
    }
  }
}
