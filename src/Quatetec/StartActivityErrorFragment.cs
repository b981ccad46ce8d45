/*
 * Shows an error screen whose message is the errortext_storagestate format string filled with
 * Android.OS.Environment.ExternalStorageState, which the Environment alias selects over
 * System.Environment.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using Quatetec.BotUtil;
using Quatetec.Util;
using Environment = Android.OS.Environment;

namespace Quatetec
{
	internal class StartActivityErrorFragment : BotFragment
	{
		public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup,
										  Bundle aBundle)
		{
			View     aView = aLayoutInflater.Inflate(Resource.Layout.StartActivityErrorLayout,
													aViewGroup, false);
			TextView aTextView =
				(TextView)aView.FindViewById(Resource.Id.startActivityError_TextView);

			aTextView.Text = string.Format(GetString(Resource.String.errortext_storagestate),
										   Environment.ExternalStorageState);
			return aView;
		}
	}
}
