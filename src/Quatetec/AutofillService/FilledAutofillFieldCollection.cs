using System.Collections.Generic;
using Android.Service.Autofill;
using Android.Views.Autofill;
using Android.Widget;

namespace Quatetec.AutofillService
{
    /// <summary>One dataset: the values of one keychain entry, by autofill hint.</summary>
    public class FilledAutofillFieldCollection
    {
        readonly string m_sDatasetName;
        readonly Dictionary<string, FilledAutofillField> m_vHintMap;

        public FilledAutofillFieldCollection(string sDatasetName, Dictionary<string, FilledAutofillField> vHintMap)
        {
            m_sDatasetName = sDatasetName;
            m_vHintMap = vHintMap;
        }

        public string GetDatasetName()
        {
            return m_sDatasetName;
        }

        /// <summary>True when a value is held for at least one of the hints.</summary>
        public bool HelpsWithHints(List<string> vHints)
        {
            foreach (string sHint in vHints)
            {
                if (m_vHintMap.TryGetValue(sHint, out FilledAutofillField aField) && !aField.IsNull())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Puts the values into the dataset for every view of the form whose hint has one; false when none has.</summary>
        public bool ApplyToFields(AutofillFieldMetadataCollection aFields, Dataset.Builder aDatasetBuilder, RemoteViews aPresentation)
        {
            bool fValueSet = false;
            foreach (string sHint in aFields.GetAllHints())
            {
                if (!m_vHintMap.TryGetValue(sHint, out FilledAutofillField aFilledField) || aFilledField.IsNull())
                {
                    continue;
                }
                foreach (AutofillFieldMetadata aField in aFields.GetFieldsForHint(sHint))
                {
                    aDatasetBuilder.SetValue(aField.AutofillId, AutofillValue.ForText(aFilledField.GetTextValue()), aPresentation);
                    fValueSet = true;
                }
            }
            return fValueSet;
        }
    }
}
