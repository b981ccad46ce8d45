using System.Collections.Generic;
using Android.Content;
using Android.Service.Autofill;
using Android.Widget;

namespace Quatetec.AutofillService
{
    /// <summary>Builds the autofill framework's answers (FillResponse, Dataset) from keychain entries.</summary>
    public static class AutofillHelper
    {
        /// <summary>
        /// A response with one dataset per entry that fills a view of the form; null when none does.
        /// fDatasetAuth (each dataset behind its own unlock) is not offered and is ignored: the service
        /// already locks the whole response behind AutofillStartActivity.
        /// </summary>
        public static FillResponse NewResponse(Context aContext, bool fDatasetAuth, AutofillFieldMetadataCollection aAutofillFields,
            Dictionary<string, FilledAutofillFieldCollection> vClientFormDataMap)
        {
            if (vClientFormDataMap == null)
            {
                return null;
            }
            var aResponseBuilder = new FillResponse.Builder();
            bool fDatasetAdded = false;
            foreach (FilledAutofillFieldCollection aFilledFields in vClientFormDataMap.Values)
            {
                Dataset aDataset = NewDataset(aContext, aAutofillFields, aFilledFields);
                if (aDataset != null)
                {
                    aResponseBuilder.AddDataset(aDataset);
                    fDatasetAdded = true;
                }
            }
            return fDatasetAdded ? aResponseBuilder.Build() : null;
        }

        /// <summary>The dataset of one entry, shown by its name; null when it fills no view of the form.</summary>
        public static Dataset NewDataset(Context aContext, AutofillFieldMetadataCollection aAutofillFields, FilledAutofillFieldCollection aFilledFields)
        {
            var aDatasetBuilder = new Dataset.Builder();
            RemoteViews aPresentation = NewRemoteViews(aContext.PackageName, aFilledFields.GetDatasetName());
            return aFilledFields.ApplyToFields(aAutofillFields, aDatasetBuilder, aPresentation) ? aDatasetBuilder.Build() : null;
        }

        /// <summary>The one-line view the autofill list shows for a dataset or for the unlock prompt.</summary>
        public static RemoteViews NewRemoteViews(string sPackageName, string sText)
        {
            var aPresentation = new RemoteViews(sPackageName, Android.Resource.Layout.SimpleListItem1);
            aPresentation.SetTextViewText(Android.Resource.Id.Text1, sText);
            return aPresentation;
        }
    }
}
