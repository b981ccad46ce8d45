using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Encryption;
using Quatetec.Encryption.Keychain;
using Quatetec.Util;

namespace Quatetec
{
	/// <summary>
	/// Array Adapter with keychain list items and header of icon, text, R/B foreground/background colors
	/// </summary>
	internal class StartActivityAutofillSelectAdapter : BaseAdapter
	{
		/// <summary>
		/// Holds a WalletInfo for a row's button; this adapter never assigns it.
		/// </summary>
		private class SyncIconTag : Object
		{
			public WalletInfo WalletInfo;

			public SyncIconTag(WalletInfo aWalletInfo)
			{
				WalletInfo = aWalletInfo;
			}
		}

		/// <summary>
		/// Parent StartActivity.
		/// </summary>
		private StartActivity m_aStartActivity;

		/// <summary>
		/// Item list.
		/// </summary>
		private IList<GenericEntry> m_vItems;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="aStartActivity"></param>
		public StartActivityAutofillSelectAdapter(StartActivity aStartActivity)
		{
			m_aStartActivity = aStartActivity;
			// Starts empty so Count is 0 until Items is set.
			m_vItems         = new List<GenericEntry>();
		}

		/// <summary>
		/// Override Count. Returns List Count.
		/// </summary>
		public override int Count => m_vItems.Count;

		/// <summary>
		/// Override GetItem.
		/// </summary>
		/// <param name="nPosition"></param>
		/// <returns></returns>
		public override Java.Lang.Object GetItem(int nPosition)
		{
			// Rows are read through Items by position, not through GetItem, so null is returned
			// here.
			return null;
		}

		/// <summary>
		/// Get Item Id.
		/// </summary>
		/// <param name="nPosition"></param>
		/// <returns></returns>
		public override long GetItemId(int nPosition)
		{
			return 0;
		}

		/// <summary>
		/// Get HasStableIds.
		/// </summary>
		public override bool HasStableIds => false;

		/// <summary>
		/// Item List.
		/// </summary>
		public IList<GenericEntry> Items
		{
			get => m_vItems;
			// Replacing the list does not refresh the view; callers must call NotifyDataSetChanged
			// afterwards.
			set => m_vItems = value;
		}

		/// <summary>
		/// Get the View.
		/// </summary>
		/// <param name="nPosition"></param>
		/// <param name="aConvertView"></param>
		/// <param name="aParentView"></param>
		/// <returns></returns>
		public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView)
		{
			// A ViewHolder keeps references to children views to avoid unnecessary
			// calls to findViewById() on each row.
			View aView = aConvertView;

			// When convertView is not null, we can reuse it directly,
			// there is no need to reinflate it. We only inflate a new View when the convertView
			// supplied by ListView is null.
			if (aView == null)
			{
				LayoutInflater aLayoutInflater =
					m_aStartActivity.LayoutInflater;
				aView = aLayoutInflater.Inflate(Resource.Layout.StartActivityAutofillSelectRow,
												aParentView, false);

				// The trailing ImageButton uses the id Text2; making it non-focusable lets the row
				// itself still receive item clicks.
				ImageButton aButton =
					(ImageButton)aView.FindViewById(Android.Resource.Id.Text2);
				aButton.Focusable = false;
				aButton.FocusableInTouchMode = false;
			}

			// Out-of-range positions return the row unfilled rather than throwing.
			if (nPosition < 0 || nPosition >= m_vItems.Count)
			{
				return (aView);
			}

			GenericEntry aEntry = m_vItems[nPosition];

			TextView aTextView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);
			aTextView.Text = aEntry.Title;

			ImageView aIconView = (ImageView)aView.FindViewById(Android.Resource.Id.Icon);

			if (aIconView != null) // Map urls have nor icon
			{
				aIconView.SetImageResource(Resource.Drawable.KeychainListItemIcon);
			}

			ImageButton aSyncButton =
				(ImageButton)aView.FindViewById(
					Android.Resource.Id.Text2);
			// Every autofill entry shows the generic wallet icon, regardless of the entry.
			aSyncButton.SetImageResource(Resource.Drawable.WalletIcon); // Generic wallet

			return (aView);
		}
	}
}
