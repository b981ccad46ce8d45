/*
 * Folder type for text notes: each object it creates is a WalletNotesObject, and new notes get a
 * default name that Txt looks up by key.
 */
using Galvira.Util;
using Galvira.Csv;

namespace Galvira.BranoRel.Model
{
  public class
  WalletNotesFolder : WalletFolder
  {
    public WalletNotesFolder(Wallet aWallet, WalletFolderInfo aFolderInfo) : 
      base(aWallet, aFolderInfo)
    {
    }
    public WalletNotesFolder(Wallet aWallet, CsvRecord aFolderRecord) : 
      base(aWallet, aFolderRecord)
    {
    }

    protected override string OnGetDefaultObjectName()
    {
      return Txt.Get("WalletNotesFolder_DefaultTextNoteName");
    }

    protected override WalletObject OnCreateObject()
    {
      return new WalletNotesObject(this);
    }
  }
}
