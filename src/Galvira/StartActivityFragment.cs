/*
 * Base fragment that exposes its host activity as a StartActivity; reading the property throws
 * InvalidCastException when the fragment is hosted by any other activity.
 */
using Android.App;
using Android.OS;
using Android.Util;
using Android.Content;
using Android.Widget;
using Android.Views;

using AndroidColor = Android.Graphics.Color;


namespace Galvira
{
	public class StartActivityFragment : Galvira.BotUtil.BotFragment
	{
		public StartActivity StartActivity
		{
			get
			{
				return (StartActivity)this.Activity;
			}
		}
	}
}
