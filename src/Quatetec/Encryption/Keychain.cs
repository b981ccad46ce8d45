/*
 * Manages a keychain kept as encrypted files in one directory: a header file Name.spm, an info
 * cache file, one Name_guid.spe file per entry and optional guid.bin attachment files. Keychain
 * holds the header, the info cache and a guid-keyed dictionary of GenericEntry objects. Create
 * must run before Name or Path are set, and Name before Path, because those setters push titles
 * and file paths into the header and cache. SetPassword gives the header and cache a derived key
 * before Open reads the header, its deleted-entries list, the cache and every matching entry file.
 * Each entry keeps its fields as JSON inside an EncryptedContainer and tracks changes with a dirty
 * flag. Entries are keyed with the header's entry password, which HeaderEntry.ChangePassword pins
 * to the old key, so the key handed to entries stays the same after a password change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Quatetec.Encryption
{
  public class Keychain
  {
    #region PROPERTIES

    /// <summary>
    /// Null until Create runs; every member that touches it, including the Name and Path setters,
    /// depends on Create having been called.
    /// </summary>
    private HeaderEntry m_header;
    private InfoCacheEntry m_infocache;
    private string m_name;
    private string m_path;
    /// <summary>
    /// Loaded entries keyed by guid, the same string that appears in each entry's file name; filled
    /// by Open and AttachEntry, emptied by Close.
    /// </summary>
    private Dictionary<string, GenericEntry> m_entries;

    /// <summary>
    /// Path builders use the literals ".spm", ".spe" and ".bin" rather than these constants, so
    /// changing a constant alone changes only IsKeychainEntryfile's length check.
    /// </summary>
    public const string KEYCHAIN_EXTENSION = "spm";
    public const string ENTRY_EXTENSION = "spe";
    public const string ATTACHMENT_EXTENSION = "bin";

    /// <summary>
    /// Null until Open loads it from the header's deleted_entries value and reset to null by Close,
    /// so DeleteEntry needs an open keychain.
    /// </summary>
    private List<string> m_listDeletedEntries;

    public string Name
    {
      get { return m_name; }
      set
      {
        // Renames the header and cache titles but not their file paths; paths are rebuilt only
        // when Path is set, which is why FullPath assigns Name first.
        m_name = value;
        m_header.Title = value;
        m_infocache.Title = value + " InfoCache";
      }
    }

    public string Path
    {
      get { return m_path; }
      set
      {
        // After adding a missing separator, the header and cache recompute their paths from the
        // current Name, which must be non-null or SetKeychain throws. For example Name "vault" and
        // Path "/data" give /data/vault.spm and /data/vault_info.cache.
        m_path = value;
        if (!m_path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
          m_path += System.IO.Path.DirectorySeparatorChar.ToString();
        m_header.SetKeychain(this);
        m_infocache.SetKeychain(this);
      }
    }

    public string FullPath
    {
      // Reads the header container's path, which reflects Name and Path only after Path has been
      // set.
      get { return m_header.FilePath; }
      set
      {
        // Splits e.g. "/data/vault.spm" into Name "vault" and Path "/data"; the value's extension
        // is dropped and the header path is rebuilt with spm.
        Name = System.IO.Path.GetFileNameWithoutExtension(value);
        Path = System.IO.Path.GetDirectoryName(value);
      }
    }

    public void Prefetch()
    {
      m_header.Prefetch();
    }

    public bool Is2FA()
    {
      // True when the header container reports password type 2.
      return m_header.Is2FA();
    }

    public List<string> DeletedEntries
    {
      get { return m_listDeletedEntries; }
      // Setting a non-null list before Open makes Open keep it instead of reading the header's
      // stored list.
      set { m_listDeletedEntries = value; }
    }

    public static string LanguageCode { get; set; } = "en";
    #endregion

    #region CONSTRUCTION

    public Keychain()
    {
      // Only creates the entry dictionary; Create must be called next before any member that uses
      // the header or info cache.
      m_entries = new Dictionary<string, GenericEntry>();
    }

    /// <summary>
    /// Replaces the header and info cache with fresh, unconfigured objects, discarding any loaded
    /// state they held.
    /// </summary>
    public void Create()
    {
      m_header = new HeaderEntry();
      m_infocache = new InfoCacheEntry();
    }
    #endregion

    #region FUNCTIONAL

    public int ChangePassword(string spassword)
    {
      // UTF-8 encodes the password and returns the header's result code, 0 meaning success.
      byte[] password = Encoding.UTF8.GetBytes(spassword);
      return ChangePassword(password);
    }

    private int ChangePassword(byte[] newpassword)
    {
      // Derives the new key with the header's current salt and rounds; the info cache is re-keyed
      // only when the header returned 0, keeping the two in step. Entry files are not touched,
      // since entries use the header's entry password.
      byte[] derived = m_header._DerivePassword(newpassword, m_header.Salt, m_header.Rounds);
      int res = m_header.ChangePassword(derived);
      if (res == 0)
        m_infocache.ChangePassword(derived);
      return res;
    }

    public bool CheckPassword()
    {
      return m_header.CheckPassword();
    }

    /// <summary>
    /// Checks whether the file name has the form [Name]_[guid].spe
    /// </summary>
    public bool IsKeychainEntryfile(string sEntryFileName)
    {
      // Strips any directory so only the bare file name is measured.
      sEntryFileName = System.IO.Path.GetFileName(sEntryFileName);
      int guidLength = 36;
      // Expects Name, an underscore, a 36-character guid, a dot and the extension: for Name
      // "vault" that is 5 + 1 + 36 + 1 + 3 = 46 characters.
      if (sEntryFileName.Length != Name.Length + guidLength + ENTRY_EXTENSION.Length + 2)
        return false;

      // The last underscore must sit right after Name; with the length check this rejects files of
      // other keychains whose names merely start with Name. The guid characters themselves are not
      // checked.
      int separatorPos = sEntryFileName.LastIndexOf('_');
      return Name.Length == separatorPos;
    }

    /// <summary>
    /// Returns the header's open result; a nonzero value stops before anything else is read.
    /// bHeaderOnly stops after the deleted list is loaded, and bMetaOnly makes the cache and
    /// entries load only their meta fields.
    /// </summary>
    public int Open(bool bMetaOnly = false, bool bHeaderOnly = false)
    {
      int res = m_header.Open(false);
      if (res != 0)
        return res;

      // Loaded only when no list is present, so a list set through DeletedEntries or left from an
      // earlier Open without Close is kept.
      if (m_listDeletedEntries == null)
      {
        if (m_header.DataContainsKey("deleted_entries") && m_header.GetData("deleted_entries") != "")
        {
          string deleted = m_header.GetData("deleted_entries");
          // Stored as comma-joined guids, e.g. "a,b" gives two items; an empty stored value yields
          // an empty list rather than one empty item.
          m_listDeletedEntries = new List<string>(deleted.Split(','));
        }
        else
          m_listDeletedEntries = new List<string>();
      }

      if (bHeaderOnly)
        return res;

      int infores = m_infocache.Open(bMetaOnly);
      // Containers stored with at least EncryptionLayer.ROUNDS rounds are rewritten with
      // ROUNDS_ENTRY, only on a full open, so the save never writes the partial data of a
      // meta-only open.
      if (infores == 0 && !bMetaOnly && m_infocache.Rounds >= EncryptionLayer.ROUNDS)
      {
        m_infocache.Rounds = EncryptionLayer.ROUNDS_ENTRY;
        m_infocache.Save();
      }

      // The Name* pattern also returns files of other keychains whose names start with Name, hence
      // the IsKeychainEntryfile filter.
      IEnumerable<string> files = Directory.EnumerateFiles(Path, Name + "*.spe");
      foreach (string file in files)
      {
        if (!IsKeychainEntryfile(file))
          continue;

        // Takes the text between the last underscore and the last dot of the full path, which is
        // the guid part of Name_guid.spe.
        int guidStart = file.LastIndexOf('_') + 1;
        string guid = file.Substring(guidStart, file.LastIndexOf('.') - guidStart);
        // Files whose guid is listed as deleted are removed from disk instead of being loaded.
        if (m_listDeletedEntries.Contains(guid))
        {
          File.Delete(file);
          continue;
        }

        // Up to three attempts per file; an exception retries with a fresh entry object, and after
        // the third the file is skipped without a report. A nonzero entryres does not throw, so
        // such an entry is still stored.
        int attempts = 0;
        do
        {
          try
          {
            GenericEntry entry = new GenericEntry();
            entry.SetKeychain(this, guid);
            // Entries are keyed with the header's entry password, which can differ from the key
            // set by SetPassword.
            entry.SetPassword(m_header.GetPassword());
            int entryres = entry.Open(bMetaOnly);
            if (entryres == 0 && !bMetaOnly && entry.Rounds >= EncryptionLayer.ROUNDS)
            {
              entry.Rounds = EncryptionLayer.ROUNDS_ENTRY;
              // Forced, because changing Rounds does not set the dirty flag.
              entry.Save(true);
            }
            m_entries[guid] = entry;
            break;
          }
          catch (Exception)
          {
            attempts++;
          }
        } while (attempts < 3);
      }

      // Any nonzero header result returned earlier, so this is 0.
      return res;
    }

    public void Close()
    {
      // Header and cache close through GenericEntry.Close; loaded entries are only forgotten, so
      // their unsaved changes are not written here.
      m_header.Close();
      m_infocache.Close();
      m_listDeletedEntries = null;
      m_entries.Clear();
    }

    public void SetPassword(string spassword)
    {
      byte[] password = Encoding.UTF8.GetBytes(spassword);
      SetPassword(password);
    }

    public void SetPassword(byte[] password)
    {
      // Derives with the header's salt and rounds after Prefetch; when CheckPassword fails it
      // re-derives with ignorelegacy true so a legacy zero-padded salt is used whole. The second
      // key is kept even if it also fails, and the cache always gets the last derived key.
      if (Path == null) throw new System.ArgumentException("Please set Keychain.Path first", "Path");

      m_header.Prefetch();
      byte[] derived = m_header._DerivePassword(password, m_header.Salt, m_header.Rounds);
      m_header.SetPassword(derived);
      if (!m_header.CheckPassword())
      {
        derived = m_header._DerivePassword(password, m_header.Salt, m_header.Rounds, true);
        m_header.SetPassword(derived);
      }
      m_infocache.SetPassword(derived);
    }

    public void CloseEntry(GenericEntry entry)
    {
      entry.Close();
    }

    public void AttachEntry(GenericEntry entry)
    {
      // A new entry receives a fresh guid here while one that has a guid keeps it; registration
      // replaces any entry with the same guid and nothing is saved.
      entry.SetKeychain(this);
      entry.SetPassword(m_header.GetPassword());
      m_entries[entry.GetGuid()] = entry;
    }

    public void DeleteEntry(GenericEntry entry)
    {
      // Removes the entry from memory and disk, then records its guid in the header's
      // deleted_entries value and saves the header at once, so the next Open knows of the
      // deletion.
      if (m_entries.ContainsKey(entry.GetGuid()))
        m_entries.Remove(entry.GetGuid());

      File.Delete(Path + Name + "_" + entry.GetGuid() + ".spe");
      // Needs the list loaded by Open; after Close it is null.
      m_listDeletedEntries.Add(entry.GetGuid());
      if (m_header != null)
      {
        string deleted = string.Join(",", m_listDeletedEntries.ToArray());
        m_header.SetData("deleted_entries", deleted);
        m_header.Save();
      }
    }

    public HeaderEntry GetHeader()
    {
      return m_header;
    }

    public InfoCacheEntry GetInfoCache()
    {
      return m_infocache;
    }

    public GenericEntry GetEntry(string title)
    {
      // Linear search by Title; with duplicate titles the first met in dictionary order wins, and
      // null means no match.
      string guid = "";
      foreach (GenericEntry entry in m_entries.Values)
      {
        if (entry.Title == title)
        {
          guid = entry.GetGuid();
          break;
        }
      }

      if (guid.Length != 0)
        return m_entries[guid];
      return null;
    }

    public Dictionary<string, GenericEntry> GetEntries()
    {
      // Returns the live dictionary, so callers changing it change the keychain's entry set.
      return m_entries;
    }

    public Dictionary<string, GenericEntry> Entries
    {
      get { return m_entries; }
    }
    #endregion

/// <summary>
/// Maps EntryType values, as ints, to names for seven of the eleven types; Undefined, InfoCache,
/// Dummy and Note have none.
/// </summary>
public class Mapping
{
public Dictionary<int, string> Types;
public Dictionary<string, Dictionary<string, string>> Mappings;

public Mapping()
{
Types = new Dictionary<int, string>();

Types[(int)GenericEntry.EntryType.Password] = "Password";
Types[(int)GenericEntry.EntryType.BankAccount] = "BankAccount";
Types[(int)GenericEntry.EntryType.CreditCard] = "CreditCard";
Types[(int)GenericEntry.EntryType.PersonalIdentity] = "PersonalIdentity";
Types[(int)GenericEntry.EntryType.PrivateFavorite] = "PrivateFavorite";
Types[(int)GenericEntry.EntryType.Custom] = "Custom";
Types[(int)GenericEntry.EntryType.Header] = "Header";
}
}


    /// <summary>
    /// JSON payload encrypted inside each entry container; field names become JSON keys, so
    /// renaming them changes the stored format. _SetEncryptionData does not set Expires, so it is
    /// written as 0.
    /// </summary>
    public class GenericEntryJsonData {
        public string Title;
        public GenericEntry.EntryType Type;
        public long CreatedAt;
        public long LastModified;
        public long Expires;
        public Dictionary<string,string> Data;
        public Dictionary<string,string> UserData;
    }


    /// <summary>
    /// One encrypted record whose title, type and two string dictionaries are serialized to JSON in
    /// an EncryptedContainer at Path + Name_guid.spe; HeaderEntry and InfoCacheEntry reuse it with
    /// other file names.
    /// </summary>
    public class GenericEntry
    {
    #region PROPERTIES
    /// <summary>
    /// Json.NET writes enums as numbers by default, so existing values must keep their numbers for
    /// stored entries to read back.
    /// </summary>
    public enum EntryType : int
    {
      Undefined = 0x00,
      Header = 0x01,
      InfoCache = 0x02,
      Dummy = 0x03,
      Custom = 0x04,
      Password = 0x05,
      BankAccount = 0x06,
      CreditCard = 0x07,
      PersonalIdentity = 0x08,
      PrivateFavorite = 0x09,
      Note = 0x0A
    }

    /// <summary>
    /// Key for the container and for attachments, set by SetPassword or ChangePassword and
    /// reapplied on every serialization.
    /// </summary>
    protected byte[] m_password;
    /// <summary>
    /// Null until SetKeychain assigns it; it never changes afterwards.
    /// </summary>
    private String m_guid;
    protected string  m_sTitle;
    protected EntryType m_type;

    public long CreatedAt;
    public long LastModified;

    protected Dictionary<string,string> m_data;
    protected Dictionary<string,string> m_userdata;
    protected EncryptedContainer m_ec;
    protected Keychain m_keychain;
    /// <summary>
    /// Set by changes that alter a value; Open, Save and a dirty Close clear it.
    /// </summary>
    protected bool m_bDirty;
    #endregion


    #region METHODS


    public string GetData(string sKey, string sDefault = "")
    {
      if (!m_data.ContainsKey(sKey)) return sDefault;
      return m_data[sKey];
    }

    public Dictionary<string,string> GetData()
    {
      return m_data;
    }


    public void SetData(string sKey, string sValue)
    {
      // The old value is null for a new key, so adding a non-null value marks the entry dirty
      // while rewriting the same value does not.
      _UpdateDirty(m_data.ContainsKey(sKey) ? m_data[sKey] : null, sValue);
      m_data[sKey] = sValue;
    }

    public bool DataContainsKey(string sKey)
    {
      return m_data.ContainsKey(sKey);
    }

    public string GetUserData(string sKey, string sDefault = "")
    {
      if (!m_userdata.ContainsKey(sKey)) return sDefault;
      return m_userdata[sKey];
    }

    public void SetUserData(string sKey, string sValue)
    {
      _UpdateDirty(m_userdata.ContainsKey(sKey) ? m_userdata[sKey] : null, sValue);
      m_userdata[sKey] = sValue;
    }

    public Dictionary<string,string> GetUserData()
    {
      return m_userdata;
    }

    /// <summary>
    /// Password data to be stored in the keychain, e.g. the password of an attachment file
    /// </summary>
    public void SetUserdata(string sKey, string sValue)
    {
      // Unlike SetUserData, a new key marks the entry dirty even when the value is null.
      if (!m_userdata.ContainsKey(sKey))
        m_bDirty = true;
      else
        _UpdateDirty(m_userdata[sKey], sValue);

      m_userdata[sKey] = sValue;
    }

    public bool UserdataContainsKey(string sKey)
    {
      return m_userdata.ContainsKey(sKey);
    }

    protected void _UpdateDirty(string sOldValue, string sNewValue)
    {
      // Plain string equality, so null versus "" counts as a change.
      if (sOldValue != sNewValue)
        m_bDirty = true;
    }

    #endregion

    #region CONSTRUCTION, DESTRUCT


    public GenericEntry(EntryType type = EntryType.Undefined)
    {
      m_type = type;

      m_ec = new EncryptedContainer();
      m_ec.Create();
      // Every new entry gets its own container with ROUNDS_ENTRY rounds and empty dictionaries.
      m_ec.Rounds = EncryptionLayer.ROUNDS_ENTRY;

      m_data = new Dictionary<string,string>();
      m_userdata = new Dictionary<string, string>();

      // Seconds since the Unix epoch, truncated by the int cast; LastModified starts equal.
      CreatedAt = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
      LastModified = CreatedAt;
    }
    #endregion
    #region ACCESSORS


    public byte[] Salt
    {
      get { return m_ec.Salt; }
      set { m_ec.Salt = value; }
    }

    public int Rounds
    {
      get { return m_ec.Rounds; }
      set { m_ec.Rounds = value; }
    }

    public virtual string Title
    {
      get { return m_sTitle; }
      set {
        // Only real changes mark the entry dirty; HeaderEntry and InfoCacheEntry override this
        // without dirty tracking.
        _UpdateDirty(m_sTitle, value);
        m_sTitle = value;
      }
    }

    public string Note
    {
      // Kept in the data dictionary under "note", so it follows SetData's dirty rules.
      get { return GetData("note"); }
      set { SetData("note", value); }
    }

    public EntryType Type
    {
      get { return m_type; }
      // Does not mark the entry dirty.
      set { m_type = value; }
    }

    public bool Dirty
    {
      get { return m_bDirty; }
    }

    public string FileName
    {
      get { return System.IO.Path.GetFileName(m_ec.Path); }
    }

    public string FilePath
    {
      get { return m_ec.Path; }
    }
    #endregion
    #region FUNCTIONAL

    public override string ToString()
    {
      // Before SetKeychain the guid is null, which is not "", so the result shows empty braces.
      if (m_guid != "")
        return Title + " {" + m_guid + "}";
      return Title;
    }

    public void Prefetch()
    {
      m_ec.Prefetch();
    }

    /// <summary>
    /// Set the encryption password for the entry file.
    /// </summary>
    /// <param name="password"></param>
    public void SetPassword(byte[] password)
    {
      // The container is keyed directly with these bytes; Keychain passes a derived key or the
      // header's entry password.
      m_password = password;
      m_ec.SetPassword(password);
    }

    /// <summary>
    /// Changes the encryption password for the whole container
    /// </summary>
    /// <param name="newpassword"></param>
    /// <returns></returns>
    public int ChangePassword(byte[] newpassword)
    {
      // m_password follows the new key only when the container reports 0.
      int res = m_ec.ChangePassword(newpassword);
      if (res == 0)
      {
        m_password = newpassword;
      }

      return res;
    }

    public bool CheckPassword()
    {
      return m_ec.CheckPassword();
    }

    /// <summary>
    /// Allocate the entry to a keychain
    /// </summary>
    /// <param name="keychain"></param>
    /// <param name="guid"></param>
    public void SetKeychain(Keychain keychain, String guid="")
    {
      // Name must be set while Path may be null; the guid is fixed on the first call and later
      // calls only move the path, e.g. Path "/data/", Name "vault" and guid g give
      // /data/vault_g.spe.
      if (keychain.Name == null) throw new System.ArgumentException("Please set Keychain.Name first", "Name");
      m_keychain = keychain;
      if (m_guid == null)
      {
        if(guid.Length != 0)
          m_guid = guid;
        else
          m_guid = System.Guid.NewGuid().ToString();
      }

      m_ec.Path = keychain.Path + keychain.Name + "_" + m_guid + ".spe";
    }


    public  String GetGuid()
    {
      return m_guid;
    }


    public String Guid
    {
      get { return m_guid; }
    }

    public Boolean Is2FA()
    {
      return (m_ec.GetPasswordType() == 2);
    }

    public int Open(bool bMetaOnly = false)
    {
      // A nonzero container result is returned as is and leaves the entry's fields unchanged.
      int res = m_ec.Open();
      if (res != 0)
        return res;

      // Deserialize JSON data
      Byte[] jsondata = m_ec.GetData();
      String str = System.Text.Encoding.UTF8.GetString(jsondata);

      GenericEntryJsonData JsonData =
        Newtonsoft.Json.JsonConvert.DeserializeObject<GenericEntryJsonData>(str);

      m_sTitle = JsonData.Title;
      // A HeaderEntry keeps the Header type set by its constructor whatever the JSON holds.
      if (!(this is HeaderEntry))
        m_type = JsonData.Type;

      if (!bMetaOnly)
      {
          // Replaces both dictionaries with the deserialized ones, so a payload lacking Data or
          // UserData leaves them null.
          m_data = JsonData.Data;
          m_userdata = JsonData.UserData;
      }
      else
      {
        // Copies just these four keys into the existing data and leaves user data as it was.
        string[] keys = new string[] { "url", "autofill", "autofillenabled", "deleted_entries" };
        foreach (var k in keys)
        {
          if (JsonData.Data.ContainsKey(k))
            m_data[k] = JsonData.Data[k];
        }
      }

      // Loading is not a change, so the flag is cleared.
      m_bDirty = false;
      return res;
    }

    protected void _SetEncryptionData()
    {
      // Every serialization stamps LastModified, including the one in Close.
      LastModified = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

      GenericEntryJsonData json = new GenericEntryJsonData
      {
          Title = Title,
          CreatedAt = CreatedAt,
          LastModified = LastModified,
          Type = Type,
          Data = m_data,
          UserData = m_userdata
      };

      string jsonstr = JsonConvert.SerializeObject(json);
      var jsondata = Encoding.UTF8.GetBytes(jsonstr);
      // Reapplies m_password so the payload is encrypted with the entry's current key, also after
      // ChangePassword.
      m_ec.SetPassword(m_password);
      m_ec.SetData(jsondata, jsondata.Length);
    }

    /// <summary>
    /// Builds a CPassword from the salt and rounds, assigns the raw password and returns its
    /// derived key.
    /// </summary>
    public byte[] _DerivePassword(byte[] password, byte[] salt, int rounds, bool ignorelegacy = false)
    {
        CPassword cpwd = new CPassword();


      if ((m_ec.GetPasswordType() == 1) && !ignorelegacy)  // legacy support. Used to fill the salt with zeros
      {
        int numzeros = 0;
        for (int id = 16; id < salt.Length; id++)
        {
          if (salt[id] == 0)
            ++numzeros;
        }
        // For password type 1 without ignorelegacy, a salt with exactly 16 zeros from index 16 on
        // is cut to its first 16 bytes: a 32-byte salt ending in 16 zero bytes derives with 16
        // bytes, any other salt is used whole.
        if (numzeros == 16)
        {
          cpwd.salt = new byte[16];
          Array.Copy(salt, cpwd.salt, 16);
        }
        else
          cpwd.salt = salt;
      }
      else
        cpwd.salt = salt;

      cpwd.rounds = rounds;

      cpwd.Assign(password);
      return cpwd.GetDerivedPassword();
    }

    public bool Save(bool bForce = false)
    {
      // Returns false without writing when nothing changed and bForce is false; otherwise
      // serializes, saves and returns true.
      if (!m_bDirty && !bForce) return false;

      _SetEncryptionData();
      m_ec.Save();
      m_bDirty = false;
      return true;
    }


    public void Close()
    {
      // A clean entry only clears its container; a dirty one is serialized first and then closed
      // through the container.
      if (!m_bDirty)
      {
        m_ec.Clear();
        return;
      }

      _SetEncryptionData();
      m_ec.Close();
      m_bDirty = false;
    }

    public void DropAttachment()
    {
        // Decrypts the attachment and writes it into the keychain directory under its display
        // name.
        OpenAttachment(true);
    }

    public void AttachFile(string path)
    {
      // Encrypts the whole file with the entry's key into guid.bin in the keychain directory;
      // without the Name prefix the Name*.spe scan never picks it up.
      byte[] data = File.ReadAllBytes(path);
      EncryptedContainer ec = new EncryptedContainer();
      ec.Create();
      ec.Path = m_keychain.Path + m_guid + ".bin";
      ec.SetPassword(m_password);
      ec.SetData(data, data.Length);
      ec.Close();

      // m_data is written directly, so the entry is not marked dirty; persisting these keys needs
      // Save(true) or another change. The display name is the text after the last separator, e.g.
      // "x/doc.pdf" gives "doc.pdf".
      m_data["binaryfilename"] = m_guid + ".bin";
      m_data["binaryfiledisplayname"] = path.Substring(path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
    }

    public byte[] OpenAttachment(bool drop = false)
    {
      // Returns null when the entry has no attachment or it cannot be opened.
      if (!m_data.ContainsKey("binaryfilename")) return null;

      EncryptedContainer ec = new EncryptedContainer();
      ec.Create();
      Log.Add("\nOpen attachment " + m_keychain.Path + m_guid + ".bin");
      Console.WriteLine("\nOpen attachment " + m_keychain.Path + m_guid + ".bin");

      ec.Path = m_keychain.Path + m_guid + ".bin";
      ec.Prefetch();
      ec.SetPassword(m_password);
      // A failed open returns null just like a missing attachment.
      if (ec.Open() != 0) return null;
      byte[] data = ec.GetData();
      if (drop)
      {
        int numbytes = ec.GetRealDataSize();
        // An existing file with the display name is copied to name.bak, overwriting an older
        // backup, before it is replaced.
        if (File.Exists(m_keychain.Path + m_data["binaryfiledisplayname"]))
        {
          File.Copy(m_keychain.Path + m_data["binaryfiledisplayname"], m_keychain.Path + m_data["binaryfiledisplayname"] + ".bak", true);
        }
        File.WriteAllBytes(m_keychain.Path + m_data["binaryfiledisplayname"], data);
      }

      return data;
    }

    #endregion
  }

  /// <summary>
  /// The keychain header stored at Name.spm; its container supplies the password type, salt and
  /// rounds for key derivation, and its data holds the deleted-entries list and, after a password
  /// change, the entry password.
  /// </summary>
  public class HeaderEntry : Keychain.GenericEntry
  {
    #region METHODS

    #region CONSTRUCTION & DESTRUCTION
    public HeaderEntry() : base()
    {
      // Set here because Open does not overwrite the type of a HeaderEntry.
      m_type = EntryType.Header;
    }

    #endregion
    #region ACCESSOR


    /// <summary>
    /// Title changes here do not mark the header dirty.
    /// </summary>
    public override string Title
    {
      get { return m_sTitle; }
      set { m_sTitle = value; }
    }
    #endregion

    #region FUNCTIONAL

    /// <summary>
    /// Allocate the entry to a keychain
    /// </summary>
    public void SetKeychain(Keychain keychain, String guid = "")
    {
      // Records neither the keychain nor a guid; only title and path follow the keychain.
      if (keychain.Name == null) throw new System.ArgumentException("Please set Keychain.Name first", "Name");
      m_sTitle = keychain.Name;
      m_ec.Path = keychain.Path + keychain.Name + ".spm";
    }


    /// <summary>
    /// Changes the encryption password for the whole container, by rewriting the header
    /// </summary>
    /// <param name="newpassword"></param>
    /// <returns></returns>
    public int ChangePassword(byte[] newpassword)
    {
      {
        byte[] oldpassword = m_password;
        int oldpwlen = m_password.Length;
        int res = m_ec.ChangePassword(newpassword);
        if (res == 0)
        {
          // On success the previous key is kept once as hex under entrypassword, e.g. bytes 0A FF
          // become "0AFF"; later changes leave it, so entries keep the key they were first written
          // with.
          if (!m_data.ContainsKey("entrypassword"))
          {
            /* Keep the original password as entry password, hex encoded */
            string hexoldpw = BitConverter.ToString(oldpassword).Replace("-", string.Empty);
            m_data["entrypassword"] = hexoldpw;
          }
          // The forced save below writes the entrypassword value, which entered m_data without
          // marking the header dirty.
          m_password = newpassword;

          /* Save header data! */
          Save(true);
        }

        return res;
      }
    }

    /// <summary>
    /// Header entry contains name/value pairs that are encrypted themselves.
    /// Most likely for different user passwords
    /// </summary>
    /// <returns>The entry data password.</returns>
    public byte[] GetPassword()
    {
      // Entries use the hex-decoded entrypassword when present, otherwise the header's own key.
      if (!m_data.ContainsKey("entrypassword"))
        return m_password;

      return StringToByteArray(m_data["entrypassword"]);
    }

    public static byte[] StringToByteArray(String hex)
    {
      // Reads two hex digits per byte; an odd-length string makes the last Substring throw.
      int NumberChars = hex.Length;
      byte[] bytes = new byte[NumberChars / 2];
      for (int i = 0; i < NumberChars; i += 2)
        bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
      return bytes;
    }


    #endregion

    #endregion
  }

  /// <summary>
  /// Companion file Name_info.cache titled "Name InfoCache"; its extension keeps it out of the
  /// entry scan.
  /// </summary>
  public class InfoCacheEntry : Keychain.GenericEntry
  {
    #region METHODS
    #region CONSTRUCTION & DESTRUCTION
    public InfoCacheEntry() : base(EntryType.InfoCache) { }
    #endregion
    #region ACCESSOR

    public override string Title
    {
      get { return m_sTitle; }
      set { m_sTitle = value; }
    }
    #endregion
    #region FUNCTIONAL

    /// <summary>
    /// Allocate the entry to a keychain
    /// </summary>
    public void SetKeychain(Keychain keychain, String guid = "")
    {
      if (keychain.Name == null) throw new System.ArgumentException("Please set Keychain.Name first", "Name");
      m_keychain = keychain;
      // Goes through the Title override, so this does not mark the cache dirty.
      Title = keychain.Name + " InfoCache";
      m_ec.Path = keychain.Path + keychain.Name + "_info.cache";
    }
    #endregion
    #endregion

  }

  public class PasswordEntry : Keychain.GenericEntry
  {
    /// <summary>
    /// Entry of type Password; all behaviour comes from GenericEntry.
    /// </summary>
    public PasswordEntry() : base(EntryType.Password) { }
  }

  public class BankAccountEntry : Keychain.GenericEntry
  {
    /// <summary>
    /// Entry of type BankAccount; all behaviour comes from GenericEntry.
    /// </summary>
    public BankAccountEntry() : base(EntryType.BankAccount) { }
  }
  }
}
