/*
 * Keeps the browsing state for the main screens: the wallet, the folder on view and the selected
 * object. Alongside it are a snapshot of that object's siblings for previous and next stepping,
 * the description of a folder being created and the object picked from a context menu. Navigate
 * and NavigateUp change the folder and drop the selection. SelectObject and the step methods
 * change the selection and report each pick to Wallet.Visit, while NewObject, NewFolder, AddObject
 * and AddFolder back the create flows. The static GetIconResourceId overloads map objects or
 * object types to drawable ids for list rows and headers.
 */
#region Usings

using System;
using System.IO;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;

using Galvira.BranoRel;
using Galvira.BranoRel.Model;
using Galvira.Util;

#endregion

namespace Galvira.BotWallet
{
    /// <summary>
    /// The 'MainState' class implements the current UI state of the main app.
    /// </summary>
    class MainState
    {
        #region Private Data Members

        private Wallet m_aCurrentWallet;
        private WalletFolder m_aCurrentFolder;
        private WalletObject m_aCurrentObject;
        /// <summary>
        /// Order of the current folder's objects captured when SelectObject ran; stepping walks
        /// this copy, not the live folder, and navigation clears it.
        /// </summary>
        private WalletObject[] m_vCurrentObjectSiblings;
        /// <summary>
        /// Set by NewFolder; carries the parent OID for the folder being created.
        /// </summary>
        private WalletFolderInfo m_aCurrentSubFolderInfo;
        /// <summary>
        /// Object long-pressed in the list, kept until the context menu or the delete dialog needs
        /// it.
        /// </summary>
        private IWalletObject m_aContextObject;

        #endregion

        #region Public Properties

        public Wallet CurrentWallet { get => m_aCurrentWallet; }
        public WalletFolder CurrentFolder { get => m_aCurrentFolder; }
        public WalletObject CurrentObject { get => m_aCurrentObject; }
        public WalletFolderInfo CurrentSubFolderInfo { get => m_aCurrentSubFolderInfo; }
        public IWalletObject ContextObject { get => m_aContextObject; set => m_aContextObject = value;  }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts at the wallet's root folder with nothing selected.
        /// </summary>
        public MainState(Wallet aWallet)
        {
            m_aCurrentWallet = aWallet;
            m_aCurrentFolder = aWallet.RootFolder;
            m_aCurrentObject = null;
            m_vCurrentObjectSiblings = null;
            m_aCurrentSubFolderInfo = null;
            m_aContextObject = null;
        }

        public void Dispose()
        {
            m_aCurrentWallet = null;
            m_aCurrentFolder = null;
            m_aCurrentObject = null;
            m_vCurrentObjectSiblings = null;
        }

        /// <summary>
        /// The favorites, search and most-visited link folders return to the wallet root; any other
        /// folder asks itself for its parent.
        /// </summary>
        public WalletFolder GetParentFolder()
        {
            WalletFolder aParentFolder = null;
            int nCurrentOID = m_aCurrentFolder.OID;
            if (nCurrentOID == WalletFolder.LINKSFOLDER_OID_FAVORITES ||
                nCurrentOID == WalletFolder.LINKSFOLDER_OID_SEARCH ||
                nCurrentOID == WalletFolder.LINKSFOLDER_OID_MOSTVISITED)
            {
                aParentFolder = m_aCurrentWallet.RootFolder;
            }
            else
            {
                aParentFolder = m_aCurrentFolder.GetParent();
            }
            return aParentFolder;
        }

        public bool HasParentFolder
        {
            get
            {
                WalletFolder aParentFolder = GetParentFolder();
                return aParentFolder != null;
            }
        }

        /// <summary>
        /// False when there is no parent or the parent is already current, so callers redraw only
        /// after a real move.
        /// </summary>
        public bool NavigateUp()
        {
            WalletFolder aParentFolder = GetParentFolder();
            return aParentFolder != null && Navigate(aParentFolder);
        }

        /// <summary>
        /// Compares by reference; a change of folder discards the selected object and its siblings,
        /// since they belong to the old folder.
        /// </summary>
        public bool Navigate(WalletFolder aFolder)
        {
            if (aFolder != m_aCurrentFolder)
            {
                m_aCurrentFolder = aFolder;
                m_aCurrentObject = null;
                m_vCurrentObjectSiblings = null;
                return true;
            }
            return false;
        }

        public void SelectObject(WalletObject aObject)
        {
            m_aCurrentObject = aObject;
            // Siblings come from the current folder, so an object from elsewhere is not found by
            // IndexOf and HasPrevObject and HasNextObject then report false.
            m_vCurrentObjectSiblings = m_aCurrentFolder.GetAllObjects(true);
            m_aCurrentWallet.Visit(aObject);
        }

