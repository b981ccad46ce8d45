/*
 * Feeds the main list with the contents of one wallet folder, read once into m_vContent when the
 * adapter is built. For that reason MainActivity creates a new adapter whenever the folder or its
 * content changes. GetView fills recycled rows with icon, title and colour, and gives record rows
 * a detail icon whose click passes the row's object to MainActivity.SelectRecordDetails. Rows are
 * resolved through GetObject rather than GetItem. When _HasHeader is true, an extra first row
 * shows the folder itself and the other positions shift down by one.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Quatetec.Util;
using Quatetec.BranoRel.Model;


namespace Quatetec.BotWallet
{
  class MainActivityListAdapter : BaseAdapter
  {
    private const string LOGTAG = "MainActivityListAdapter";

    MainActivity m_aMainActivity;
    WalletFolder m_aFolder;
    IWalletObject[] m_vContent;

    public MainActivityListAdapter( MainActivity aMainActivity, WalletFolder aFolder )
    {
      m_aMainActivity = aMainActivity;
      Quatetec.Util.TxtImpl.Context = this.m_aMainActivity.ApplicationContext;

      m_aFolder = aFolder;
      // GetAllContent(true) is taken as a snapshot, so later changes to the folder show only after
      // a new adapter is made.
      m_vContent = aFolder.GetAllContent( true );
    }

    /// <summary>
    /// List positions are resolved through GetObject instead, so no Java object is returned here.
    /// </summary>
    public override Java.Lang.Object GetItem( int nPosition )
    {
      return null;
    }

    public override long GetItemId( int nPosition )
    {
      return 0;
    }

    public override bool AreAllItemsEnabled()
    {
      return false;
    }

    /// <summary>
    /// Only the header row is disabled: with a header, position 0 becomes -1 and returns false.
    /// </summary>
    public override bool IsEnabled( int nPosition )
    {
      if( this._HasHeader() )
      {
        nPosition--;
      }
      return nPosition >= 0;
    }

    public override int Count
    {
      get 
      {
        int nSize = m_vContent.Length;
        if (this._HasHeader())
        {
          nSize++;
        }
        return nSize;
      }
    }

    public override View GetView( int nPosition, View aView, ViewGroup aParentView )
    {
      if (aView == null)
      {
        aView = m_aMainActivity.LayoutInflater.Inflate( Resource.Layout.list, aParentView, false );
      }

      // Shifting past the header makes nPosition index m_vContent, with -1 meaning the header row.
      if( this._HasHeader() )
      {
        nPosition--;
      }

      ImageView aImageView = (ImageView)aView.FindViewById( Android.Resource.Id.Icon );
      TextView aTextView = (TextView)aView.FindViewById( Android.Resource.Id.Text1 );
      ImageView aShowDetailImageView = (ImageView)aView.FindViewById( Android.Resource.Id.Icon2 );

      if ( nPosition < 0 )
      {
        aView.SetBackgroundResource( Resource.Drawable.action_bar );
        aImageView.SetImageResource( WalletIcons.GetIconResourceId(m_aFolder) );
        aTextView.Text = m_aFolder.Name;
        aTextView.SetTextColor( m_aMainActivity.Resources.GetColor(Resource.Color.white) );
      }
      else
      {
        IWalletObject aObject = m_vContent[nPosition];
        if (aObject.ObjectType == WalletObjectType.Record || aObject.ObjectType == WalletObjectType.KeychainEntry)
        {
          bool bValidURL = false;
          try
          {
            bValidURL = (aObject as WalletObject).HasValidURL;
          }
          catch (System.Exception)
          {
            
          }
          
          if (bValidURL)
          {
            aShowDetailImageView.SetImageResource(Resource.Drawable.detail);
          }
          else
          {
            aShowDetailImageView.SetImageResource(Resource.Drawable.empty_detail);
          }
          
          // Rows are recycled, so the handler is removed before it is added. A row reused three
          // times still runs the click only once.
          aShowDetailImageView.Click -= IconViewAction_Click;
          aShowDetailImageView.Click += new EventHandler(IconViewAction_Click);
          // The tag carries the content index, so the shared handler can find the row's object.
          aShowDetailImageView.Tag = nPosition;
        }
        else
        {
          // A recycled row may still carry the icon and handler of a record.
          aShowDetailImageView.SetImageDrawable(null);
          aShowDetailImageView.Click -= IconViewAction_Click;
        }

        int nOID = aObject.OID;
        aView.SetBackgroundResource( 0 );
        aImageView.SetImageResource( WalletIcons.GetIconResourceId( aObject ) );
        aTextView.Text = Quatetec.Util.Txt.GetFavTitle( aObject.Name );
        
        Color textColor;
        // Meta folders are drawn in the theme colour and everything else in the normal text
        // colour.
        if (WalletModel.IsMetaFolderOID(nOID))
        {
          textColor = m_aMainActivity.Resources.GetColor(Resource.Color.theme_color);
        }
        else
        {
          textColor = m_aMainActivity.Resources.GetColor(Resource.Color.mainactivity_textcolor);
        }
        aTextView.SetTextColor(textColor);
      }

      return aView;
    }

    /// <summary>
    /// Reads the content index from the clicked icon's Tag and hands that object to MainActivity,
    /// which chooses the web view or the preview.
    /// </summary>
    private void IconViewAction_Click(object sender, EventArgs e)
    {
      View view = sender as View;
      
      int nIndex = Convert.ToInt32(view.Tag);
      IWalletObject aObject = this.GetObject(nIndex);
      
      this.m_aMainActivity.SelectRecordDetails((WalletObject)aObject);
    }

    public IWalletObject GetObject( int nPosition )
    {
      // Out-of-range positions, including the -1 of a header, give null instead of throwing.
      if( nPosition < 0 || nPosition >= m_vContent.Length )
      {
        return null;
      }

      return m_vContent[nPosition];
    }

    private bool _HasHeader()
    {
      return false;
    }
  }
}
