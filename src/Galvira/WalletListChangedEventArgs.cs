/*
 * Event data for a wallet list change, carrying the AfterFindAllFiles flag given to the
 * constructor.
 */
using System;

namespace Galvira
{
	internal class WalletListChangedEventArgs : EventArgs
		{
		public bool AfterFindAllFiles
			{
			get;
			set;
			}

		public WalletListChangedEventArgs (bool fAfterFindAllFiles)
			{
			AfterFindAllFiles = fAfterFindAllFiles;
			}
		}
	}
