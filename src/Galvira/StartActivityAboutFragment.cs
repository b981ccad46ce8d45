using System;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Content;
using Android.Widget;
using Android.Content.PM;

using AndroidColor = Android.Graphics.Color;


namespace Galvira
{
	internal class StartActivityAboutFragment : Galvira.BotUtil.BotFragment
	{
		public StartActivityAboutFragment()
			: base()
		{
			m_aApp = Galvira.AppBase.App.Singleton;
		}


		public override Android.Views.View OnCreateView(Android.Views.LayoutInflater aLayoutInflater, Android.Views.ViewGroup aViewGroup, Android.OS.Bundle aBundle)
		{
			Android.Views.View aView = aLayoutInflater.Inflate(Resource.Layout.about, aViewGroup, false);

			Android.Content.Context aContext = this.Activity.ApplicationContext;
			// Flag 0 asks the package manager for no extra package details; only VersionName is
			// read from the result.
			string sVersion = aContext.PackageManager.GetPackageInfo(aContext.PackageName, 0).VersionName;
			string sAbout = m_aApp.Manifest.AppAbout + "\r\n\r\n" +
							m_aApp.Manifest.AppCopyright + "\r\n\r\n" +
							GetString(Resource.String._version) + " " + sVersion + "\r\n" +
							GetString(Resource.String._screen) + " " + BotUtil.Bot.GetScreenSize(Activity) + " " + BotUtil.Bot.GetScreenDpi(Activity) + " " + BotUtil.Bot.WidthDP(Activity).ToString() + "x" + BotUtil.Bot.HeightDP(Activity).ToString() + "\r\n" +
							GetString(Resource.String._documents) + " " + m_aApp.MyDocumentsPath + "";

			TextView aTextView = (TextView)aView.FindViewById(Resource.Id.textView);
			if (Main.WalletManager.CloudAuthorized)
			{
				Galvira.Util.OAuth2CloudService aOAuth2CloudService = Main.WalletManager.Cloud as Galvira.Util.OAuth2CloudService;
				sAbout += "\r\n\r\n";
				sAbout += Main.WalletManager.Cloud.DisplayName + " token expires at " + aOAuth2CloudService.AccessTokenExpires.ToString();
			}
			aTextView.Text = sAbout;

			ImageButton aLinkImageButton = (ImageButton)aView.FindViewById(Resource.Id.imageButtonLink);
			aLinkImageButton.Click += AboutLink_Click;
			// Gone removes the button from the layout entirely, so the handler attached above
			// stays wired but cannot be reached by a tap.
			aLinkImageButton.Visibility = Android.Views.ViewStates.Gone;

			return aView;
		}


		private void AboutLink_Click(object sender, System.EventArgs e)
		{
			// The empty catch swallows any failure to start a viewer for the link, such as no
			// installed app handling the intent, and leaves the screen as it was.
			try
			{
				Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://www.vendor.example/password-manager"));
				this.Activity.StartActivity(intent);
			}
			catch
			{ }
		}


		private Galvira.AppBase.App m_aApp;
	}
}
