/*
 * Declares the icon types the wallet model uses and maps object types to default icon file names.
 * WalletIcons fixes the icon size at 32 by 32 in its static constructor and exposes it through
 * read-only static properties. GetDefaultIconName picks a name for each object type and falls back
 * to the folder icon.
 */
using System;
using System.Collections.Generic;

namespace Galvira.BranoRel.Model
{
	public class 
	Icon
	{
    public Icon()
    {
    }
	}
	

  public class 
  WalletIconInfo : IComparable<string>
  {
    public Icon                                Icon;
    public bool                                UserIcon;
    public string                              IconName;

    public WalletIconInfo()
    {
    }
    public WalletIconInfo(string sIconName)
    {
    }
    public int CompareTo(string sCompare)
    {
      return 0;
    }
  }

  public class 
  WalletIconInfoList : List<WalletIconInfo>
  {
    public WalletIconInfoList(int count)
    {
    }
    public bool Contains(string sName)
    {
      return true;
    }
  }

  public class 
  WalletIconLibrary : IDisposable
  { 
    public WalletIconLibrary(string path)
    {
    }
    public void Dispose()
    {
    }
    public void GetAllIcons(WalletIconInfoList list)
    {
    }
    public Icon GetIcon(string sName)
    {
      return null;
    }
  }


	public class 
	WalletIcons : IDisposable
	{
		/// <summary>
		/// Icon file names; GetDefaultIconName returns only some of them.
		/// </summary>
		internal const string ICONNAME_WALLET				= "Wallet.ico";
		internal const string ICONNAME_FOLDER				= "Folder.ico";
		internal const string ICONNAME_TABLE				= "Table.ico";
		internal const string ICONNAME_RECORD				= "Record.ico";
    internal const string ICONNAME_NOTES        = "Notes.ico";
    internal const string ICONNAME_NOTE         = "Note.ico";
    internal const string ICONNAME_FAVORITES    = "Favorites.ico";
    internal const string ICONNAME_HISTORY      = "History.ico";
    internal const string ICONNAME_CATEGORIES    = "Categories.ico";
    internal const string ICONNAME_SEARCH       = "Search.ico";
    internal const string ICONNAME_SHORTCUT     = "Shortcut.ico";
    internal const string ICONNAME_PASSWORDS    = "Passwords.ico";
    internal const string ICONNAME_PASSWORD     = "Password.ico";

    /// <summary>
    /// Shared by all instances, set once in the static constructor, and readable only through
    /// IconWidth and IconHeight.
    /// </summary>
    private static 
		int							g_nIconWidth;
		private static 
		int							g_nIconHeight;


		static 
		WalletIcons()
		{
			g_nIconWidth	= 32;
			g_nIconHeight	= 32;
		}
  
		public 
		void 
		Dispose()
		{
		}

		public static int 
		IconWidth
		{
			get {return g_nIconWidth;}
		}
		public static int 
		IconHeight
		{
			get {return g_nIconHeight;}
		}

		/// <summary>
		/// Links folders map to the favorites icon, and single links reuse the record icon. Any
		/// type not listed, Unknown included, gets the folder icon. WalletLinkObject calls this
		/// when its target has no icon name of its own.
		/// </summary>
		public static
		string
		GetDefaultIconName(WalletObjectType nType)
		{
			switch (nType)
			{
				case WalletObjectType.Folder:
					return ICONNAME_FOLDER;
				case WalletObjectType.Table:
					return ICONNAME_TABLE;
				case WalletObjectType.Record:
					return ICONNAME_RECORD;
				case WalletObjectType.TextNotes:
					return ICONNAME_NOTES;
				case WalletObjectType.TextNote:
					return ICONNAME_NOTE;
          case WalletObjectType.Links:
					return ICONNAME_FAVORITES;
				case WalletObjectType.Link:
					return ICONNAME_RECORD;
        default:
          return ICONNAME_FOLDER;
      }
		}
	}
}
