/*
 * Binds a date to a button that opens a date picker and to an optional check box that marks
 * whether a date is given. The date is held in m_aDate, with DateTime.MinValue meaning none, and
 * while a check box exists and is unticked, Date and GetText report nothing. Picker results, text
 * sets, check toggles, visibility and mandatory changes all funnel into _Update, which refreshes
 * the button label and check box visibility and then asks the form to recheck acceptability. Text
 * exchanged with the form always uses the fixed yyyy-MM-dd format.
 */
using System;
using System.Globalization;

using Java.Lang;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Galvira.Forms
{

/// <summary>
/// A <c>FormItem</c> controller for an Android form item consisting of a date picker
/// button.
/// </summary>
public class FormItemDateController : FormItemController
{
  public FormItemDateController(
    FormFragment                        aForm,
    Button                              aButton,
    CheckBox                            aCheckBox
    ) : base(aForm)
  {
    // Either view may be null, so every member checks it before use.
    m_aButton   = aButton;
    m_aCheckBox = aCheckBox;
    m_aDate     = DateTime.MinValue;
    // Sets the initial label and check box visibility and runs the form check before any handler
    // is attached.
    _Update();

    // Initialize the check box
    if (m_aCheckBox != null)
    {
      m_aCheckBox.CheckedChange += CheckBox_CheckedChange;
    }

    // Initialize the button
    if (m_aButton != null)
    {
      m_aButton.Clickable       = true;
      m_aButton.Click          += Button_Click;
    }
  }

  public DateTime Date
  {
    get
    {
      // Without a check box the date always counts as checked, so MinValue comes back only when no
      // date is stored.
      if (!_IsChecked())
      {
        return DateTime.MinValue;
      }

      return m_aDate;
    }
    set
    {
      m_aDate = value;
      if (m_aCheckBox != null)
      {
        // Assigning MinValue unticks the box, so clearing the date also clears the item.
        m_aCheckBox.Checked = m_aDate > DateTime.MinValue;
      }
      _Update();
    }
  }

  private void Button_Click(object sender, EventArgs e)
  {
    DateTime d = m_aDate;

    // The dialog opens on today when no date is set, otherwise on the stored date clamped to
    // MINDATE through MAXDATE; the picked date itself is not clamped.
    if (d == DateTime.MinValue)
    {
      d = DateTime.Today;
    }

    else if (d < MINDATE)
    {
      d = MINDATE;
    }

    else if (d > MAXDATE)
    {
      d = MAXDATE;
    }

    // DatePickerDialog counts months from zero, hence Month - 1.
    DatePickerDialog aDialog = new DatePickerDialog(
      m_aButton.Context                 , // context
      DatePickerDialog_DateSet          , // listener
      d.Year                            , // year
      d.Month  -1                       , // month
      d.Day                               // day
      );

    aDialog.Show();
  }

  private void DatePickerDialog_DateSet(
    object                              sender         ,
    DatePickerDialog.DateSetEventArgs   e
    )
  {
    m_aDate = e.Date;
    if (m_aCheckBox != null)
    {
      m_aCheckBox.Checked = true;
    }
    // CheckedChange fires only when the state actually changes, so this call still refreshes when
    // the box was already ticked.
    _Update();
  }

  private void CheckBox_CheckedChange(
    object                          sender        ,
    CompoundButton.CheckedChangeEventArgs e
    )
  {
    _Update();
  }

  /// <summary>
  /// Returns the <c>FormItem</c> value.
  /// </summary>

  protected override string GetText()
  {
    // Yields null both when unchecked and, through _FormatDate, when no date is stored.
    if (_IsChecked())
    {
      return _FormatDate(m_aDate);
    }

    return null;
  }

  /// <summary>
  /// Sets the <c>FormItem</c> value from the specified text.
  /// </summary>
  /// 
  protected override void SetText(string sText)
  {
    if (sText == null || sText == "")
    {
      m_aDate = DateTime.MinValue;
      if (m_aCheckBox != null)
      {
        m_aCheckBox.Checked = false;
      }
    }
    else
    {
      // A string that fails to parse leaves m_aDate at MinValue while the box is still ticked.
      m_aDate = _ParseDate(sText);
      if (m_aCheckBox != null)
      {
        m_aCheckBox.Checked = true;
      }
    }
    _Update();
  }

  /// <summary>
  /// Gets or sets a boolean value that indicates whether the item is enabled
  /// for user input.
  /// </summary>

  public override bool Enabled
  {
    get
      {
      if (m_aButton != null)
      {
        return m_aButton.Enabled;
      }

      if (m_aCheckBox != null)
      {
        return m_aCheckBox.Enabled;
      }

      return false;
    }
    set
    {
      if (m_aButton != null)
      {
        m_aButton.Enabled = value;
      }

      if (m_aCheckBox != null)
      {
        m_aCheckBox.Enabled = value;
      }
    }
  }

  /// <summary>
  /// Gets or sets the visibility of the date button.
  /// </summary>

  public override ViewStates Visibility
  {
    get
    {
      if (m_aButton != null)
      {
        return m_aButton.Visibility;
      }

      return ViewStates.Invisible;
    }
    set
    {
      if (m_aButton != null)
      {
        m_aButton.Visibility = value;
      }
      _Update();
    }
  }

  protected override void OnMandatoryChanged()
  {
    // Update the UI
    _Update();
  }

  private bool _IsChecked()
  {
    return (m_aCheckBox == null || m_aCheckBox.Checked);
  }

  private void _Update()
  {
    if (m_aButton != null)
    {
      string sText;

      if (_IsChecked() && m_aDate > DateTime.MinValue)
      {
        // The label uses the current culture's short date form, unlike the fixed format used by
        // GetText.
        sText = m_aDate.ToShortDateString();
      }
      else
      {
        sText = m_aButton.Context.Resources.GetString(Resource.String.notSpecified);
      }

      m_aButton.Text = sText;
    }

    if (m_aCheckBox != null)
    {
      // A mandatory item hides its check box; otherwise the box follows the button's visibility,
      // and without a button it stays visible.
      m_aCheckBox.Visibility = Mandatory ? ViewStates.Gone : (m_aButton != null ? m_aButton.Visibility : ViewStates.Visible);
    }

    // Check whether the form is acceptable
    Form.FormAcceptable();
  }

  public static DateTime _ParseDate(string sValue)
  {
    DateTime date = DateTime.MinValue;

    if (sValue != null && sValue.Length >= 10)
    {
      // Only the first ten characters are parsed, so a yyyy-MM-dd value followed by a time part
      // parses on its date alone; on failure TryParseExact sets date to MinValue, and strings
      // shorter than ten characters skip parsing entirely.
      DateTime.TryParseExact(
        sValue.Substring(0, 10)                 , // s
        _FORMAT_DATE                            , // format
        null                                    , // provider
        DateTimeStyles.AssumeLocal              , // styles
        out date                                  // result
        );
    }

    return date;
  }

  static string _FormatDate(
    DateTime                            tDate
    )
  {
    if (tDate == DateTime.MinValue)
    {
      return null;
    }

    return tDate.ToString(_FORMAT_DATE);
  }

#region Fields

/// <summary>
/// These bounds only limit the date the picker opens on.
/// </summary>
public readonly DateTime MINDATE = new DateTime(1900, 1,  1);
public readonly DateTime MAXDATE = new DateTime(2100, 12, 31);

#endregion

#region Private constants

private const string _FORMAT_DATE = "yyyy-MM-dd";

#endregion

#region Private fields

private Button  m_aButton;
private CheckBox    m_aCheckBox;

/// <summary>
/// DateTime.MinValue means no date has been set.
/// </summary>
private DateTime m_aDate;

#endregion
}

}
