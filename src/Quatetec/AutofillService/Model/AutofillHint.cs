/*
 * Pairs an autofill hint string with the name of the field type it maps to; both public fields
 * stay writable after construction.
 */
using Android.Support.Annotation;

namespace Quatetec.AutofillService.Model
{
    /**
	 * Autofill hint and the field type name
	 */
    public class AutofillHint
    {
        [NonNull]
        public string mAutofillHint;
        [NonNull]
        public string mFieldTypeName;

        public AutofillHint([NonNull]string autofillHint, [NonNull] string fieldTypeName)
        {
            this.mAutofillHint = autofillHint;
            this.mFieldTypeName = fieldTypeName;
        }
    }
}
