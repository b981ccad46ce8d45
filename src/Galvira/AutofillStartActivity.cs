/*
 * Runs as the activity behind an autofill authentication IntentSender and answers the autofill
 * request with the user's keychain password entries. GetAuthIntentSenderForResponse stores the
 * query as an extra, and OnStart reads it back as the entry filter. OnStart then either opens the
 * picker state directly or selects the default wallet. RespondToAutofill parses the request's
 * AssistStructure and builds either a whole FillResponse or one Dataset into mReplyIntent. Finish
 * reports Ok or Canceled depending on whether mReplyIntent is set, and OnCancelAutofill clears it.
 * Filtering always tries the strict PrepareFilter form first and falls back to the sloppy form
 * only when that finds nothing.
 */
using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.OS;
using Android.Service.Autofill;
using Android.Widget;
using Android.Views.Autofill;
using Android.Systems;
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Galvira.BotUtil;
using Quatetec.AutofillService;
using static Quatetec.Encryption.Keychain;

namespace Galvira {
	[Activity]
	class AutofillStartActivity : StartActivity {

		private const string LOGTAG = "QUATETECDBG_AutofillStartActivity";

		/// <summary>
		/// Shared key: GetAuthIntentSenderForResponse writes the query under it and OnStart reads
		/// it into m_sFilter.
		/// </summary>
		public static string ExtraQueryString = "QUATETEC_EXTRA_QUERY_STRING";

		private string m_sFilter = "";
		private Intent mReplyIntent;

		protected override void OnStart() {
			base.OnStart();

			// Read before any state change so _CreateFragment can use it when the picker state is
			// entered.
			m_sFilter = this.Intent.GetStringExtra(AutofillStartActivity.ExtraQueryString);

			// An already open keychain skips wallet selection and goes straight to the entry
			// picker.
			if (Main.IsKeychainOpen()) {
				_SetState(StartActivityState.AutofillSelect);
				return;
			}

			var helper = new Quatetec.KeychainHelper();
			var walletName = helper.GetDefaultKeychainName();
			var wallet = Main.WalletManager.FindWalletByName(walletName, true);
			// If no default wallet is found, OnStart does nothing further.
			if (wallet != null) {
				Select(wallet);
			}
		}

		internal override Galvira.BotUtil.BotFragment _CreateFragment(StartActivityState nState) {
			var fragment = base._CreateFragment(nState);
			if (fragment != null) {
				return fragment;
			}

			// Only the picker state is built here; every other state comes from the base class.
			if (nState == StartActivityState.AutofillSelect) {
				var sFilter = PrepareFilter(m_sFilter);
				// This strict query only decides whether the sloppy filter is needed; its results
				// are not passed to the fragment.
				var result = Main.KeychainInfo.Keychain.GetEntriesFiltered(GenericEntry.EntryType.Password, "", sFilter);
				// if it comes back empty, use the sloppy filter
				if (result.Count == 0) {
					sFilter = PrepareFilter(m_sFilter, bSloppy: true);
				}
				fragment = new StartActivityAutofillSelectFragment(this, Main.KeychainInfo.Keychain, sFilter);
			}
			return fragment;
		}

		public void RespondToAutofill(GenericEntry entry = null) {
			var intent = this.Intent;
			// Defaults to true, so a missing extra means a whole FillResponse is returned rather
			// than a single dataset.
			var isResponseRequest = intent.GetBooleanExtra(CommonUtil.EXTRA_FOR_RESPONSE, true);
			// Get the structure from the request
			var structure = (AssistStructure) intent.GetParcelableExtra(AutofillManager.ExtraAssistStructure);
			var parser = new StructureParser(this.ApplicationContext, structure);
			parser.ParseForFill();
			var autofillFields = parser.GetAutofillFields();
			mReplyIntent = new Intent();
			var focusedHints = autofillFields.GetFocusedHints();
			var allHints = autofillFields.GetAllHints();
			// With no chosen entry, candidates come from the keychain filtered by parser.Filter;
			// with an entry, only that entry is offered.
			var fieldCollections = (entry == null) ? GetFilledAutofillFieldCollection(this, focusedHints, allHints, parser.Filter)
												   : GetFilledAutofillFieldCollection(this, focusedHints, allHints, entry);
			if (isResponseRequest) {
				var response = AutofillHelper.NewResponse(this, false, autofillFields, fieldCollections);
				SetResponseIntent(response);
			}
			else {
				var datasetName = intent.GetStringExtra(CommonUtil.EXTRA_DATASET_NAME);
				FilledAutofillFieldCollection fc = null;
				// The dataset is picked by name; a null map or an unknown name leaves fc null, and
				// SetDatasetIntent receives null.
				fieldCollections?.TryGetValue(datasetName, out fc);
				var dataset = (fc == null) ? null : AutofillHelper.NewDataset(this, autofillFields, fc);
				SetDatasetIntent(dataset);
			}
		}

