/*
 * Shows the wallet list on the start screen and reads rows directly from the IList it was given,
 * so the owner only has to call NotifyDataSetChanged after that list changes. Each row shows the
 * wallet name in a colour set by availability, and a background and icon chosen by whether the
 * entry is a wallet or keychain. Each row also has a sync button that pushes or pulls that wallet
 * through the StartActivity, depending on its sync state.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Android.Views;

using AndroidColor = Android.Graphics.Color;


namespace Galvira
{
    internal class StartActivityListAdapter : Android.Widget.BaseAdapter
    {
		private StartActivity m_aStartActivity;
		private IList<WalletInfo> m_vItems;


		public StartActivityListAdapter(StartActivity aStartActivity, IList<WalletInfo> vItems)
		{
			m_aStartActivity = aStartActivity;
			m_vItems = vItems;
		}


		public override int Count
		{
			get
			{
				return m_vItems.Count;
			}
		}


		public override Java.Lang.Object GetItem(int nPosition)
		{
			return null;
		}


		public override long GetItemId(int nPosition)
		{
			return 0;
		}


		public override bool HasStableIds
		{
			get { return false; }
		}


		public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView)
		{
			View aView = aConvertView;
			if (aView == null)
			{
				var vInflater = m_aStartActivity.LayoutInflater;
				aView = vInflater.Inflate(Resource.Layout.startrow, aParentView, false);
				var aImageButton = (ImageButton)aView.FindViewById(Android.Resource.Id.Icon2);
				aImageButton.Focusable = false;
				aImageButton.FocusableInTouchMode = false;
				
				// The click handler is attached only when a row is first inflated. Because rows
				// are recycled for other positions, the handler finds its wallet through the Tag
				// that GetView sets below on every call, not through a captured variable.
				aImageButton.Click += IconSync_Click;
			}

			if (nPosition < 0 || nPosition >= m_vItems.Count)
			{
				return aView;
			}

			WalletInfo aWalletInfo = m_vItems[nPosition];

			TextView aNameItemView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);
			aNameItemView.Text = aWalletInfo.WalletName;
			// Available wallets are drawn in black and unavailable ones in white.
			aNameItemView.SetTextColor(aWalletInfo.IsAvailable ? m_aStartActivity.Resources.GetColor(Resource.Color.black) : m_aStartActivity.Resources.GetColor(Resource.Color.white));

			aView.SetBackgroundResource(aWalletInfo.IsWalletOrKeychain ? Resource.Drawable.list_background_open : Resource.Drawable.list_background);

			ImageView aIconItemView = (ImageView)aView.FindViewById(Android.Resource.Id.Icon1);
			aIconItemView?.SetImageResource(aWalletInfo.IsWalletOrKeychain ? Resource.Drawable.key : Resource.Drawable.list_item);

			ImageButton aSyncItemView = (ImageButton)aView.FindViewById(Android.Resource.Id.Icon2);
			aSyncItemView.SetImageResource(Resource.Drawable.ic_arrow_circled);
			aSyncItemView.Tag = new SyncIconTag(aWalletInfo);

			return aView;
		}


		private class SyncIconTag : Java.Lang.Object
		{
			public SyncIconTag(WalletInfo aWalletInfo)
			{
				WalletInfo = aWalletInfo;
			}

			public WalletInfo WalletInfo;
		}


		private void IconSync_Click(object aSender, EventArgs e)
		{
			ImageButton aButton = (ImageButton)aSender;
			// GetView tags the button with its row's wallet.
			SyncIconTag aTag = (SyncIconTag)aButton.Tag;

			// A null tag means GetView never bound a wallet to this button, as for a fresh row at
			// an out-of-range position, so the tap is ignored.
			if (aTag != null)
			{
				WalletInfo aWalletInfo = aTag.WalletInfo;
				// LocalOnly and RemoteOutdated push the local copy up, and LocalOutdated and
				// RemoteOnly pull the remote copy down. InSync and any other state do nothing.
				switch (aWalletInfo.SyncState)
				{
					case WalletSyncState.InSync:        break;
					case WalletSyncState.LocalOnly:     m_aStartActivity.CloudPushWallet(aWalletInfo); break;
					case WalletSyncState.LocalOutdated: m_aStartActivity.CloudPullWallet(aWalletInfo); break;
					case WalletSyncState.RemoteOnly:    m_aStartActivity.CloudPullWallet(aWalletInfo); break;
					case WalletSyncState.RemoteOutdated:m_aStartActivity.CloudPushWallet(aWalletInfo); break;
				}
			}
		}
	}
}
