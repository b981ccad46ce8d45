using System;

using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace Galvira.Forms
{

/// <summary>
/// An Android adapter for <c>FormItemSpinnerController</c>.
/// </summary>
/// 
internal class FormItemSpinnerAdapter : BaseAdapter
{
  /// <summary>
  /// When the controller is not mandatory, position 0 is an extra "not specified" entry and every
  /// real item sits one position higher.
  /// </summary>
  public FormItemSpinnerAdapter(
    Context               aContext                          ,
    LayoutInflater        aLayoutInflater                   ,
    FormItemSpinnerController   aController                       ,
    string[]                vText                             ,
    object[]                vItems
    ) : base()
  {
    m_aContext = aContext;
    m_aInflater = aLayoutInflater;
    m_aController = aController;
    m_vText = vText;
    m_vItems = vItems;
  }

  /// <summary>
  /// Gets the text value of the item at the given position.
  /// </summary>
  /// <param name="nPosition">
  /// Position of the item to get the text value from.
  /// </param>
  /// <returns>
  /// Text value of the selected item.
  /// </returns>
  /// 
  public string GetText(int nPosition)
  {
    // The mandatory check is made on every call, so changing Mandatory needs NotifyDataSetChanged
    // to keep the views in step.
    if (!m_aController.Mandatory)
    {
      nPosition--;
    }

    if (nPosition < 0 || nPosition >= m_vText.Length)
    {
      return null;
    }

    return m_vText[nPosition];
  }

  /// <summary>
  /// Gets the object of the item at the given position.
  /// </summary>
  /// <param name="nPosition">
  /// Position of the item to get the object from.
  /// </param>
  /// <returns>
  /// Object of the item.
  /// </returns>
  /// 
  public object GetObject(int nPosition)
  {
    if (!m_aController.Mandatory)
    {
      nPosition--;
    }

    if (nPosition < 0 || nPosition >= m_vItems.Length)
    {
      return null;
    }

    return m_vItems[nPosition];
  }

  /// <summary>
  /// Finds the position of an item with the given text value.
  /// </summary>
  /// <param name="sText">
  /// Text value of the item being searched.
  /// </param>
  /// <returns>
  /// Position of the item (-1 if not found).
  /// </returns>
  public int FindText(string sText)
  {
    int nPosition = -1;

    // Null text maps to the "not specified" entry only when that entry exists; in a mandatory list
    // null gives -1.
    if (sText == null && !m_aController.Mandatory)
    {
      return 0;
    }

    for (int i = 0; i < m_vText.Length; i++)
    {
      if (m_vText[i] == sText)
      {
        nPosition = i;
        if (m_aController.Mandatory)
        {
          break;
        }

        // Shifts past the extra "not specified" entry at position 0.
        nPosition++;
        break;
      }
    }

    return nPosition;
  }

  /// <summary>
  /// Finds the position of an item with the given object.
  /// </summary>
  /// <param name="aObject">
  /// Object being searched.
  /// </param>
  /// <returns>
  /// Position of the item (-1 if not found).
  /// </returns>
  public int FindObject(object aObject)
  {
    int nPosition = -1;

    if (aObject == null && !m_aController.Mandatory)
    {
      return 0;
    }

    for (int i = 0; i < m_vItems.Length; i++)
    {
      // Assumes no null entries in the item array; the first equal item wins when there are
      // duplicates.
      if (m_vItems[i].Equals(aObject))
      {
        nPosition = i;
        if (m_aController.Mandatory)
        {
          break;
        }

        nPosition++;
        break;
      }
    }

    return nPosition;
  }

  #region adapter implementation

  /// <summary>
  /// One more than the item count when the "not specified" entry is present.
  /// </summary>
  public override int Count
  {
    get
    {
      int nCount = m_vItems.Length;
      if (!m_aController.Mandatory)
      {
        nCount++;
      }

      return nCount;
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
    get
    {
      return false;
    }
  }

  public override View GetView(
    int                           nPosition                         ,
    View                          aConvertView                      ,
    ViewGroup                     aParentView
    )
  {
    return _GetView(
      nPosition                           ,
      aConvertView                        ,
      aParentView                         ,
      global::Android.Resource.Layout.SimpleSpinnerItem
      );
  }

  public override View GetDropDownView(
    int                           nPosition                         ,
    View                          aConvertView                      ,
    ViewGroup                     aParentView
    )
  {
    return _GetView(
      nPosition                           ,
      aConvertView                        ,
      aParentView                         ,
      global::Android.Resource.Layout.SimpleSpinnerDropDownItem
      );
  }

  private View _GetView(
    int                           nPosition                         ,
    View                          aConvertView                      ,
    ViewGroup                     aParentView                       ,
    int                           nItemResID
    )
  {
    string sItem = GetText(nPosition);
    // Positions with no text, including the extra entry, show the notSpecified string.
    string sText = (sItem == null) ?
      m_aContext.GetString(Resource.String.notSpecified) : sItem;

        if (aConvertView == null)
        {
      aConvertView =  m_aInflater.Inflate(nItemResID, aParentView, false);
        }

    // Find the text view
    TextView aTextView = (TextView)aConvertView.FindViewById(global::Android.Resource.Id.Text1);
        
    if (aTextView != null)
    {
      aTextView.Text = sText;
    }

        return aConvertView;
    }

  #endregion

#region Fields

private Context m_aContext;
private LayoutInflater m_aInflater;

private FormItemSpinnerController m_aController;

private string[] m_vText;
private object[]   m_vItems;

#endregion
}

/// <summary>
/// A <c>FormItem</c> controller for an Android form item consisting of a spinner
/// on a form.
/// </summary>
public class FormItemSpinnerController : FormItemController
{
  /// <summary>
  /// A delegate for the <c>ItemSelected</c> event.
  /// </summary>
  public event EventHandler ItemSelected;

  /// <summary>
  /// A <c>FormItem</c> controller for an Android form item consisting of a spinner
  /// on a form.
  /// </summary>
  /// <param name="aSpinner">
  /// The <c>Spinner</c> Android widget uses for item selection.
  /// </param>
  /// <param name="aForm">
  /// The Android form the item is on.
  /// </param>

  public FormItemSpinnerController(
    FormFragment                        aForm                             ,
    Spinner                             aSpinner                          ,
    string[]                            vText                             ,
    object[]                            vItems
    ) : base(aForm)
  {
    m_aSpinner = aSpinner;
    m_aAdapter = new FormItemSpinnerAdapter(
      aForm.Activity                    , // context
      aForm.Activity.LayoutInflater     , // layoutInflater
      this                              , // controller
      vText                             , // text
      vItems                              // items
      );

    // Setting the adapter lets the spinner fire ItemSelected, which re-checks the form.
    m_aSpinner.Adapter = m_aAdapter;
    m_aSpinner.ItemSelected += Spinner_ItemSelected;
  }

  protected override string GetText()
  {
    return m_aAdapter.GetText(m_aSpinner.SelectedItemPosition);
  }

  protected override void SetText(string sText)
  {
    m_aSpinner.SetSelection(m_aAdapter.FindText(sText));
  }

  public override bool Enabled
  {
    get
    {
      return m_aSpinner.Enabled;
    }
    set
    {
      m_aSpinner.Enabled = value;

      // Check whether the form is acceptable
      Form.FormAcceptable();
    }
  }

  public override ViewStates Visibility
  {
    get
    {
      return m_aSpinner.Visibility;
    }
    set
    {
      m_aSpinner.Visibility = value;
    }
  }

  protected override void OnMandatoryChanged()
  {
    // The "not specified" entry comes or goes at position 0, so the selection moves with its item.
    int nPosition = m_aSpinner.SelectedItemPosition + (Mandatory ? -1 : 1);

    m_aAdapter.NotifyDataSetChanged();
    if (nPosition >= 0)
    {
      m_aSpinner.SetSelection(nPosition);
    }
  }

  /// <summary>
  /// Gets or sets the object of the item currently selected in the spinner.
  /// </summary>
  /// 
  public object SelectedItem
  {
    get
    {
      return m_aAdapter.GetObject(
        m_aSpinner.SelectedItemPosition
        );
    }
    set
    {
      m_aSpinner.SetSelection(
        m_aAdapter.FindObject(value)
        );
    }
  }

  /// <summary>
  /// Gets or sets the index of the item currently selected in the spinner.
  /// </summary>
  /// 
  public int SelectedIndex
  {
    get
    {
      return m_aSpinner.SelectedItemPosition;
    }
    set
    {
      m_aSpinner.SetSelection(value);
    }
  }

  private void Spinner_ItemSelected(
    object               sender                          ,
    EventArgs            e
    )
  {
    // Check whether the form is acceptable
    Form.FormAcceptable();

    // Raise the event
    if (ItemSelected != null)
    {
      ItemSelected(sender, e);
    }
  }

  /// <summary>
  /// The same strings are used as both display text and item objects.
  /// </summary>
  public void SetItems(int nArrayResID)
  {
    string[] vText = Form.Resources.GetStringArray(nArrayResID);
    object[] vItems = vText;
    SetItems(vItems);
  }

  /// <summary>
  /// The two arrays are paired by index, so both resources should have the same length.
  /// </summary>
  public void SetItems(int nTextResID, int nItemsResID)
  {
    string[] vText = Form.Resources.GetStringArray(nTextResID);
    string[] vItems = Form.Resources.GetStringArray(nItemsResID);
    SetItems(vText, vItems);
  }

  public void SetItems(object[] vItems)
  {
    string[] vText = new string[vItems.Length];
    for (int i = 0; i < vItems.Length; i++)
    {
      vText[i] = vItems[i].ToString();
    }
    SetItems(vText, vItems);
  }

  /// <summary>
  /// A new adapter replaces the old one, so the previous selection is not carried over.
  /// </summary>
  public void SetItems(string[] vText, object[] vItems)
  {
    m_aAdapter = new FormItemSpinnerAdapter(
      Form.Activity                   , // context
      Form.Activity.LayoutInflater    , // layoutInflater
      this                            , // controller
      vText                           , // text
      vItems                            // items
      );

    m_aSpinner.Adapter = m_aAdapter;

    // Check whether the form is acceptable
    Form.FormAcceptable();
  }

#region Fields

private Spinner  m_aSpinner;

private FormItemSpinnerAdapter  m_aAdapter;

#endregion
}

}
