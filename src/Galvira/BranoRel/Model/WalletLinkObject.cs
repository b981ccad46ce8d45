/*
 * Represents one link row. It stores the target's OID and a visit stamp as text columns and
 * resolves the target lazily through the folder's wallet, caching it until TargetOID is set again.
 * Name, Notes and IconName fall back to the target's values when the link's own column is empty,
 * and preview items and URL come from the target. Visit records the current time stamp without
 * saving, and copying a link copies both link columns.
 */
using System.IO;
using Galvira.Util;

namespace Galvira.BranoRel.Model
{
  public class 
  WalletLinkObject : WalletObject
  {
    internal const string COLNAME_TARGETOID																	= "TargetOID"; 
    internal const string COLNAME_TARGETVISITSTAMP													= "TargetVisitStamp"; 
    /// <summary>
    /// Cached result of the wallet lookup. Null means not yet resolved or not found, so a missing
    /// target is looked up again on each access.
    /// </summary>
    private IWalletObject                                     m_aLinkTarget;
    
    public 
    WalletLinkObject(WalletLinkFolder aFolder) : 
      base(aFolder, WalletObjectType.Link)
    {
    }
    public int TargetOID
    {
      get 
      {
        // An empty or unparsable column reads as INVALIDOID, which LinkTarget treats as having no
        // target.
        return Txt.TryParseInt32(this[COLNAME_TARGETOID], WalletModel.INVALIDOID);
      }
      set 
      {
        this[COLNAME_TARGETOID] = value.ToString();
        // Clearing the cache makes LinkTarget resolve the new OID on its next use.
        m_aLinkTarget = null;
      }
    }
    public IWalletObject LinkTarget
    {
      get 
      {
        if (m_aLinkTarget == null)
        {
          int nTargetOID = TargetOID;
          if (nTargetOID != WalletModel.INVALIDOID)
          {
            m_aLinkTarget = base.Folder.Wallet.GetIObject(nTargetOID);
          }
        }
        return m_aLinkTarget;
      }
    }
    public override string Name
    {
      get
      {
        if (base.Name != null && base.Name != "")
        {
          return base.Name;
        }
        if (this.LinkTarget != null)
        {
          return this.LinkTarget.Name;
        }
        return string.Empty;
      }
      set 
      {
        base.Name = value;
      }
    }
    /// <summary>
    /// Tries the link's own icon name first, then the target's, then the default for the target's
    /// type. With no target the result is an empty string.
    /// </summary>
    public override string IconName
    {
      get
      {
        if (base.IconName != null && base.IconName != "")
        {
          return base.IconName;
        }
        string sIconName = string.Empty;
        if (this.LinkTarget != null)
        {
          sIconName = this.LinkTarget.IconName;
          if (sIconName == null || sIconName == "")
          {
            sIconName = WalletIcons.GetDefaultIconName(this.LinkTarget.ObjectType);
          }
        }
        return sIconName;
      }
    }
    public override string Notes
    {
      get
      {
        if (base.Notes != null && base.Notes != "")
        {
          return base.Notes;
        }
        if (this.LinkTarget != null)
        {
          return this.LinkTarget.Notes;
        }
        return string.Empty;
      }
      set 
      {
        base.Notes = value;
      }
    }
    public override void ExportHTML(TextWriter aWriter)
    {
    }
    public override WalletPreviewItem[] GetPreviewItems()
    {
      if (this.LinkTarget != null)
      {
        return m_aLinkTarget.GetPreviewItems();
      }
      return null;
    }

		internal 
    override 
    void 
    OnInitDefault()
		{
      // A new link starts out stamped with the current time.
      this.Visit();
		}
    internal
    override
    bool
		OnCopyHere(WalletObject aFromObject)
    {
      this[COLNAME_TARGETOID] = aFromObject[COLNAME_TARGETOID];
      this[COLNAME_TARGETVISITSTAMP] = aFromObject[COLNAME_TARGETVISITSTAMP];
      return true;
    }

    internal
    int
    TargetVisitStamp
    {
      get 
      {
        // A missing or unparsable stamp reads as 0.
        return Txt.TryParseInt32(this[COLNAME_TARGETVISITSTAMP], 0);
      }
    }
    internal
    void Visit()
    {
      int nVisitStamp = WalletModel.GenerateTimeStamp();
      // Marks the object dirty but neither refreshes the update stamp nor saves the table.
      SetValueWithoutSaving(COLNAME_TARGETVISITSTAMP, nVisitStamp.ToString());
    }

    public override string URL
    {
      get
      {
        if (this.LinkTarget == null)
        {
          return "";
        }
        // Only targets that are WalletObjects carry a URL. Any other IWalletObject, or no target
        // at all, gives an empty string.
        if (!(m_aLinkTarget is WalletObject))
        {
          return "";
        }
        return (m_aLinkTarget as WalletObject).URL;
      }
    }
  }
}
