using System;
using System.Collections.Generic;
using Quatetec.Encryption;

namespace Quatetec
{
  /// <summary>
  /// The keychain of a KeychainInfo, with the look-ups the app's screens make on its entries:
  /// the autofill list (by type and text) and the category folders of the wallet model.
  /// </summary>
  public class KeychainEx : Keychain
  {
    /// <summary>
    /// The entry data key that holds an entry's category (one name per entry).
    /// </summary>
    public const string DATAKEY_CATEGORY = "category";

    /// <summary>
    /// The entries of the given type, sorted by title. A non-empty category keeps only the entries
    /// of that category. A non-empty filter keeps only the entries whose title, or unless
    /// fTitleOnly also whose url or user name, contains it (case-insensitive).
    /// </summary>
    public List<Keychain.GenericEntry> GetEntriesFiltered(Keychain.GenericEntry.EntryType nType, string sCategory, string sFilter, bool fTitleOnly = false)
    {
      List<Keychain.GenericEntry> vResult = new List<Keychain.GenericEntry>();
      foreach (Keychain.GenericEntry aEntry in Entries.Values)
      {
        if (aEntry.Type != nType)
          continue;
        if (!string.IsNullOrEmpty(sCategory) && !_SameCategory(GetCategory(aEntry), sCategory))
          continue;
        if (!string.IsNullOrEmpty(sFilter))
        {
          bool fMatch = _Contains(aEntry.Title, sFilter);
          if (!fMatch && !fTitleOnly)
            fMatch = _Contains(aEntry.GetData("url"), sFilter) || _Contains(aEntry.GetData("username"), sFilter);
          if (!fMatch)
            continue;
        }
        vResult.Add(aEntry);
      }
      vResult.Sort((x, y) => string.Compare(x.Title, y.Title, StringComparison.CurrentCultureIgnoreCase));
      return vResult;
    }

    /// <summary>
    /// The entries whose category is the given name, ignoring case (WalletFolder.GetAllObjects of a
    /// category folder).
    /// </summary>
    public IEnumerable<Keychain.GenericEntry> GetEntriesByCategory(string sCategory)
    {
      List<Keychain.GenericEntry> vResult = new List<Keychain.GenericEntry>();
      if (string.IsNullOrEmpty(sCategory))
        return vResult;
      foreach (Keychain.GenericEntry aEntry in Entries.Values)
      {
        if (_SameCategory(GetCategory(aEntry), sCategory))
          vResult.Add(aEntry);
      }
      return vResult;
    }

    /// <summary>
    /// The names of all categories in use, sorted; names that differ only in case count once.
    /// </summary>
    internal List<string> GetCategories()
    {
      SortedSet<string> vCategories = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
      foreach (Keychain.GenericEntry aEntry in Entries.Values)
      {
        string sCategory = GetCategory(aEntry);
        if (sCategory != "")
          vCategories.Add(sCategory);
      }
      return new List<string>(vCategories);
    }

    /// <summary>
    /// The entry's category, trimmed; "" when it has none.
    /// </summary>
    internal static string GetCategory(Keychain.GenericEntry aEntry)
    {
      Dictionary<string, string> vData = aEntry.GetData();
      string sCategory;
      if (vData == null || !vData.TryGetValue(DATAKEY_CATEGORY, out sCategory) || sCategory == null)
        return "";
      return sCategory.Trim();
    }

    private static bool _SameCategory(string sCategory1, string sCategory2)
    {
      return string.Compare(sCategory1, sCategory2.Trim(), StringComparison.CurrentCultureIgnoreCase) == 0;
    }

    private static bool _Contains(string sText, string sPart)
    {
      return sText != null && sText.IndexOf(sPart, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
  }
}
