using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Util;

namespace Quatetec
{
	/// <summary>
	/// About fragment.
	/// </summary>
	internal class StartActivityAboutFragment : BotFragment
	{
		/// <summary>
		/// AppBase.App Instance.
		/// </summary>
		private Quatetec.AppBase.App m_aApp;

		public StartActivityAboutFragment()
		{
			// The AppBase singleton is captured once at construction; OnCreateView reads its
			// Manifest and MyDocumentsPath.
			m_aApp = AppBase.AppBase.Singleton;
		}

		public override View OnCreateView(LayoutInflater aLayoutInflater, ViewGroup aViewGroup,
										  Bundle aBundle)
		{
			View     aView = aLayoutInflater.Inflate(Resource.Layout.StartActivityAboutLayout,
													aViewGroup, false);
			Android.Content.Context context = Activity.ApplicationContext;
			// Flags 0 asks the PackageManager for basic package info only; VersionName is the
			// versionName declared in the app's Android manifest.
			string versionName = context.PackageManager.GetPackageInfo(
				context.PackageName, 0).VersionName;

			// Sections are separated by blank lines; the device line reads like "<label> <size>
			// <dpi> 360x640", with width and height in dp.
			string sText = m_aApp.Manifest.AppAbout + "\r\n\r\n" + m_aApp.Manifest.AppCopyright +
						   "\r\n\r\n" +
						   GetString(Resource.String.abouttext_version) + " " + versionName +
						   "\r\n" +
						   GetString(Resource.String.abouttext_devicesize) + " " +
						   Bot.GetScreenSize(Activity) + " " + Bot.GetScreenDpi(Activity) + " " +
						   Bot.WidthDP(Activity) + "x" + Bot.HeightDP(Activity) +
						   "\r\n" + GetString(Resource.String.abouttext_homepath) + " " +
						   m_aApp.MyDocumentsPath;
			TextView aTextView = (TextView)aView.FindViewById(Resource.Id.aboutText_TextView);

			// The expiry is read through the OAuth2CloudService type, so this block adds a fourth
			// section only while the cloud is authorized.
			if (MainBase.WalletManager.CloudAuthorized)
			{
				OAuth2CloudService aCloudService = MainBase.WalletManager.Cloud as OAuth2CloudService;
				sText += "\r\n\r\n";
				sText += MainBase.WalletManager.Cloud.DisplayName + " token expires at " +
						 aCloudService.AccessTokenExpires.ToString();
			}

			aTextView.Text = sText;

			ImageButton aLinkButton =
				(ImageButton)aView.FindViewById(Resource.Id.aboutLogo_ImageButton);

			aLinkButton.Click      += AboutLink_Click;
			// The click handler stays attached, but a Gone button is neither drawn nor tappable.
			aLinkButton.Visibility =  ViewStates.Gone;
			return aView;
		}

		private void AboutLink_Click(object sender, EventArgs e)
		{
			// Any exception from StartActivity, such as no app being able to handle the view
			// intent, is caught and ignored.
			try
			{
				Android.Content.Intent intent =
					new Android.Content.Intent(Android.Content.Intent.ActionView,
											   Android.Net.Uri.Parse(
											"https://www.vendor.example/product"));
				Activity.StartActivity(intent);
			}
			catch (Exception ex)
			{
			}
		}
	}
}
