/*
 * Feeds a ListView with keychain entries offered for autofill, drawing each as a row with the
 * entry title, a key icon and a form icon. The owner replaces the whole entry list through Items
 * and then calls NotifyDataSetChanged. GetItem and GetItemId return no data, so callers look
 * entries up in Items by position.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Android.Views;

using AndroidColor = Android.Graphics.Color;
using static Quatetec.Encryption.Keychain;

namespace Galvira
{
    internal class StartActivityAutofillSelectAdapter : Android.Widget.BaseAdapter
    {
		private StartActivity m_aStartActivity;
		private IList<GenericEntry> m_vItems;


		public StartActivityAutofillSelectAdapter(StartActivity aStartActivity)
		{
			m_aStartActivity = aStartActivity;
			m_vItems = new List<GenericEntry>();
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


		public IList<GenericEntry> Items
		{
			get
			{
				return m_vItems;
			}
			set
			{
				m_vItems = value;
			}
		}


		public override View GetView(int nPosition, View aConvertView, ViewGroup aParentView)
		{
			View aView = aConvertView;
			// Only freshly inflated rows are set up here, and recycled rows come back with the
			// icon button already non-focusable; a focusable child inside a row keeps the ListView
			// from receiving item clicks.
			if (aView == null)
			{
				var vInflater = m_aStartActivity.LayoutInflater;
				aView = vInflater.Inflate(Resource.Layout.autofill_select_row, aParentView, false);
				var aImageButton = (ImageButton)aView.FindViewById(Android.Resource.Id.Icon2);
				aImageButton.Focusable = false;
				aImageButton.FocusableInTouchMode = false;
			}

			// An out-of-range position returns the view unchanged, so a recycled row keeps
			// whatever title it showed before.
			if (nPosition < 0 || nPosition >= m_vItems.Count)
			{
				return aView;
			}

			GenericEntry aItem = m_vItems[nPosition];
			TextView aNameItemView = (TextView)aView.FindViewById(Android.Resource.Id.Text1);
			aNameItemView.Text = aItem.Title;

			ImageView aIconItemView = (ImageView)aView.FindViewById(Android.Resource.Id.Icon1);
			aIconItemView?.SetImageResource(Resource.Drawable.key);

			ImageButton aSyncItemView = (ImageButton)aView.FindViewById(Android.Resource.Id.Icon2);
			aSyncItemView.SetImageResource(Resource.Drawable.ic_form);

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
	}
}
