/*
 * Builds and runs the edit form for the main state's current wallet object. OnFormCreate lays out
 * a name field, then one control per visible schema field, then a notes field. Each schema control
 * keeps its field's column name in Tag. OnFormFillIn and OnFormReadOut walk the form items and use
 * those tags to copy values out of the object and back into it, so the tag is the only link
 * between a control and its column. Password fields also get a button that opens a generator form.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Text;

using Quatetec.AppBase;
using Quatetec.BotUtil;
using Quatetec.Forms;
using Quatetec.Util;
using Quatetec.BranoRel.Model;

namespace Quatetec.BotWallet {
public class RecordFragment : FormFragment {
  public RecordFragment() : base(Resource.Layout.record_fragment) {
  }

  private MainState          m_aMainState;
  private WalletObject       m_aObject;
  private ImageView          m_aIconImageView;
  private TextView           m_aTitleTextView;
  private FormItemTextController m_aNameTextController;
  private FormItemTextController m_aNotesTextController;

  /// <summary>
  /// A link whose target is not a folder is edited through its target. Every later step, including
  /// the icon, title, schema and saved values, then works on the target.
  /// </summary>
  protected override void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout) {
    m_aMainState = Main.MainState;
    m_aObject    = m_aMainState.CurrentObject;

    if (m_aObject.ObjectType == WalletObjectType.LINK) {
      WalletLinkObject aLinkObject = (WalletLinkObject)m_aObject;
      IWalletObject    aLinkTarget = aLinkObject.LinkTarget;
      if (aLinkTarget != null && !WalletModel.IsFolderObjectType(aLinkTarget.ObjectType)) {
        m_aObject = (WalletObject)aLinkTarget;
      }
    }

    m_aIconImageView = (ImageView)aFragmentView.FindViewById(2131230889);
    m_aTitleTextView = (TextView)aFragmentView.FindViewById(Android.Resource.Id.Title);

    m_aIconImageView.SetImageResource(WalletIcons.GetIconResourceId(m_aObject));

    // SECRET and any type not matched below get the edit title. When the folder has a schema, the
    // schema's name replaces this title further down.
    String sTitle;
    switch (m_aObject.ObjectType) {
    case WalletObjectType.SECRET: sTitle = GetString(Resource.String.record_fragment_title_edit); break;
    case WalletObjectType.SCHEMA: sTitle = GetString(Resource.String.record_fragment_title_schema); break;
    default:                      sTitle = GetString(Resource.String.record_fragment_title_edit); break;
    }

    m_aTitleTextView.Text = sTitle;

    // Name

    FormAddLabel(Resource.String.hint_your_label, 8);
    // No Tag is set on the name control; fill-in and read-out reach it directly through this
    // field.
    m_aNameTextController = FormAddEditText(InputTypes.ClassText, false);
    m_aNameTextController.Mandatory = true;
    m_aNameTextController.MaxLength = 256;

    WalletSchema aSchema = m_aObject.Folder.GetSchema();
    if (aSchema != null) {
      m_aTitleTextView.Text = aSchema.Name;
      foreach (WalletSchemaField aField in aSchema.Fields) {
        if (aField.Visible) {
          // Heading fields get a larger caption and nothing else, because the second switch has no
          // HEADING case. Every other visible field gets a label above its control.
          switch (aField.Type) {
            case WalletFieldType.HEADING:  FormAddHeading(aField.Caption, 16); break;
            default:                      FormAddLabel(aField.Caption, 8); break;
          }

          switch (aField.Type) {
          case WalletFieldType.CHOICE: {
            Object[] vChoices = aField.Choices;
            FormItemSpinnerController aSpinnerCtrl = FormAddSpinner(vChoices);
            aSpinnerCtrl.Tag = aField.ColName;
            aSpinnerCtrl.Mandatory = aField.Mandatory;
            continue;
          } // case WalletFieldType.CHOICE:

          case WalletFieldType.DATE: {
            FormItemDateController aDateCtrl = FormAddDatePicker();
            aDateCtrl.Tag = aField.ColName;
            aDateCtrl.Mandatory = aField.Mandatory;
            continue;
          } // case WalletFieldType.DATE:

          // A password field becomes a row whose second cell is 48 dp wide. The row holds the edit
          // text and a square dice button.
          case WalletFieldType.PASSWORD: {
            // Password edit field

            FormBeginRow(new Int32[] { 0, Bot.ScaleDP(Activity, 48.0) });

            FormItemTextController aPwdEditTextCtrl = FormAddEditText(InputTypes.ClassText, false);
            aPwdEditTextCtrl.Tag         = aField.ColName;
            aPwdEditTextCtrl.Mandatory   = aField.Mandatory;
            aPwdEditTextCtrl.MinLength   = aField.MinLength;
            aPwdEditTextCtrl.MaxLength   = aField.MaxLength;
            aPwdEditTextCtrl.Charset     = _GetCharset(aField);

            // Password dice button

            ImageButton aButton = new ImageButton(Activity);

            LinearLayout.LayoutParams aButtonLayoutParams = new LinearLayout.LayoutParams(Bot.ScaleDP(Activity, 48.0),
                                                                                          Bot.ScaleDP(Activity, 48.0));
            aButtonLayoutParams.Gravity = GravityFlags.CenterVertical;
            aButton.LayoutParameters    = aButtonLayoutParams;
            aButton.SetImageResource(Resource.Drawable.dice_normal);
            aButton.SetScaleType(ImageView.ScaleType.Center);
            aButton.SetBackgroundResource(Resource.Drawable.record_generator_button_background);
            // The lambda captures this field's own edit control and wrapped field, so each button
            // opens the generator for its own field and writes back to its own control.
            FieldObject oMyField = new FieldObject(aField);
            aButton.Click += (object aSender, EventArgs e) => { _Button_Click(aPwdEditTextCtrl, oMyField); };

            FormAddView(aButton);
            break;
          } // case WalletFieldType.PASSWORD:

        // These types share one edit text. Its keyboard and caps come from _GetInputType and its
        // allowed characters from _GetCharset. A field type named in no case gets only its label.
        case WalletFieldType.TEXT:
        case WalletFieldType.NUMBER:
        case WalletFieldType.MONEY:
        case WalletFieldType.CODE:
        case WalletFieldType.MULTILINE:
        case WalletFieldType.URI:
        case WalletFieldType.PHONE:
        case WalletFieldType.EMAIL: {
            FormItemTextController aEditTextCtrl = FormAddEditText(_GetInputType(aField),
                                               (aField.Type == WalletFieldType.PASSWORD));

            aEditTextCtrl.Tag       = aField.ColName;
            aEditTextCtrl.Mandatory = aField.Mandatory;
            aEditTextCtrl.MinLength = aField.MinLength;
            aEditTextCtrl.MaxLength = aField.MaxLength;
            aEditTextCtrl.Charset   = _GetCharset(aField);

            break;
        } // case WalletFieldType.EMAIL:

          } // switch (aField.Type)

        } // if (aField.Visible)
      } // foreach (WalletSchemaField aField in aSchema.Fields)
    } // if (aSchema != null)

    // Notes

    FormAddHeading(Resource.String.hint_your_notes, 16);
    // The notes field is multiline with sentence caps and, like the name, has no Tag set.
    m_aNotesTextController = FormAddEditText(InputTypes.ClassText | InputTypes.TextFlagMultiLine | InputTypes.TextFlagCapSentences, false);
  }

  private WalletSchemaField _GetFieldByName(String name) {
    WalletSchema aSchema = m_aObject.Folder.GetSchema();

    if (aSchema != null) {
      foreach (WalletSchemaField aField in aSchema.Fields) {
        if (aField.ColName == name) return aField;
      }
    }

    return null;
  }

  private class FieldObject : Java.Lang.Object {
    public WalletSchemaField Field;

    public FieldObject(WalletSchemaField aField) {
      Field = aField;
    }
  }

  /// <summary>
  /// The generator form is handed to FormActivity through the static FormParam, which must be set
  /// before the intent is launched. The form starts from the current password text, and on
  /// FormOKEvent the generated password overwrites that text. The request code is 0.
  /// </summary>
  private void _Button_Click(FormItemTextController aPwdEditTextCtrl, FieldObject obj) {
    WalletSchemaField aField = obj.Field;

    PwdGenFragment aForm = new PwdGenFragment(false, aField, aPwdEditTextCtrl.Text);
    aForm.FormOKEvent += (Object aSender, EventArgs e2) => {
      aPwdEditTextCtrl.Text = aForm.Password;
    };

    FormActivity.FormParam = aForm;

    Intent aIntent = new Intent(Activity, typeof(FormActivity));
    aIntent.SetAction(Intent.ActionEdit);
    Activity.StartActivityForResult(aIntent, 0);
  }

  /// <summary>
  /// The name is shown through Txt.GetFavTitle rather than as the raw Name. Every item that carries
  /// a column-name tag is filled from the object's indexer for that column.
  /// </summary>
  protected override void OnFormFillIn(List<FormItemController> vFormItems) {
    m_aNameTextController.Text                  = Txt.GetFavTitle(m_aObject.Name);
    m_aNotesTextController.Text				       	= m_aObject.Notes;

    foreach (FormItemController aFormItem in vFormItems) {
      String sColName = (String)aFormItem.Tag;
      if (sColName != null) {
        aFormItem.Text = m_aObject[sColName];
      }
    } // foreach (FormItemController aFormItem in vFormItems)
  }

  /// <summary>
  /// Keychain files are always merged first. The cloud merge of keychain entries starts only when
  /// the wallet manager reports that a cloud sync is needed.
  /// </summary>
  protected void StartMerge() {
    MainBase.WalletManager.MergeKeychainFiles(MainBase.KeychainInfo);

    if (MainBase.WalletManager.NeedsCloudSync) {
      MainBase.WalletManager.CloudStartMergeKeychainEntries();
    }
  }

  /// <summary>
  /// All writes to the object sit between BeginUpdate and EndUpdate. The object is added to the
  /// main state only when the activity's intent action is insert; otherwise it is changed in place.
  /// A merge is started after every read-out.
  /// </summary>
  protected override void OnFormReadOut(List<FormItemController> vFormItems) {
    m_aObject.BeginUpdate();

    m_aObject.Name				       = m_aNameTextController.Text;
    m_aObject.Notes					   = m_aNotesTextController.Text;

    foreach (FormItemController aFormItem in vFormItems) {
      String sColName = (String)aFormItem.Tag;
      if (sColName != null) {
        m_aObject[sColName] = aFormItem.Text;
      }
    } // foreach (FormItemController aFormItem in vFormItems)

    m_aObject.EndUpdate();

    String sActionMode      = Activity.Intent.Action;
    if (sActionMode == Intent.ActionInsert) {
      m_aMainState.AddObject(m_aObject);
    }

    StartMerge();
  }

  /// <summary>
  /// Case flags are combined only for TEXT, CODE and MULTILINE, e.g. TEXT with CHAPITALIZE_LEADING
  /// gives ClassText | TextFlagCapWords, while EMAIL ignores the case setting. A type with no case
  /// here returns InputTypes.Null.
  /// </summary>
  private static InputTypes _GetInputType(WalletSchemaField aField) {
    InputTypes eInputCaps = (InputTypes)0;
    
    switch (aField.Case) {
    case WalletFieldCase.CHAPITALIZE_CHARACTERS: eInputCaps = InputTypes.TextFlagCapCharacters; break;
    case WalletFieldCase.CHAPITALIZE_LEADING:    eInputCaps = InputTypes.TextFlagCapWords;      break;
    case WalletFieldCase.CHAPITALIZE_SENTENCES:  eInputCaps = InputTypes.TextFlagCapSentences;  break;
    }

    InputTypes eInputType = InputTypes.Null;

    switch (aField.Type) {
    case WalletFieldType.TEXT      : eInputType = InputTypes.ClassText | eInputCaps; break;
    case WalletFieldType.PHONE     : eInputType = InputTypes.ClassPhone; break;
    case WalletFieldType.URI       : eInputType = InputTypes.ClassText | InputTypes.TextVariationUri; break;
    case WalletFieldType.NUMBER    : eInputType = InputTypes.ClassNumber; break;
    case WalletFieldType.PASSWORD  : eInputType = InputTypes.ClassText | InputTypes.TextVariationPassword; break;
    case WalletFieldType.MONEY     : eInputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal; break;
    case WalletFieldType.CODE      : eInputType = InputTypes.ClassText | InputTypes.TextFlagNoSuggestions | eInputCaps; break;
    case WalletFieldType.EMAIL     : eInputType = InputTypes.ClassText | InputTypes.TextVariationEmailAddress; break;
    case WalletFieldType.MULTILINE : eInputType = InputTypes.ClassText | InputTypes.TextFlagMultiLine | eInputCaps; break;
    }

    return eInputType;
  }

  /// <summary>
  /// A charset set on the field wins. Without one, NUMBER, MONEY and CODE get default sets, with
  /// MONEY also allowing a period and a comma, and every other type returns null.
  /// </summary>
  private static String _GetCharset(WalletSchemaField aField) {
    String sCharset = aField.Charset;
    if (sCharset == null) {
      switch (aField.Type) {
      case WalletFieldType.NUMBER: sCharset = "0123456789"; break;
      case WalletFieldType.MONEY: sCharset = ".,0123456789"; break;
      case WalletFieldType.CODE : 
        sCharset = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_";
        break;
      }
    }

    return sCharset;
  }
} // public class RecordFragment : FormFragment

} // namespace Quatetec.BotWallet
