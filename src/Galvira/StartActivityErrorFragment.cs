/*
 * Shows an error screen whose message is the _storage_error string formatted with the current
 * external storage state as reported by Android.OS.Environment.
 */
using System;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;


namespace Galvira
{
	internal class StartActivityErrorFragment : Galvira.BotUtil.BotFragment
	{
		public override Android.Views.View OnCreateView(Android.Views.LayoutInflater aLayoutInflater, Android.Views.ViewGroup aViewGroup, Android.OS.Bundle aBundle)
		{
			Android.Views.View aView = aLayoutInflater.Inflate(Resource.Layout.error, aViewGroup, false);

            TextView aStorageErrorTextView = (TextView)aView.FindViewById(Resource.Id.textViewStorageError);
            aStorageErrorTextView.Text = string.Format(GetString(Resource.String._storage_error), Android.OS.Environment.ExternalStorageState);

            return aView;
		}
	}
}
