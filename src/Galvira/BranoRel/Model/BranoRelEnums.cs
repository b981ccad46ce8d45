using System;

namespace Galvira.BranoRel.Model
{
	public enum WalletObjectType
	{
		//NOTE: Integer numeric values get serialized to Xml Wallet file!
		//		Don't renumber existing enum values!  New values MUST have greater value . . .

		Unknown	= 0,	// never instantiated

		// WalletNote folders and tables:
		Folder	= 2,	// Folder objects and Table objects were the same, but now
		Table	= 3,	// Folder strictly contains other WalletNotes.

		/// <summary>
		/// Value 1 is left unassigned, and values 5 to 10 are held by old documents and bookmarks.
		/// </summary>
		Record	= 4,	// a Record can contain non-WalletNote WalletFields

						// values of 5 - 10 were used by old version WalletDocument and WalletBookmark
		TextNotes = 11,
		TextNote  = 12,
		Links	  = 13,
		Link      = 14,
	};

	public enum WalletFieldType: int
	{
		//NOTE: Integer numeric values get serialized to Xml Wallet file!
		//		Don't renumber existing enum values!	

		Text = 0,
		/// <summary>
		/// These values are implicit, running from Password = 1 up to EMail = 11. Inserting a
		/// member above any of them shifts every later stored value.
		/// </summary>
		Password,
		Number,
		Decimal,
		Choice,
		Date,
		SubHeader,
		Token,
		Multiline,		// added WalletFile.FORMAT_2001 (was defined but never implemented thereafter)
		URL,			// added WalletFile.FORMAT_2010
		Phone,			// added WalletFile.FORMAT_2010
		EMail			// added WalletFile.FORMAT_2010
	};

	public enum WalletFieldCase
	{
		//NOTE: Integer numeric values get serialized to Xml Wallet file!
		//		Don't renumber existing enum values!	

		Normal			= 0,
		UpperCase		= 1,
		LowerCase		= 2,
		TitleCase		= 3,	// capitalize first character of each word
		SentenceCase	= 4		// capitalize first character of first word 
	};

	/// <summary>
	/// OID and UpdateStamp are read-only here, while the name, icon and notes can be set.
	/// </summary>
	public interface IWalletObject
	{
		WalletObjectType ObjectType { get; }
		int OID { get; }
		int UpdateStamp { get; }

		string Name { get; set; }
		string IconName { get; set; }
		string Notes { get; set; }

		void ExportHTML(System.IO.TextWriter aWriter);

		WalletPreviewItem[] GetPreviewItems();
	}
}
