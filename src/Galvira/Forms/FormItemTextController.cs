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
/// field.
/// </summary>
public class FormItemTextController : FormItemController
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
  /// field.
  /// </summary>
  /// <param name="aForm">
  /// The Android form.
  /// </param>
  /// <param name="aEditText">
  /// The <c>EditText</c> view used for item data entry.
  /// </param>
  /// <param name="fPassword">
  /// A boolean value that specifies whether the text view is for entering
  /// password data, in which case the view uses a monospace font and a
  /// password input type.
  /// </param>
  /// 

  public FormItemTextController(FormFragment aForm, EditText aEditText, bool fPassword = false
    ) : base(aForm)
  {
    // The enabled state is kept separately so that ReadOnly can disable the view without losing
    // it.
    m_aEditText = aEditText;
    m_fPassword = fPassword;
    m_fEnabled = true;

    if (fPassword)
    {
      m_aEditText.SetTypeface(Typeface.Monospace, TypefaceStyle.Normal);
    }

    m_aEditText.TextChanged += EditText_TextChanged;
    m_aEditText.FocusChange += EditText_FocusChange;
  }

  private void EditText_TextChanged(
    object                              sender                            ,
    Android.Text.TextChangedEventArgs   e
    )
  {
    // Check whether the form is acceptable
    Form.FormAcceptable();

    // Raise the event
    OnTextChanged(e);
  }

  private void EditText_FocusChange(object sender, View.FocusChangeEventArgs e)
  {
    if (m_fPassword)
    {
      // Clears only the variation bits so the input class and flags stay as set; the password is
      // visible while focused and masked otherwise.
      InputTypes nInputType = m_aEditText.InputType & ~InputTypes.MaskVariation;

      if (e.HasFocus)
      {
        m_aEditText.InputType = nInputType | InputTypes.TextVariationVisiblePassword;
      }
      else
      {
        m_aEditText.InputType = nInputType | InputTypes.TextVariationPassword;
      }
    }

    // Process if the widget lost focus
    if (!e.HasFocus)
    {
      // Trim the field text
      Text = GetTrimmedText();

      // Raise the event
      OnLostFocus(e);
    }
  }

  protected override string GetText()
  {
    return m_aEditText.Text;
  }

  protected override void SetText(string sText)
  {
    m_aEditText.Text = sText;
  }

  public override bool Enabled
  {
    get
    {
      return m_fEnabled;
    }
    set
    {
      m_fEnabled = value;
      m_aEditText.Enabled = m_fEnabled && !m_fReadOnly;
    }
  }

  public override ViewStates Visibility
  {
    get
    {
      return m_aEditText.Visibility;
    }
    set
    {
      m_aEditText.Visibility = value;
    }
  }

  public int MinLength
  {
    get
    {
      return m_nMinLength;
    }
    set
    {
      m_nMinLength = value;
    }
  }

  public int MaxLength
  {
    get
    {
      return m_nMaxLength;
    }
    set
    {
      m_nMaxLength = value;
    }
  }

  public string Charset
  {
    get
    {
      return m_sCharset;
    }
    set
    {
      m_sCharset = value;
    }
  }

  public InputTypes InputType
  {
    get
    {
      return m_aEditText.InputType;
    }
    set
    {
      m_aEditText.InputType = value;
    }
  }

  public string Hint
  {
    get
    {
      return m_aEditText.Hint;
    }
    set
    {
      m_aEditText.Hint = value;
    }
  }

  public bool ReadOnly
  {
    get
    {
      return m_fReadOnly;
    }
    set
    {
      m_fReadOnly = value;

      // If the view is not readonly, enable it only if item itself is enabled
      m_aEditText.Enabled = m_fEnabled && !m_fReadOnly;
    }
  }

  public bool Squeeze
  {
    get
    {
      return m_fSqueeze;
    }
    set
    {
      m_fSqueeze = value;
    }
  }

  /// <summary>
  /// With Squeeze on, "12 34 " becomes "1234"; only plain spaces are removed before trimming.
  /// </summary>
  public string GetTrimmedText()
  {
    string sText = m_aEditText.Text;

    // If squeeze is true, remove white spaces
    if (m_fSqueeze)
    {
      sText = sText.Replace(" ", "");
    }

    return sText.Trim();
  }

  public override bool Validate()
  {
    if (!base.Validate())
    {
      return false;
    }

    string sText = GetTrimmedText();

    if (sText != null)
    {
      // MaxLength 0 means no upper limit, while MinLength is always checked, and a null Charset
      // allows any character.
      if (sText.Length < m_nMinLength)
      {
        return false;
      }

      if (m_nMaxLength > 0 && sText.Length > m_nMaxLength)
      {
        return false;
      }

      if (m_sCharset != null)
      {
        for (int i = 0; i < sText.Length; i++)
        {
          if (m_sCharset.IndexOf(sText[i]) < 0)
          {
            return false;
          }
        }
      }
    }

    return true;
  }

  public override void Select()
  {
    m_aEditText.RequestFocus();
  }

  /// <summary>
  /// Raises the <c>TextChanged</c> event.
  /// </summary>
  /// 
  protected internal virtual void OnTextChanged(EventArgs e)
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
  protected internal virtual void OnLostFocus(EventArgs e)
  {
    if (LostFocus != null)
    {
      LostFocus(this, e);
    }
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

private EditText m_aEditText;
private bool m_fPassword;

private int m_nMinLength;
private int m_nMaxLength;
private string  m_sCharset;
private bool m_fEnabled;
private bool m_fReadOnly;
private bool m_fSqueeze;

#endregion
}

}
