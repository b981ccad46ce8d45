using System.Collections;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Util;

namespace Quatetec
{
	/// <summary>
	/// Array Adapter with keychain list items and header of icon, text, R/B foreground/background colors
	/// </summary>
	internal class StartActivityListAdapter : BaseAdapter
	{
		/// <summary>
		/// Carries the WalletInfo behind a row's sync button through View.Tag.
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
		private IList<WalletInfo> m_vItems;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="aStartActivity"></param>
		public StartActivityListAdapter(StartActivity aStartActivity, IList<WalletInfo> vItems)
		{
			m_aStartActivity = aStartActivity;
			// The list is held by reference, so changes made by its owner show after
			// NotifyDataSetChanged.
			m_vItems         = vItems;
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
				aView = aLayoutInflater.Inflate(Resource.Layout.StartActivityListRow, aParentView,
												false);

				ImageButton aButton =
					(ImageButton)aView.FindViewById(Android.Resource.Id.Text2);
				aButton.Focusable            = false;
				aButton.FocusableInTouchMode = false;
				// The click handler is attached only when a row is first inflated, so a recycled
				// row never gets it twice.
				aButton.Click                += IconSync_Click;
			}

			if (nPosition < 0 || nPosition >= m_vItems.Count)
			{
				return (aView);
			}

			WalletInfo aWalletInfo = m_vItems[nPosition];

			TextView aTextView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);
			aTextView.Text = aWalletInfo.WalletName;
			// Unavailable wallets are shown in gray.
			aTextView.SetTextColor(aWalletInfo.IsAvailable
									   ? m_aStartActivity.Resources.GetColor(Resource.Color.black)
									   : m_aStartActivity.Resources.GetColor(Resource.Color.gray));
			aView.SetBackgroundResource(aWalletInfo.IsWalletOrKeychain
											? Resource.Drawable.KeychainListItemBackground
											: Resource.Drawable.ListItemBackground);

			ImageView aIconView = (ImageView)aView.FindViewById(Android.Resource.Id.Icon);

			if (aIconView != null) // Map urls have nor icon
			{
				aIconView.SetImageResource(
					aWalletInfo.IsWalletOrKeychain
						? Resource.Drawable.KeychainListItemIcon
						: Resource.Drawable.ListItemIcon);
			}

			ImageButton aSyncButton =
				(ImageButton)aView.FindViewById(Android.Resource.Id.Text2);
			aSyncButton.SetImageResource(Resource.Drawable.SyncMenuIcon);
			aSyncButton.Tag = new SyncIconTag(aWalletInfo);
			return (aView);
		}

		/// <summary>
		/// Reads the SyncIconTag that GetView sets on the button's Tag.
		/// </summary>
		private void IconSync_Click(object aSender, System.EventArgs e)
		{
			ImageButton aButton = (ImageButton)aSender;
			SyncIconTag aTag    = (SyncIconTag)aButton.Tag;

			if (aTag != null)
			{
				WalletInfo aWalletInfo = aTag.WalletInfo;

				// No network does nothing; none or interrupted pushes local to the cloud; outdated
				// or divergent pulls from the cloud. Other states are ignored.
				switch (aWalletInfo.SyncState)
				{
					case WalletSyncState.eNoNetwork:  break;
					case WalletSyncState.eNone:
					case WalletSyncState.eInterrupted:
						m_aStartActivity.CloudPushWallet(aWalletInfo);
						break;
					case WalletSyncState.eOutdated:
					case WalletSyncState.eDivergent:
						m_aStartActivity.CloudPullWallet(aWalletInfo);
						break;
				}
			}
		}
	}
}
