using System;

using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Galvira.Forms
{

/// <summary>
/// A <c>FormItem</c> controller for an Android form item consisting of a text entry
/// field for a decimal number.
/// </summary>
public class FormItemDecimalController : FormItemController
{
  /// <summary>
  /// A delegate for the <c>TextChanged</c> event.
  /// </summary>
  public event EventHandler TextChanged;

  /// <summary>
  /// A delegate for the <c>LostFocus</c> event.
  /// </summary>
  public event EventHandler LostFocus;

  /// <summary>
  /// A <c>FormItem</c> controller for an Android form item consisting of a text entry
  /// for a decimal number.
  /// </summary>
  /// <param name="aForm">
  /// The Android form.
  /// </param>
  /// <param name="aEditText">
  /// The <c>EditText</c> view used for item data entry.
  /// </param>

  public FormItemDecimalController(
    FormFragment             aForm                             ,
    EditText                aEditText
    ) : base(aForm)
  {
    m_aEditText = aEditText;

    // Select-all on focus lets a new amount replace the old one without manual deletion.
    m_aEditText.SetSingleLine(true);
    m_aEditText.SetSelectAllOnFocus(true);
    m_aEditText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
    m_aEditText.Gravity = GravityFlags.Right;

    m_aEditText.TextChanged += EditText_TextChanged;
    m_aEditText.FocusChange += EditText_FocusChange;

  }

  /// <summary>
  /// Gets or sets the decimal number amount for this item.
  /// </summary>

  public decimal Amount
  {
    get
    {
      return _ParseAmount(m_aEditText.Text);
    }
    set
    {
      _SetAmount(value);

      // Check whether the form is acceptable
      Form.FormAcceptable();
    }
  }

  /// <summary>
  /// Gets or sets the number of decimal places to format the amount to.
  /// </summary>

  public Int32 Decimals
  {
    get
    {
      return m_nDecimals;
    }
    set
    {
      m_nDecimals = value;
    }
    }

  /// <summary>
  /// Gets or sets a value that determines whether item must have a non-zero
  /// value to be valid.
  /// </summary>

  public Boolean NonZero
  {
    get
    {
      return m_fNonZero;
    }
    set
    {
      m_fNonZero = value;
    }
  }

  private void EditText_TextChanged(
    object               sender                        ,
    Android.Text.TextChangedEventArgs       e)
  {
    // Check whether the form is acceptable
    Form.FormAcceptable();

    // Raise the event
    OnTextChanged(e);
  }

  private void EditText_FocusChange(
    Object               sender                        ,
    View.FocusChangeEventArgs       e)
  {
    if (!e.HasFocus)
    {
      // Parse the amount
      String sAmount = this.GetText();
      // Reformatting on focus loss turns "12.5" into "12.50" with two decimals; unparsable text
      // becomes MinValue, which _SetAmount clears.
      if (sAmount != "")
      {
        Decimal nAmount = this._ParseAmount(sAmount);
        _SetAmount(nAmount);
      }

      // Check whether the form is acceptable
      Form.FormAcceptable();

      // Raise the event
      OnLostFocus(e);
    }
  }

  /// <summary>
  /// Gets the decimal number value of this item.
  /// </summary>

  protected override string GetText()
  {
    string sText = m_aEditText.Text;

    if (sText != null)
    {
      return sText.Trim();
    }

    return "";
  }

  /// <summary>
  /// Sets the decimal number value of this item from the specified text.
  /// </summary>
  /// 
  protected override void SetText(string sText)
  {
    m_aEditText.Text = sText == null ? "" : sText.Trim();
  }

  /// <summary>
  /// Gets or sets a boolean value that indicates whether the item is enabled
  /// for user input.
  /// </summary>

  public override bool Enabled
  {
    get
    {
      return m_aEditText.Enabled;
    }
    set
    {
      m_aEditText.Enabled = value;
    }
  }

  /// <summary>
  /// Gets a boolean value that indicates whether the item is valid.
  /// </summary>

  public override bool Validate()
  {
    // Empty text is valid only for a non-mandatory item; negative amounts, which include
    // unparsable text, are always invalid.
    String sAmount = GetText();
    if (sAmount == "")
    {
      return (!this.Mandatory);
    }

    Decimal nAmount = _ParseAmount(sAmount);
    if (nAmount < 0.0m)
    {
      return false;
    }

    if (nAmount == 0.0m && m_fNonZero)
    {
      return false;
    }

    // Too many decimal places fails, e.g. 1.234 with Decimals 2 has three places.
    if (_DecimalPlaces(nAmount) > m_nDecimals)
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Transfers input focus to this item.
  /// </summary>

  public override void Select()
  {
    m_aEditText.RequestFocus();
  }

  /// <summary>
  /// Raises the <c>TextChanged</c> event.
  /// </summary>
  /// 
  protected virtual internal void OnTextChanged(EventArgs e)
  {
    if (TextChanged != null)
    {
      TextChanged(this, e);
    }
  }

  /// <summary>
  /// Raises the <c>LostFocus</c> event.
  /// </summary>
  /// 
  protected virtual internal void OnLostFocus(EventArgs e)
  {
    if (LostFocus != null)
    {
      LostFocus(this, e);
    }
  }

  /// <summary>
  /// Processes the mandatory property value change.
  /// </summary>
  /// 
  protected override void OnMandatoryChanged()
  {
    // Reapplies formatting so a zero amount is shown or cleared to match the new Mandatory value.
    _SetAmount(_ParseAmount(this.m_aEditText.Text));
  }

  /// <summary>
  /// Sets the formatted value of the amount in the <c>EditText</c> view.
  /// </summary>
  /// 
  private void _SetAmount(decimal nAmount)
  {
    // Zero shows as empty unless the item is mandatory; negative or unparsable values are always
    // cleared.
    if (nAmount < 0.0m || (nAmount == 0.0m && !Mandatory))
    {
      m_aEditText.Text = null;
      return;
    }

    m_aEditText.Text = _FormatAmount(nAmount);
  }

  private Decimal _ParseAmount(string sAmount)
  {
    Decimal nAmount;

    nAmount = 0.0m;

    if (sAmount != null)
    {
      sAmount = sAmount.Trim();
    }

    if (sAmount != null && sAmount != "")
    {
      try
      {
        // Invariant culture with a leading sign, a decimal point and thousands groups, so
        // "1,234.50" parses but "1.234,50" does not.
        nAmount = Decimal.Parse(sAmount, JAVA_DECIMAL, g_aCulture);
      }
      catch
      {
        // Parse failures become Decimal.MinValue, which callers treat like any negative amount.
        nAmount = Decimal.MinValue;
      }
    }

    return nAmount;
  }

  private string _FormatAmount(Decimal nAmount)
  {
    // Decimals 2 gives format "F2", so 3 becomes "3.00".
    String sFormat = "F" + m_nDecimals.ToString();
    return nAmount.ToString(sFormat, g_aCulture);
  }

  /// <summary>
  /// Counts fractional digits by shifting one digit left per loop, e.g. 0.125 goes 1.25, 2.5, 5, so
  /// three places; trailing zeros of the decimal add none.
  /// </summary>
  private static int _DecimalPlaces(Decimal nAmount)
  {
    int nDecimals = 0;

    while (true)
    {
      nAmount -= Decimal.Truncate(nAmount);

      if (nAmount == 0.0m)
      {
        break;
      }

      nAmount *= 10.0m;
      nDecimals++;
    }

    return nDecimals;
  }

  /// <summary>
  /// Gets the underlying <c>EditText</c> view.
  /// </summary>

  public EditText EditText
  {
    get
    {
      return m_aEditText;
    }
  }

#region Fields

static IFormatProvider g_aCulture;

#endregion

#region Static constructor

static FormItemDecimalController()
{
  g_aCulture = System.Globalization.NumberFormatInfo.InvariantInfo;
}

#endregion

#region Private constants

const System.Globalization.NumberStyles JAVA_DECIMAL =
  System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint |
  System.Globalization.NumberStyles.AllowThousands;

#endregion

#region Private fields

private EditText m_aEditText;

private Int32 m_nDecimals;
private Boolean m_fNonZero;

#endregion
}

}