        public WalletObject NewObject()
        {
            // The new object becomes the selection while the sibling snapshot stays as it was.
            m_aCurrentObject = m_aCurrentFolder.CreateObject();
            return m_aCurrentObject;
        }

        public void AddObject(WalletObject aObject)
        {
            // Inserts into the object's own folder, which may differ from the current folder, then
            // records a visit.
            aObject.Folder.Objects.InsertObject(aObject);
            m_aCurrentWallet.Visit(aObject);
        }

        public WalletFolderInfo NewFolder()
        {
            m_aCurrentSubFolderInfo = new WalletFolderInfo();
            m_aCurrentSubFolderInfo.ParentOID = m_aCurrentFolder.OID;
            return m_aCurrentSubFolderInfo;
        }

        public WalletFolder AddFolder(WalletFolderInfo aFolderInfo)
        {
            // The folder is created on the wallet and its folders are flushed right away.
            WalletFolder aNewFolder = m_aCurrentWallet.Folders.Create(aFolderInfo);
            m_aCurrentWallet.FlushFolders();
            return aNewFolder;
        }

        public bool HasPrevObject
        {
            get
            {
                if (m_aCurrentObject == null || m_vCurrentObjectSiblings == null)
                {
                    return false;
                }
                // IndexOf gives -1 for a missing object and 0 for the first; neither is greater
                // than 0.
                int nIndex = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject);
                return nIndex > 0;
            }
        }

