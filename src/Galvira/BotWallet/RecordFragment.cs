/*
 * Builds an edit form for one wallet record or text note within the FormFragment framework.
 * OnFormCreate picks the object to edit, following a link to its non-folder target, then sets the
 * icon and title. It then adds a name box, one control per visible field of the folder's schema,
 * and a notes box. Each schema control is tagged with its column name, so OnFormFillIn copies
 * object values into controls by tag and OnFormReadOut copies them back. After writing, read-out
 * adds the object to the main state when the activity action is insert, then starts a keychain
 * merge. Password fields get a button that opens a password generator form and writes its result
 * back into the field.
 */
using System;
using System.Collections.Generic;

using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Content;

using Galvira.BotUtil;
using Galvira.Forms;
using Galvira.BranoRel.Model;
using Galvira.Util;

namespace Galvira.BotWallet
{
    public class RecordFragment : FormFragment
    {
        /// <summary>
        /// Holds a schema field in a Java.Lang.Object; each password button's click handler passes
        /// its own instance to _Button_Click, which hands the field to the generator.
        /// </summary>
        class FieldObject : Java.Lang.Object
        {
            public WalletSchemaField Field;
            public FieldObject(WalletSchemaField aField)
            {
                Field = aField;
            }
        }

        private MainState m_aMainState;
        /// <summary>
        /// Object being edited. After OnFormCreate this is the link target instead of the link when
        /// the current object is a link to an existing non-folder object, so fill-in and read-out
        /// both work on the target.
        /// </summary>
        private WalletObject m_aObject;

        private ImageView m_aIconImageView;
        private TextView m_aTitleTextView;
        /// <summary>
        /// No tag is set on this controller here; its text is read and written directly rather than
        /// through the tag loops in fill-in and read-out.
        /// </summary>
        private FormItemTextController m_aNameTextController;
        private FormItemTextController m_aNotesTextController;

        /// <summary>
        /// The layout supplies the imgIcon image view and the platform Title text view that
        /// OnFormCreate looks up.
        /// </summary>
        public RecordFragment() : base(Resource.Layout.FragmentFormWithImageView)
        {
        }

