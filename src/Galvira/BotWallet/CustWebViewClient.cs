using System;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Galvira.BranoRel.Model;
using Galvira.AppBase;
using System.ComponentModel;

namespace Galvira.BotWallet
{
	/// <summary>
	/// Custom WebViewClient
	/// </summary>	
	public class CustWebViewClient : WebViewClient
	{
        private WebViewActivity m_aActivity;

        public WebViewActivity Activity
        {
            get
            {
                return m_aActivity;
            }
            set
            {
                m_aActivity = value;
            }
        }

		/// <summary>
		/// Event to report WebPage has started loading
		/// </summary>		
		public event EventHandler<AsyncCompletedEventArgs> PageStarted;
	
		/// <summary>
		/// Event to report Pagesource sucessfully loaded
		/// </summary>		
		public event EventHandler<AsyncCompletedEventArgs> PageFinished;		

		public CustWebViewClient()
		{
		}	

		/// <summary>
		/// Called when a new page has started loading, before loading it
		/// </summary>		
		public override void OnPageStarted(WebView view, string url, Bitmap favicon)
		{
            // Raise the start event
			if (PageStarted != null)
				PageStarted (this, new AsyncCompletedEventArgs (null, false, url));

            // The activity is optional; without it only the PageStarted event is raised.
            if (m_aActivity != null)
                m_aActivity.OnPageStarted(view, url);
		}

		/// <summary>
		/// Called when a page is loaded
		/// </summary>		
		public override void OnPageFinished(WebView view, string url)
		{
            // Raise the finish event
			if (PageFinished != null)
				PageFinished (this, new AsyncCompletedEventArgs (null, false, url));

            if (m_aActivity != null)
                m_aActivity.OnPageFinished(view, url);
		}
		
		/// <summary>
		/// Load every requested URL inside this WebView
		/// </summary>	
		public override bool ShouldOverrideUrlLoading(WebView view, string strUrl)
		{			
			// Loads every URL in this view and returns true, so the system never hands the link to
			// another app and navigation stays inside the app.
			view.LoadUrl(strUrl);

			return true;
		}	
	}
}
