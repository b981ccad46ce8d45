using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.OS;
using Android.Service.Autofill;
using Android.Widget;
using Galvira;

namespace Quatetec.AutofillService
{
    /// <summary>
    /// The app's autofill service: a login form of another app or site is answered with a response
    /// locked behind AutofillStartActivity, which opens the keychain, lets the user pick an entry and
    /// hands back its username and password.
    /// </summary>
    [Service(Name = "quatetec.autofillservice.QuatetecAutofillService", Label = "@string/app_name", Permission = "android.permission.BIND_AUTOFILL_SERVICE")]
    [IntentFilter(new[] { Android.Service.Autofill.AutofillService.ServiceInterface })]
    public class QuatetecAutofillService : Android.Service.Autofill.AutofillService
    {
        public override void OnFillRequest(FillRequest aRequest, CancellationSignal aCancellationSignal, FillCallback aCallback)
        {
            AssistStructure aStructure = aRequest.FillContexts[aRequest.FillContexts.Count - 1].Structure;
            var aParser = new StructureParser(ApplicationContext, aStructure);
            aParser.ParseForFill();
            AutofillFieldMetadataCollection aAutofillFields = aParser.GetAutofillFields();
            if (aAutofillFields.GetAutofillIds().Count == 0)
            {
                aCallback.OnSuccess(null);
                return;
            }

            RemoteViews aPresentation = AutofillHelper.NewRemoteViews(PackageName, GetString(Resource.String.app_name));
            IntentSender aAuthentication = AutofillStartActivity.GetAuthIntentSenderForResponse(this, aParser.Filter);
            FillResponse aResponse = new FillResponse.Builder()
                .SetAuthentication(aAutofillFields.GetAutofillIds().ToArray(), aAuthentication, aPresentation)
                .Build();
            aCallback.OnSuccess(aResponse);
        }

        /// <summary>The responses carry no SaveInfo, so the framework never asks to save.</summary>
        public override void OnSaveRequest(SaveRequest aRequest, SaveCallback aCallback)
        {
            aCallback.OnFailure(GetString(Resource.String.app_name) + ": saving is not offered");
        }
    }
}
