/*
 * A text note: a WalletObject fixed to type TextNote.
 */
namespace Galvira.BranoRel.Model
{
  public class 
  WalletNotesObject : WalletObject
  {
    internal 
    WalletNotesObject(WalletNotesFolder aFolder) : 
      base(aFolder, WalletObjectType.TextNote)
    {
    }
  }
}