        protected override void OnFormCreate(LayoutInflater aLayoutInflater, View aFragmentView, ViewGroup aFormLayout)
        {
            m_aMainState = Main.MainState;
            m_aObject = m_aMainState.CurrentObject;
            // A link is replaced by its target only when the target is non-null and not a folder
            // type; otherwise the link object itself is edited.
            if (m_aObject.ObjectType == WalletObjectType.Link)
            {
                WalletLinkObject aLink = (WalletLinkObject)m_aObject;
                IWalletObject aLinkedObject = aLink.LinkTarget;
                if ((aLinkedObject != null) && !WalletModel.IsFolderObjectType(aLinkedObject.ObjectType))
                {
                    m_aObject = (WalletObject)aLinkedObject;
                }
            }

            m_aIconImageView = (ImageView)aFragmentView.FindViewById(Resource.Id.imgIcon);
            m_aTitleTextView = (TextView)aFragmentView.FindViewById(Android.Resource.Id.Title);

            m_aIconImageView.SetImageResource(MainState.GetIconResourceId(m_aObject));

            // TextNote gets its own title, and Record and every other type fall back to the record
            // title; when the folder has a schema, its name overwrites this title further down.
            string sTitle;
            switch (m_aObject.ObjectType)
            {
                case WalletObjectType.TextNote:
                    sTitle = GetString(Resource.String.form_title_text_note);
                    break;
                case WalletObjectType.Record:
                default:
                    sTitle = GetString(Resource.String.form_title_record);
                    break;
            }
            m_aTitleTextView.Text = sTitle;

            // The name box always comes first, is mandatory and is limited to 256 characters,
            // whatever the schema says.
            FormAddLabel(Resource.String.form_label_name, VMARGIN_LABELDEFAULT);
            m_aNameTextController = FormAddEditText(InputTypes.ClassText, false);
            m_aNameTextController.Mandatory = true;
            m_aNameTextController.MaxLength = 256;

            // The schema comes from the folder of the object chosen above; with no schema the form
            // holds only the name and notes boxes.
            WalletSchema aSchema = m_aObject.Folder.GetSchema();
            if (aSchema != null)
            {
                m_aTitleTextView.Text = aSchema.Name;
                foreach (WalletSchemaField aField in aSchema.Fields)
                {
                    // Hidden fields get no control and no tag, so their values are neither shown
                    // nor written back on read-out.
                    if (aField.Visible)
                    {
                        WalletFieldType aFieldType = aField.Type;

                        // A SubHeader gets a heading instead of a label, and since the switch
                        // below has no case for it, it gets no input control.
                        if (aFieldType == WalletFieldType.SubHeader)
                        {
                            FormAddHeading(aField.Caption);
                        }
                        else
                        {
                            FormAddLabel(aField.Caption, VMARGIN_LABELDEFAULT);
                        }

                        switch (aField.Type)
                        {
                            case WalletFieldType.Choice:
                                {
                                    object[] vChoices = aField.Choices;
                                    FormItemSpinnerController aController = FormAddSpinner(vChoices);
                                    // The column-name tag is the key that OnFormFillIn and
                                    // OnFormReadOut use to index the object, for every control
                                    // kind.
                                    aController.Tag = aField.ColName;
                                    aController.Mandatory = aField.Mandatory;
                                    break;
                                }
                            case WalletFieldType.Date:
                                {
                                    FormItemDateController aController = FormAddDatePicker();
                                    aController.Tag = aField.ColName;
                                    aController.Mandatory = aField.Mandatory;
                                    break;
                                }
                            case WalletFieldType.Password:
                                {
                                    // Opens a row for the password edit box and the generator
                                    // button added next; the button is a 48dp square, converted
                                    // for the screen by Bot.ScaleDP.
                                    FormBeginRow(0, Bot.ScaleDP(Activity, 48));

                                    // Edit
                                    FormItemTextController aPwdEditTextCtrl = FormAddEditText(InputTypes.ClassText, false);
                                    // Gets the same tag, mandatory flag, length limits and charset
                                    // as the other text fields, but uses the plain text input
                                    // class instead of _GetInputType.
                                    aPwdEditTextCtrl.Tag = aField.ColName;
                                    aPwdEditTextCtrl.Mandatory = aField.Mandatory;
                                    aPwdEditTextCtrl.MinLength = aField.MinLength;
                                    aPwdEditTextCtrl.MaxLength = aField.MaxLength;
                                    aPwdEditTextCtrl.Charset = _GetCharset(aField);

                                    // Random Generator Button
                                    ImageButton aPwdButton = new ImageButton(Activity);

                                    LinearLayout.LayoutParams aPwdButtonLayout = new LinearLayout.LayoutParams(
                                        Bot.ScaleDP(Activity, 48),
                                        Bot.ScaleDP(Activity, 48));
                                    aPwdButtonLayout.Gravity = GravityFlags.CenterVertical;
                                    aPwdButton.LayoutParameters = aPwdButtonLayout;
                                    aPwdButton.SetImageResource(Resource.Drawable.ic_vpn_key_black_36dp);
                                    aPwdButton.SetScaleType(ImageView.ScaleType.Center);
                                    aPwdButton.SetBackgroundResource(Resource.Drawable.circle_bg);
                                    // Each password field gets its own FieldObject and its own
                                    // captured edit controller, so every button opens the
                                    // generator for its own field and writes into its own box.
                                    FieldObject myField = new FieldObject(aField);
                                    aPwdButton.Click += (a, b) =>
                                    {
                                        _Button_Click(aPwdEditTextCtrl, myField);
                                    };
                                    FormAddView(aPwdButton);
                                    break;
                                }
                            case WalletFieldType.Text:
                            case WalletFieldType.Number:
                            case WalletFieldType.Decimal:
                            case WalletFieldType.Token:
                            case WalletFieldType.Multiline:
                            case WalletFieldType.URL:
                            case WalletFieldType.Phone:
                            case WalletFieldType.EMail:
                                {
                                    // Input type follows the field type and case via
                                    // _GetInputType; the charset follows _GetCharset, which
                                    // supplies defaults for Number, Decimal and Token.
                                    FormItemTextController aController = FormAddEditText(_GetInputType(aField), aField.Type == WalletFieldType.Password);
                                    aController.Tag = aField.ColName;
                                    aController.Mandatory = aField.Mandatory;
                                    aController.MinLength = aField.MinLength;
                                    aController.MaxLength = aField.MaxLength;
                                    aController.Charset = _GetCharset(aField);
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                }
            }

            // Notes come last under a heading, as an optional multi-line box with sentence
            // capitalisation.
            FormAddHeading(Resource.String.form_label_notes);
            m_aNotesTextController = FormAddEditText(InputTypes.ClassText | InputTypes.TextFlagCapSentences | InputTypes.TextFlagMultiLine, false);
        }

        /// <summary>
        /// Linear search of the folder schema by column name; returns null when there is no schema
        /// or no field matches, and the first match wins if names repeat.
        /// </summary>
        private WalletSchemaField _GetFieldByName(string name)
        {
            WalletSchema aSchema = m_aObject.Folder.GetSchema();
            if (aSchema == null) return null;
            foreach (WalletSchemaField aField in aSchema.Fields)
            {
                if (aField.ColName == name)
                {
                    return aField;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a PwdGenFragment seeded with the field's constraints and the current text. When
        /// that form reports OK, its Password replaces the edit box text. The fragment is stored in
        /// the static FormActivity.FormParam before the edit activity is started.
        /// </summary>
        private void _Button_Click(FormItemTextController aPwdEditTextCtrl, FieldObject obj)
        {
            WalletSchemaField aField = obj.Field;
            PwdGenFragment aForm = new PwdGenFragment(false, aField, aPwdEditTextCtrl.Text);
            aForm.FormOKEvent += (aSender, e2) =>
            {
                aPwdEditTextCtrl.Text = aForm.Password;
            };

            FormActivity.FormParam = aForm;
            Intent aIntent = new Intent(Activity, typeof(FormActivity));
            aIntent.SetAction(Intent.ActionEdit);
            Activity.StartActivityForResult(aIntent, 0);
        }

        /// <summary>
        /// The name is shown through Txt.GetFavTitle rather than as stored. Every controller with a
        /// non-null tag receives the object's value for that column.
        /// </summary>
        protected override void OnFormFillIn(List<FormItemController> vFormItems)
        {
            m_aNameTextController.Text = Txt.GetFavTitle(m_aObject.Name, Activity);
            m_aNotesTextController.Text = m_aObject.Notes;

            foreach (FormItemController aFormItem in vFormItems)
            {
                string sField = (string)aFormItem.Tag;
                if (sField != null)
                {
                    aFormItem.Text = m_aObject[sField];
                }
            }

        }

        /// <summary>
        /// Always merges keychain files through the wallet manager, and also starts the cloud merge
        /// of keychain entries only when the manager reports that a cloud sync is needed.
        /// </summary>
        protected void StartMerge()
        {
            // Merge the Keychain Entries
            Main.WalletManager.MergeKeychainFiles(Main.KeychainInfo, null);

            if (Main.WalletManager.NeedsCloudSync)
            {
                Main.WalletManager.CloudStartMergeKeychainEntries();
            }
        }

        /// <summary>
        /// Name, notes and every tagged control are written between BeginUpdate and EndUpdate,
        /// grouping them as one update. Only after EndUpdate is a new object added to the main
        /// state, when the action is ActionInsert. The keychain merge then runs after every save,
        /// insert or edit.
        /// </summary>
        protected override void OnFormReadOut(List<FormItemController> vFormItems)
        {
            WalletObject aObject = m_aObject;
            aObject.BeginUpdate();

            aObject.Name = m_aNameTextController.Text;
            aObject.Notes = m_aNotesTextController.Text;

            foreach (FormItemController aFormItem in vFormItems)
            {
                string sField = (string)aFormItem.Tag;
                if (sField != null)
                {
                    aObject[sField] = aFormItem.Text;
                }
            }

            m_aObject.EndUpdate();

            string sAction = Activity.Intent.Action;
            if (sAction == Intent.ActionInsert)
            {
                m_aMainState.AddObject(m_aObject);
            }

            StartMerge();
        }

        /// <summary>
        /// Combines a capitalisation flag from the field's case only for Text, Token and Multiline.
        /// Example: a Token field with TitleCase gives ClassText | TextFlagNoSuggestions |
        /// TextFlagCapWords. Types with no case here, such as Choice, Date or SubHeader, give 0.
        /// </summary>
        private static InputTypes _GetInputType(WalletSchemaField aField)
        {
            InputTypes iCase = 0;
            switch (aField.Case)
            {
                case WalletFieldCase.UpperCase:
                    iCase = InputTypes.TextFlagCapCharacters;
                    break;
                case WalletFieldCase.TitleCase:
                    iCase = InputTypes.TextFlagCapWords;
                    break;
                case WalletFieldCase.SentenceCase:
                    iCase = InputTypes.TextFlagCapSentences;
                    break;
            }

            InputTypes iType = 0;
            switch (aField.Type)
            {
                case WalletFieldType.Text:
                    iType = InputTypes.ClassText | iCase; break;
                case WalletFieldType.Decimal:
                    iType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                    break;
                case WalletFieldType.EMail:
                    iType = InputTypes.ClassText | InputTypes.TextVariationEmailAddress;
                    break;
                case WalletFieldType.Number:
                    iType = InputTypes.ClassNumber;
                    break;
                case WalletFieldType.Password:
                    iType = InputTypes.ClassText | InputTypes.TextVariationPassword;
                    break;
                case WalletFieldType.Phone:
                    iType = InputTypes.ClassPhone;
                    break;
                case WalletFieldType.Token:
                    iType = InputTypes.ClassText | InputTypes.TextFlagNoSuggestions | iCase;
                    break;
                case WalletFieldType.URL:
                    iType = InputTypes.ClassText | InputTypes.TextVariationUri;
                    break;
                case WalletFieldType.Multiline:
                    iType = InputTypes.ClassText | InputTypes.TextFlagMultiLine | iCase;
                    break;
            }

            return iType;
        }

        /// <summary>
        /// A non-null field charset always wins. When it is null, Number, Decimal and Token get
        /// default allowed characters and every other type keeps null. Decimal accepts both '.' and
        /// ',' as separator.
        /// </summary>
        private static string _GetCharset(WalletSchemaField aField)
        {

            string sCharset = aField.Charset;
            if (sCharset == null)
            {
                switch (aField.Type)
                {
                    case WalletFieldType.Number:
                        sCharset = "0123456789";
                        break;
                    case WalletFieldType.Decimal:
                        sCharset = ".,0123456789";
                        break;
                    case WalletFieldType.Token:
                        sCharset = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_";
                        break;
                }
            }

            return sCharset;
        }
    }
}
