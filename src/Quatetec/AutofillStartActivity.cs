/*
 * Runs as the Android autofill authentication screen, launched through the IntentSender from
 * GetAuthIntentSenderForResponse, which carries a query string and, optionally, the assist
 * structure. On start it either goes straight to entry selection when the keychain is already
 * open, or selects the default wallet so it can be unlocked first. RespondToAutofill parses the
 * assist structure and builds a username, email and password hint map for one chosen entry or for
 * every filtered match, then stores a Dataset in a reply intent. Finish returns that reply as Ok
 * when it exists and as Canceled otherwise, so OnCancelAutofill clears it before finishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.OS;
using Android.Service.Autofill;
using Android.Support.V7.App;
using Android.Util;
using Android.Views.Autofill;
using Quatetec.AutofillService;
using Quatetec.AutofillService.Model;
using Quatetec.Encryption.Keychain;
using Quatetec.Util;
using AlertDialog = Android.App.AlertDialog;


namespace Quatetec
{
  [Activity]
  class AutofillStartActivity : StartActivity
  {
        private const string LOGTAG = "QUATETECDBG_AutofillStartActivity";

        /// <summary>
        /// Intent extra key for the raw search text; GetAuthIntentSenderForResponse writes it and
        /// OnStart reads it back.
        /// </summary>
        public static string ExtraQueryString = "QUATETEC_EXTRA_QUERY_STRING";

        /// <summary>
        /// Raw query from the launching intent, kept unprepared so _CreateFragment can run
        /// PrepareFilter on it both strictly and sloppily.
        /// </summary>
        private string m_sFilter = "";

        /// <summary>
        /// Stays null until RespondToAutofill runs; Finish uses whether it is null to choose
        /// between Ok and Canceled.
        /// </summary>
        private Intent mReplyIntent;

        protected override void OnStart()
        {
            base.OnStart();

            // Read again on every start, so a new launch intent replaces the filter from the
            // previous one.
            m_sFilter = Intent.GetStringExtra(ExtraQueryString);

            // if we are used as a standard autofill provider, just present our list on any get even if no
            // database has been loaded yet.

            // use the default keychain name

             if (MainBase.IsKeychainOpen() )
            {
                // for now just jump into the autofill state
                _SetState(StartActivityState.AutofillSelect);
            }
            else
            {
                // Only reached while the keychain is closed, so the default keychain's wallet is
                // looked up for unlocking before any entries can be listed.
                KeychainHelper helper = new KeychainHelper();
                string sName = helper.GetDefaultKeychainName();


                // If no wallet matches the default name, nothing is selected here.
                WalletInfo WalletInfo = MainBase.WalletManager.FindWalletByName(sName, true);

                // quick select the main wallet - this will skip to the password entry
                if( WalletInfo != null )
                {
                    Select(WalletInfo);
                }
            }
        }

        /// <summary>
        /// The base class gets the first chance to build a fragment for the state; only when it
        /// returns null does the AutofillSelect state build the selection list here, and any other
        /// state yields null.
        /// </summary>
        internal override Quatetec.BotUtil.BotFragment _CreateFragment(StartActivityState nState)
        {
            Quatetec.BotUtil.BotFragment frag = base._CreateFragment(nState);
            if (frag != null)
                return frag;

            if (nState == StartActivityState.AutofillSelect)
            {
                // filter once without sloppy
                string sFilter = PrepareFilter( m_sFilter );

                // The strict filter is searched only to decide which filter the fragment receives;
                // the fragment gets the filter string, not this result list.
                List<GenericEntry> lFind = MainBase.KeychainInfo.Keychain
                    .GetEntriesFiltered(GenericEntry.EntryType.UserPassAccount, "", sFilter, true);

                // if not found, another try, with switces
                if (lFind.Count == 0)
                    sFilter = PrepareFilter(m_sFilter, true);


                // Example: a query of "com.bank.app" becomes "bank.app" strictly; if that matches
                // nothing, the sloppy "bank" is handed to the fragment instead.
                frag =  new StartActivityAutofillSelectFragment(this,
                 MainBase.KeychainInfo.Keychain,
                 sFilter );
            }

            return frag;
        }

        /// <summary>
        /// A null entry means all entries matching the filter derived from the structure are
        /// searched; a given entry is used on its own. On success this method does not finish the
        /// activity, so the reply is only delivered when Finish runs.
        /// </summary>
        public void RespondToAutofill( GenericEntry entry = null)
        {
            Intent intent = Intent;
            AssistStructure structure = (AssistStructure)intent.GetParcelableExtra(AutofillManager.ExtraAssistStructure);


            StructureParser structureParser = new StructureParser(
                    ApplicationContext, structure);

            // Without an assist structure no field ids are known, so the request ends as Canceled
            // and mReplyIntent stays null.
            if (structure == null)
            {
                // Nothing to do...
                SetResult(Result.Canceled);
                Finish();
                return;
            }


            // get the fields based on focus id
            structureParser.ParseForFill();

            // get our available result choices
            AutofillFieldMetadataCollection autofillFields = structureParser.GetAutofillFields();

            // A fresh reply intent makes Finish report Ok even when neither branch below manages
            // to attach a dataset.
            mReplyIntent = new Intent();


            // A null collection (keychain closed, or no entry helps with the focused fields) sets no
            // dataset.
            if (entry == null)
            {
                // Only the first collection enumerated from the dictionary becomes the dataset;
                // any other matching entries are dropped here.
                Dictionary<string, FilledAutofillFieldCollection> vFilled = GetFilledAutofillFieldCollection(this,
                        autofillFields.GetFocusedHints(), autofillFields.GetAllHints(),
                            structureParser.Filter);
                if (vFilled != null)
                    SetDatasetIntent(
                        AutofillHelper.NewDataset(this,
                        autofillFields, vFilled.Values.First(), false // all cursed online banking apps hate this option
                    ));
            }
            else
            {
                // The single-entry overload also returns null when the entry does not cover the
                // focused fields.
                Dictionary<string, FilledAutofillFieldCollection> vFilled = GetFilledAutofillFieldCollection(
              this,
              autofillFields.GetFocusedHints(),
              autofillFields.GetAllHints(),
              entry);
                if (vFilled != null)
                    SetDatasetIntent(
                        AutofillHelper.NewDataset(this,
                        autofillFields, vFilled.Values.First(), false
                    ));
            }
        }


        private static String PrepareFilter(String sFilter, bool bSloppy = false)
        {
            if (sFilter.StartsWith("www."))
                sFilter = sFilter.Substring(4);

            if (sFilter.EndsWith(".com"))
            {
                sFilter = sFilter.Substring(0, sFilter.Length - 4);
            }

            // for standard android user accounts on bank domains
            if (sFilter.StartsWith("com.") )
            {
                // cut it in any case
                if (!bSloppy)
                    sFilter = sFilter.Substring(4);
                else
                {
                    // cut it...
                    sFilter = sFilter.Substring(4);

                    // and cut after first dot...
                    int nDotPos = sFilter.IndexOf(".");
                    if (nDotPos >= 0)
                        sFilter = sFilter.Substring(0, nDotPos);
                }
            }

            return sFilter;
        }

        /// <summary>
        /// Gives null when the keychain is closed or when no match covers any of the page's hints;
        /// otherwise each matching entry's collection is keyed by its dataset name.
        /// </summary>
        public static Dictionary<string, FilledAutofillFieldCollection> GetFilledAutofillFieldCollection(
            Context context,
            List<string> focusedAutofillHints,
            List<string> allAutofillHints,
            string sFilter = "" )
        {
            bool textValuesCompletelySet = false;
            Dictionary<string, FilledAutofillFieldCollection> filledAutofillFieldCollections = new Dictionary<string, FilledAutofillFieldCollection>();

            if( !MainBase.IsKeychainOpen() )
            {
                // no database open
                return null;
            }

            // The first search uses the strict PrepareFilter form; the sloppy form is only tried
            // when it finds nothing.
            string sFilterSloppy = PrepareFilter(sFilter, false);
            List<GenericEntry> lFind = MainBase.KeychainInfo.Keychain
                .GetEntriesFiltered(GenericEntry.EntryType.UserPassAccount, "", sFilterSloppy, true);


            // if not found, a second try with switces
            if (lFind.Count == 0)
            {
                string sFilterUltraSloppy = PrepareFilter(sFilter, true);
                lFind = MainBase.KeychainInfo.Keychain
                    .GetEntriesFiltered(GenericEntry.EntryType.UserPassAccount, "", sFilterUltraSloppy, true);
            }

            for(int i = 0; i < lFind.Count; i++)
            {
                GenericEntry entry = lFind[i];

                FilledAutofillFieldCollection filledAutofillFieldCollection = GetFieldCollection(allAutofillHints, entry);
                
                if( filledAutofillFieldCollection != null )
                {
                    if (filledAutofillFieldCollection.HelpsWithHints(focusedAutofillHints))
                        textValuesCompletelySet = true;

                    // TryAdd: a second entry of the same title keeps the first.
                    filledAutofillFieldCollections.TryAdd(filledAutofillFieldCollection.GetDatasetName(),
                        filledAutofillFieldCollection);
                }
            }

            // textValuesCompletelySet can only be true after something was added, so in effect any
            // non-empty dictionary is returned.
            if (textValuesCompletelySet || filledAutofillFieldCollections.Count() > 0)
            {
                return filledAutofillFieldCollections;
            }

            return null;
        }

        /// <summary>
        /// Stricter than the filter overload: the one entry must help with the focused hints, not
        /// just with any hint on the page, or null is returned.
        /// </summary>
        public static Dictionary<string, FilledAutofillFieldCollection> GetFilledAutofillFieldCollection(
            Context context,
            List<string> focusedAutofillHints,
            List<string> allAutofillHints,
            GenericEntry entry )
        {
            bool textValuesCompletelySet = false;
            Dictionary<string, FilledAutofillFieldCollection> filledAutofillFieldCollections = new Dictionary<string, FilledAutofillFieldCollection>();

            FilledAutofillFieldCollection filledAutofillFieldCollection = GetFieldCollection(allAutofillHints, entry);

            if (filledAutofillFieldCollection != null)
            {
                if (filledAutofillFieldCollection.HelpsWithHints(focusedAutofillHints))
                    textValuesCompletelySet = true;

                filledAutofillFieldCollections.Add(
                    filledAutofillFieldCollection.GetDatasetName(),
                    filledAutofillFieldCollection);

            }

            if (textValuesCompletelySet )
            {
                return filledAutofillFieldCollections;
            }

            return null;
        }


        static bool IsEmailAddress(string v, bool fSloppy = true)
        {
            if (!fSloppy)
            {

                throw new NotImplementedException();
            }


            if (v.IndexOf("@") == -1)
            {
                return false;
            }


            int nLastDot = v.LastIndexOf(".");
            if (nLastDot == -1)
            {
                return false;
            }

            string sTLD = v.Substring(nLastDot + 1);

            if (sTLD.Length > 3 || sTLD.Length < 2)
                return false;

            return true;
        }


        /// <summary>
        /// Builds the hint map for one entry and returns it only when at least one of the page's
        /// hints is served, otherwise null.
        /// </summary>
        private static FilledAutofillFieldCollection GetFieldCollection(List<string> allAutofillHints, GenericEntry entry)
        {
            Dictionary<string, FilledAutofillField> hintMap = new Dictionary<string, FilledAutofillField>();

            // Missing data gives an empty string, so "username" and "password" are always present
            // in the map, possibly empty.
            string sUserName = entry.GetData("username","");

            // let autofill call this as username 

            FilledAutofillField filledAutofillField = new FilledAutofillField();
            filledAutofillField.SetTextValue( sUserName );
            hintMap["username"] = filledAutofillField;

            // if it looks like an email address, let autofill call him that, too.
            if (IsEmailAddress(sUserName))
            {
                filledAutofillField = new FilledAutofillField();
                filledAutofillField.SetTextValue(sUserName);
                hintMap["emailAddress"] = filledAutofillField;
            }

            filledAutofillField = new FilledAutofillField();
            filledAutofillField.SetTextValue(entry.GetData("password",""));
            hintMap["password"] = filledAutofillField;

            // The entry title becomes the dataset name, so two entries with the same title share a
            // key in the caller's dictionary.
            FilledAutofillFieldCollection filledAutofillFieldCollection = new FilledAutofillFieldCollection(entry.Title, hintMap);

            if (filledAutofillFieldCollection != null &&
                    filledAutofillFieldCollection.HelpsWithHints(allAutofillHints))
            {
                return filledAutofillFieldCollection;
            }

            return null;
        }

        void SetResponseIntent(FillResponse  fillResponse)
        {
            mReplyIntent.PutExtra(AutofillManager.ExtraAuthenticationResult, fillResponse);
        }

        /// <summary>
        /// Writes under the same extra key as SetResponseIntent, so whichever is called last
        /// replaces the other.
        /// </summary>
        void SetDatasetIntent(Dataset dataset)
        {
            mReplyIntent.PutExtra(AutofillManager.ExtraAuthenticationResult, dataset);
        }


        /// <summary>
        /// Every way out of the activity passes through here, so the result code always matches
        /// whether a reply intent exists.
        /// </summary>
        public override void Finish()
        {
            if( mReplyIntent != null )
            {
                SetResult(Result.Ok, mReplyIntent);
            }
            else
            {
                SetResult(Result.Canceled);
            }

            base.Finish();
        }

        public void OnCancelAutofill()
        {
            // Dropping the reply first makes the Finish override report Canceled.
            mReplyIntent = null;
            this.Finish();
        }


    /// <summary>
    /// Request code 0 together with CancelCurrent means each call cancels the previously issued
    /// pending intent for this activity and replaces it with one carrying the new extras. When no
    /// structure is attached, RespondToAutofill ends as Canceled.
    /// </summary>
    public static IntentSender GetAuthIntentSenderForResponse(
        Context context, String sQuery = "", AssistStructure structure = null)
    {
    Intent intent = new Intent(context, typeof(AutofillStartActivity));
        intent.PutExtra(ExtraQueryString, sQuery );

            if (structure != null)
            {
                intent.PutExtra(AutofillManager.ExtraAssistStructure, structure);
            }
        return PendingIntent.GetActivity(context.ApplicationContext,
            0, intent, AddMutabilityFlag(PendingIntentFlags.CancelCurrent))
            .IntentSender;
    }

        // see https://stackoverflow.com/questions/31844112/what-is-the-correct-way-to-handle-pendingintent-on-android-11
        public static PendingIntentFlags AddMutabilityFlag(PendingIntentFlags flags)
        {
            // From Android 12 (S) on, a pending intent must declare whether it is mutable; Mutable
            // lets extras be filled in when it is sent. Example: CancelCurrent becomes
            // CancelCurrent | Mutable on S and newer and is left as it is before S.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
            {
                return flags | PendingIntentFlags.Mutable;
            }
            else
            {
                return flags;
            }
        }


    }
}
