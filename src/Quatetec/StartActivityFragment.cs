/*
 * Base fragment that exposes its host Activity cast to StartActivity; the cast throws when the
 * host is another type.
 */
using Android.OS;
using Android.Views;
using Quatetec.BotUtil;
using Quatetec.Util;

namespace Quatetec
{
	public class StartActivityFragment : BotFragment
	{
		/// <summary>
		/// StartActivity.
		/// </summary>
		public StartActivity StartActivity => (StartActivity)Activity;
	}
}
