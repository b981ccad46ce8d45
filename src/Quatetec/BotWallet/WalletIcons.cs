/*
 * Picks drawable resource ids for wallet objects or bare object types. The object overload returns
 * the record icon for null. It resolves a link to its target, falling back to the record icon when
 * there is no target. It then switches on the object type, refining the choice by the icon name's
 * stem before the first '.' or by the OID. The type overload gives one fixed icon per type, with
 * no per-object detail.
 */
#region usings

using System;

using Quatetec.AppBase;
using Quatetec.BranoRel.Model;

#endregion

namespace Quatetec.BotWallet
{
	/// <summary>
	/// Get icon names and resource ids from BranoRel objects.
	/// </summary>
	public class WalletIcons
	{
        #region public members

        /// <summary>
        /// Get the icon resource id to use for a given wallet object.
        /// </summary>
        /// <param name="aObject">The wallet object.</param>
        /// <returns>Resource id to pass to SetImageResource.</returns>
		public static int GetIconResourceId(IWalletObject aObject)
		{
            // This starting value is overwritten in every case of the switch below.
            int nResourceId = 0;

            if (aObject == null)
                return Resource.Drawable.records__record;

            // Only one level of link is followed. A target that is itself a link falls into the
            // Link case and gets the link icon.
            if (aObject is WalletLinkObject)
            {
                WalletLinkObject aLinkObject = (WalletLinkObject)aObject;
                IWalletObject aTarget = aLinkObject.LinkTarget;
                if (aTarget == null)
                    return Resource.Drawable.records__record;
                aObject = aTarget;
            }

            WalletObjectType nType = aObject.ObjectType;
            int nOID = aObject.OID;
            // Takes the icon name up to its first '.'. For example, folder__creditcards.png gives
            // folder__creditcards. IconName must contain a '.', because IndexOf returns -1
            // otherwise and Remove throws on -1.
            string sName = aObject.IconName.Remove(aObject.IconName.IndexOf('.'));

            switch (nType)
            {
                case WalletObjectType.Folder:
                    // Known folder stems get the matching record-style icon, and any other folder
                    // gets the generic folder icon.
                    if (sName == "folder__passwords")
                        nResourceId = Resource.Drawable.records__record;
                    else if (sName == "folder__creditcards")
                        nResourceId = Resource.Drawable.records__creditcard;
                    else if (sName == "folder__bankaccounts")
                        nResourceId = Resource.Drawable.records__bankaccount;
                    else if (sName == "folder__private_favorites")
                        nResourceId = Resource.Drawable.records__private_favorite;
                    else if (sName == "folder__personal_identities")
                        nResourceId = Resource.Drawable.records__personal_identity;
                    else
                        nResourceId = Resource.Drawable.folders__folder;

                    break;
                case WalletObjectType.Title:
                    nResourceId = Resource.Drawable.MenuTitle_titles;
                    break;
                case WalletObjectType.Register:
                    // A register with OID 0 gets the host icon, and every other register gets the
                    // register icon.
                    if (nOID == 0)
                        nResourceId = Resource.Drawable.host;
                    else
                        nResourceId = Resource.Drawable.MenuNavigator_register;
                    break;
                case WalletObjectType.Record:
                    // Each card and bank record accepts two stems, a CamelCase one and a record__
                    // one, and both map to the same icon.
                    if (sName == "CardRecord" || sName == "record__creditcard")
                        nResourceId = Resource.Drawable.records__creditcard;
                    else if (sName == "BankRecord" || sName == "record__bankaccount")
                        nResourceId = Resource.Drawable.records__bankaccount;
                    else if (sName == "record__personal_identity")
                        nResourceId = Resource.Drawable.records__personal_identity;
                    else if (sName == "record__private_favorite")      
                        nResourceId = Resource.Drawable.records__private_favorite; 
                    else
                        nResourceId = Resource.Drawable.records__record;
                    break;
                case WalletObjectType.Link:
                    nResourceId = Resource.Drawable.MenuNavigator_link;
                    break;
                case WalletObjectType.Root:
                    // Root objects are told apart only by OID, using the values 1, 2 and 3. Any
                    // other OID gets the list icon.
                    if (nOID == 2)
                        nResourceId = Resource.Drawable.menuback_recyclebin;
                    else if (nOID == 1)
                        nResourceId = Resource.Drawable.menuback_custom_menus;
                    else if (nOID == 3)
                        nResourceId = Resource.Drawable.menuback_templates;
                    else
                        nResourceId = Resource.Drawable.icon_list;
                    break;
                case WalletObjectType.System:
                case WalletObjectType.None:
                default:
                    // For System, None and any unlisted type, the runtime class decides: folders
                    // get the folder icon and everything else gets the record icon.
                    if (aObject is WalletFolder)
                        nResourceId = Resource.Drawable.folders__folder;
                    else
                        nResourceId = Resource.Drawable.records__record;
                    break;
            }

            return nResourceId;
        }

        /// <summary>
        /// Get the default icon resource id to use for a given wallet object type.
        /// </summary>
        /// <param name="nObjectType">The wallet object's galvira type.</param>
        /// <returns>Resource id to pass to SetImageResource.</returns>
        public static int GetIconResourceId(WalletObjectType nObjectType)
        {
            // The type overload never looks at icon names or OIDs. Folder, for example, always
            // gives the generic folder icon.
            int nResourceId = 0;

            switch (nObjectType)
            {
                case WalletObjectType.Folder:
                    nResourceId = Resource.Drawable.folders__folder;
                    break;
                case WalletObjectType.Title:
                    nResourceId = Resource.Drawable.MenuTitle_titles;
                    break;
                case WalletObjectType.Root:
                    nResourceId = Resource.Drawable.icon_list;
                    break;
                case WalletObjectType.Register:
                    nResourceId = Resource.Drawable.MenuNavigator_register;
                    break;
                case WalletObjectType.Record:
                    nResourceId = Resource.Drawable.records__record;
                    break;
                case WalletObjectType.Link:
                    nResourceId = Resource.Drawable.MenuNavigator_link;
                    break;
                // System, None and any unlisted type all share the record icon.
                case WalletObjectType.System:
                    nResourceId = Resource.Drawable.records__record;
                    break;
                case WalletObjectType.None:
                default:
                    nResourceId = Resource.Drawable.records__record;
                    break;
            }

            return nResourceId;
        }

        #endregion
    }
}