		/// <summary>
		/// ".com" is stripped before the "com." test, so "com.acme.com" becomes "com.acme" and then
		/// strict "acme". For "com.acme.app.mobile", strict gives "acme.app.mobile" and sloppy
		/// gives "acme".
		/// </summary>
		private static string PrepareFilter(string sFilter, bool bSloppy = false) {
			if (sFilter.StartsWith("www.")) {
				sFilter = sFilter.Substring(4);     // get rid of leading www.
			}
			if (sFilter.EndsWith(".com")) {
				sFilter = sFilter.Substring(0, sFilter.Length - 4);     // get rid of trailing .com
			}
			if (sFilter.StartsWith("com.")) {
				if (!bSloppy) {
					sFilter = sFilter.Substring(4);     // get rid of leading com.
				}
				else {
					sFilter = sFilter.Substring(4);     // get rid of leading com.
					var nIndex = sFilter.IndexOf(".");
					if (nIndex >= 0) {
						sFilter = sFilter.Substring(0, nIndex);     // get rid of the rest (e.g. finra from finra.estimator)
					}
				}
			}
			return sFilter;
		}

		public static Dictionary<string, FilledAutofillFieldCollection> GetFilledAutofillFieldCollection(
			Context context, List<string> focusedAutofillHints, List<string> allAutofillHints, string sFilter = "") {

			var fDataAvailable = false;
			var map = new Dictionary<string, FilledAutofillFieldCollection>();

			// A closed keychain gives null, the same result as finding nothing useful.
			if (!Main.IsKeychainOpen()) {
				return null;
			}

			var sFilterPreprocessed = PrepareFilter(sFilter);
			var entries = Main.KeychainInfo.Keychain.GetEntriesFiltered(GenericEntry.EntryType.Password, "", sFilterPreprocessed);
			// if it comes back empty, use the sloppy filter
			if (entries.Count == 0) {
				var sSloppyFilter = PrepareFilter(sFilter, bSloppy: true);
				entries = Main.KeychainInfo.Keychain.GetEntriesFiltered(GenericEntry.EntryType.Password, "", sSloppyFilter);
			}
			foreach (var entry in entries) {
				var fc = GetFieldCollection(allAutofillHints, entry);
				if (fc != null) {
					// The map keeps every entry that matches some hint, but it is returned only if
					// at least one entry helps the focused fields.
					if (fc.HelpsWithHints(focusedAutofillHints)) {
						fDataAvailable = true;
					}
					map.TryAdd(fc.GetDatasetName(), fc);	// a second entry of the same title keeps the first
				}
			}

			if (fDataAvailable) {
				return map;
			}
			return null;
		}

		public static Dictionary<string, FilledAutofillFieldCollection> GetFilledAutofillFieldCollection(
			Context context, List<string> focusedAutofillHints, List<string> allAutofillHints, GenericEntry entry) {

			var fDataAvailable = false;
			var map = new Dictionary<string, FilledAutofillFieldCollection>();

			var fc = GetFieldCollection(allAutofillHints, entry);
			if (fc != null) {
				if (fc.HelpsWithHints(focusedAutofillHints)) {
					fDataAvailable = true;
				}
				map.Add(fc.GetDatasetName(), fc);
			}

			if (fDataAvailable) {
				return map;
			}
			return null;
		}

		private static bool IsEmailAddress(string v, bool fSloppy = true) {
			if (v.IndexOf("@") == -1) {
				return false;
			}
			var nIndex = v.LastIndexOf(".");
			if (nIndex == -1) {
				return false;
			}
			var sRemainder = v.Substring(nIndex + 1);
			if (sRemainder.Length > 3 || sRemainder.Length < 2) {
				return false;
			}
			return true;
		}

		private static FilledAutofillFieldCollection GetFieldCollection(List<string> allAutofillHints, GenericEntry entry) {
			var map = new Dictionary<string, FilledAutofillField>();
			var username = entry.GetData("username", "");
			var field = new FilledAutofillField();
			field.SetTextValue(username);
			// The username is always offered; it is offered again as emailAddress only when it
			// looks like an address.
			map["username"] = field;
			if (IsEmailAddress(username)) {
				field = new FilledAutofillField();
				field.SetTextValue(username);
				map["emailAddress"] = field;
			}
			field = new FilledAutofillField();
			field.SetTextValue(entry.GetData("password", ""));
			map["password"] = field;

			var fc = new FilledAutofillFieldCollection(entry.Title, map);
			// Entries that help none of the structure's hints are dropped, so callers skip them.
			if (fc != null && fc.HelpsWithHints(allAutofillHints)) {
				return fc;
			}
			return null;
		}

		private void SetResponseIntent(FillResponse fillResponse) {
			mReplyIntent.PutExtra(AutofillManager.ExtraAuthenticationResult, fillResponse);
		}

		private void SetDatasetIntent(Dataset dataset) {
			// Uses the same extra as SetResponseIntent, so whichever runs last wins.
			mReplyIntent.PutExtra(AutofillManager.ExtraAuthenticationResult, dataset);
		}

		public override void Finish() {
			// Ok with the reply only after RespondToAutofill has built one; otherwise the request
			// is reported as canceled.
			if (mReplyIntent != null) {
				this.SetResult(Result.Ok, mReplyIntent);
			}
			else {
				this.SetResult(Result.Canceled);
			}
			base.Finish();
		}

		public void OnCancelAutofill() {
			// Clearing the reply makes Finish report Canceled even if a response was already
			// built.
			mReplyIntent = null;
			this.Finish();
		}

		public static IntentSender GetAuthIntentSenderForResponse(Context context, string sQuery = "") {
			var intent = new Intent(context, typeof(AutofillStartActivity));
			intent.PutExtra(AutofillStartActivity.ExtraQueryString, sQuery);
			// CancelCurrent replaces any earlier pending intent for this activity, so the newest
			// query extra is the one delivered.
			return PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.CancelCurrent).IntentSender;
		}

	}

}
