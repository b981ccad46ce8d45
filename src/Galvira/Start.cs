/*
 * Launches MainActivity from any activity for a result, so that activity's OnActivityResult later
 * receives nRequestCode.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Galvira;
using Galvira.BotUtil;
using Galvira.BotWallet;
using Quatetec;
using static Quatetec.Encryption.Keychain;

namespace Galvira {
	static class Start {
		public static void StartMainActivity(Activity aActivity, int nRequestCode) {
			aActivity.StartActivityForResult(typeof(MainActivity), nRequestCode);
		}
	}
}
