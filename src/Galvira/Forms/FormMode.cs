namespace Galvira.Forms
{
	public enum FormMode
	{		
		/// <summary>
		/// Zero is the default value, so an unset FormMode means OkCancel.
		/// </summary>
		OkCancel	= 0,	// default
		Close		= 1		// form has no OK or Cancel button, just a Close button (WinPhone style)
	};
}
