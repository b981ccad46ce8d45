/*
 * Implements a folder whose objects are links that point at other wallet objects by OID. Its table
 * gets two extra columns, target OID and target visit stamp, and each object it creates is a
 * WalletLinkObject. LinkHere creates and inserts a link only after CanLinkHere accepts the target.
 * RemoveDeadLinks drops links whose target no longer resolves in the wallet, and
 * FindLeastRecentlyUsed picks the link with the oldest visit stamp.
 */
using System;
using Galvira.Csv;

namespace Galvira.BranoRel.Model
{
  public class
  WalletLinkFolder : WalletFolder
  {
    public WalletLinkFolder(Wallet aWallet, WalletFolderInfo aFolderInfo) : 
      base(aWallet, aFolderInfo)
    {
    }
    public WalletLinkFolder(Wallet aWallet, CsvRecord aFolderRecord) : 
      base(aWallet, aFolderRecord)
    {
    }

    /// <summary>
    /// Adds the two columns that WalletLinkObject reads and writes by name.
    /// </summary>
    protected override void OnInitTableSchema(CsvTable aCsvTable)
    {
      aCsvTable.AddColumn(WalletLinkObject.COLNAME_TARGETOID);
      aCsvTable.AddColumn(WalletLinkObject.COLNAME_TARGETVISITSTAMP);
    }
    
    /// <summary>
    /// No default name: a link with an empty name shows its target's name instead.
    /// </summary>
    protected override string OnGetDefaultObjectName()
    {
      return null;
    }

    protected override WalletObject OnCreateObject()
    {
      return new WalletLinkObject(this);
    }

    public bool CanLinkHere(IWalletObject aObject)
    {
      if (aObject == null)
      {
        return false;
      }
      // Can't link a special folder.
      if (WalletModel.IsMetaFolderOID(this.OID))
      {
        return false;
      }
      // We don't link to other Link objects. Infinite recursion.
      if (aObject.ObjectType == WalletObjectType.Link)
      {
        return false;
      }
      // That would create a pointless round-robin.
      if (aObject.OID == this.OID)
      {
        return false;
      }
      // Can't linkt to a root folder or a meta-folder. Only normal objects.
      if (aObject.OID == WalletModel.ROOTFOLDEROID || WalletModel.IsMetaFolderOID(aObject.OID))
      {
        return false;
      }
      return true;
    }
    public WalletLinkObject LinkHere(IWalletObject aObject)
    {
      if (aObject == null)
      {
        return null;
      }
      if (!CanLinkHere(aObject))
      {
        return null;
      }
      // Setting TargetOID resets the link's cached target. InsertObject then places the link by
      // OID and saves the table.
      WalletLinkObject aLink = (WalletLinkObject)this.CreateObject();
      aLink.TargetOID = aObject.OID;
      this.Objects.InsertObject(aLink);
      return aLink;
    }
    
    internal void RemoveDeadLinks()
    {
      WalletObjects aLinkObjects = this.Objects;
      // The index advances only when the current link is kept, because InternalRemoveAt shifts the
      // next link into the same slot. InternalRemoveAt does not save the table.
      int nIndex = 0;
      while (nIndex < aLinkObjects.Count)
      {
        WalletLinkObject aLinkObject = (WalletLinkObject)aLinkObjects[nIndex];
        int nTargetOID = aLinkObject.TargetOID;
        if (this.Wallet.GetIObject(nTargetOID) == null)
        {
          // Remove dead link.
          aLinkObjects.InternalRemoveAt(nIndex);
        }
        else
        {
          // Check next link.
          nIndex++;            
        }
      }
    }
    /// <summary>
    /// Returns the OID of the link with the smallest visit stamp; on a tie the first in OID order
    /// wins, and an empty folder gives INVALIDOID. A missing stamp reads as 0. Example: stamps 40,
    /// 10, 10 select the second link.
    /// </summary>
    internal int FindLeastRecentlyUsed()
    {
      int nLeastTimeStamp = int.MaxValue;
      int nLeastRecentLinkOID = WalletModel.INVALIDOID;
      foreach (WalletLinkObject aLink in this.Objects)
      {
        int nVisitStamp = aLink.TargetVisitStamp;
        if (nVisitStamp < nLeastTimeStamp)
        {
          nLeastTimeStamp = nVisitStamp;
          nLeastRecentLinkOID = aLink.OID;
        }
      }
      return nLeastRecentLinkOID;
    }
  }
}