        public void SelectPrevObject()
        {
            if (m_aCurrentObject != null && m_vCurrentObjectSiblings != null)
            {
                // From index 0 or a missing object (-1) the result is -1 or -2, so no step is
                // taken.
                int nIndex = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject) - 1;
                if (nIndex >= 0)
                {
                    m_aCurrentObject = m_vCurrentObjectSiblings[nIndex];
                    m_aCurrentWallet.Visit(m_aCurrentObject);
                }
            }
        }

        public bool HasNextObject
        {
            get
            {
                if (m_aCurrentObject == null || m_vCurrentObjectSiblings == null)
                {
                    return false;
                }
                int nIndex = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject);
                // With 4 siblings and the current object at index 2, 2 < 3 so a next exists; at
                // index 3 it does not.
                return nIndex >= 0 && nIndex < m_vCurrentObjectSiblings.Length - 1;
            }
        }

        public void SelectNextObject()
        {
            if (m_aCurrentObject != null && m_vCurrentObjectSiblings != null)
            {
                int nIndex = Array.IndexOf(m_vCurrentObjectSiblings, m_aCurrentObject) + 1;
                // Past the last index nothing changes; a successful step also records a visit.
                if (nIndex < m_vCurrentObjectSiblings.Length)
                {
                    m_aCurrentObject = m_vCurrentObjectSiblings[nIndex];
                    m_aCurrentWallet.Visit(m_aCurrentObject);
                }
            }
        }

        /// <summary>
        /// A link is resolved to its target first; a null object or a link without target gets the
        /// default mask. The rest of the choice uses the object type, plus the icon name for tables
        /// and records and the OID for folders and link folders.
        /// </summary>
        public static int GetIconResourceId(IWalletObject aObject)
        {
            if (aObject == null)
            {
                return Resource.Drawable.mask_default;
            }
            if (aObject is WalletLinkObject)
            {
                WalletLinkObject aWalletLinkObject = (WalletLinkObject)aObject;
                IWalletObject aLinkTarget = aWalletLinkObject.LinkTarget;
                if (aLinkTarget == null)
                {
                    return Resource.Drawable.mask_default;
                }
                aObject = aLinkTarget;
            }
            int nResourceId = 0;
            WalletObjectType      nObjectType;
            int nOID;
            string sIconNameWithoutExtension;
            nObjectType = aObject.ObjectType;
            nOID = aObject.OID;
            // Drops the extension: record__creditcard.png becomes record__creditcard, which maps
            // to the card drawable. IconName must contain a dot, since otherwise IndexOf returns
            // -1 and Remove throws.
            sIconNameWithoutExtension = aObject.IconName.Remove(aObject.IconName.IndexOf('.'));

            switch (nObjectType)
            {
                case WalletObjectType.Table:
                    {
                        if (sIconNameWithoutExtension == "folder__passwords")
                        {
                            nResourceId = Resource.Drawable.mask_default;
                        }
                        else if (sIconNameWithoutExtension == "folder__creditcards")
                        {
                            nResourceId = Resource.Drawable.card;
                        }
                        else if (sIconNameWithoutExtension == "folder__bankaccounts")
                        {
                            nResourceId = Resource.Drawable.bank;
                        }
                        else if (sIconNameWithoutExtension == "folder__private_favorites")
                        {
                            nResourceId = Resource.Drawable.private_favorite;
                        }
                        else if (sIconNameWithoutExtension == "folder__personal_identities")
                        {
                            nResourceId = Resource.Drawable.personal_identity;
                        }
                        else
                        {
                            nResourceId = Resource.Drawable.document;
                        }
                        break;
                    }
                case WalletObjectType.TextNotes:
                    {
                        nResourceId = Resource.Drawable.notes;
                        break;
                    }
                case WalletObjectType.Folder:
                    {
                        // Only the root folder gets the home icon.
                        if (nOID == WalletFolder.LINKSFOLDER_OID_ROOT)
                        {
                            nResourceId = Resource.Drawable.home;
                        }
                        else
                        {
                            nResourceId = Resource.Drawable.folder;
                        }
                        break;
                    }
                case WalletObjectType.Record:
                    {
                        if (sIconNameWithoutExtension == "CardRecord" || sIconNameWithoutExtension == "record__creditcard")
                        {
                            nResourceId = Resource.Drawable.card;
                        }
                        else if (sIconNameWithoutExtension == "BankRecord" || sIconNameWithoutExtension == "record__bankaccount")
                        {
                            nResourceId = Resource.Drawable.bank;
                        }
                        else if (sIconNameWithoutExtension == "record__personal_identity")
                        {
                            nResourceId = Resource.Drawable.personal_identity;
                        }
                        else if (sIconNameWithoutExtension == "record__private_favorite")
                        {
                            nResourceId = Resource.Drawable.private_favorite;
                        }
                        else
                        {
                            nResourceId = Resource.Drawable.mask_default;
                        }
                        break;
                    }
                case WalletObjectType.TextNote:
                    {
                        nResourceId = Resource.Drawable.note;
                        break;
                    }
                case WalletObjectType.Links:
                    {
                        if (nOID == WalletFolder.LINKSFOLDER_OID_SEARCH)
                        {
                            nResourceId = Resource.Drawable.search;
                        }
                        else if (nOID == WalletFolder.LINKSFOLDER_OID_FAVORITES)
                        {
                            nResourceId = Resource.Drawable.favorites;
                        }
                        else if (nOID == WalletFolder.LINKSFOLDER_OID_MOSTVISITED)
                        {
                            nResourceId = Resource.Drawable.frequent;
                        }
                        else
                        {
                            nResourceId = Resource.Drawable.links;
                        }
                        break;
                    }
                case WalletObjectType.Unknown:
                case WalletObjectType.Link:
                default:
                    {
                        // Types without a mapping: folder instances show as documents, everything
                        // else as the default mask.
                        if (aObject is WalletFolder)
                        {
                            nResourceId = Resource.Drawable.document;
                        }
                        else
                        {
                            nResourceId = Resource.Drawable.mask_default;
                        }
                        break;
                    }
            }

            return nResourceId;
        }

        /// <summary>
        /// Maps by type only, with no look at icon name or OID, so a Table is always a document and
        /// a Folder always a folder here.
        /// </summary>
        public static int GetIconResourceId(WalletObjectType nObjectType)
        {
            int nResourceId = 0;

            switch (nObjectType)
            {
                case WalletObjectType.Table:
                    {
                        nResourceId = Resource.Drawable.document;
                        break;
                    }
                case WalletObjectType.TextNotes:
                    {
                        nResourceId = Resource.Drawable.notes;
                        break;
                    }
                case WalletObjectType.Links:
                    {
                        nResourceId = Resource.Drawable.links;
                        break;
                    }
                case WalletObjectType.Folder:
                    {
                        nResourceId = Resource.Drawable.folder;
                        break;
                    }
                case WalletObjectType.Record:
                    {
                        nResourceId = Resource.Drawable.mask_default;
                        break;
                    }
                case WalletObjectType.TextNote:
                    {
                        nResourceId = Resource.Drawable.note;
                        break;
                    }
                case WalletObjectType.Link:
                    {
                        nResourceId = Resource.Drawable.mask_default;
                        break;
                    }
                default:
                    {
                        nResourceId = Resource.Drawable.mask_default;
                        break;
                    }
            }

            return nResourceId;
        }
        #endregion
    }
}
