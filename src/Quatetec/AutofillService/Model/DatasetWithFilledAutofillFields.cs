/*
 * Groups a dataset with the fields filled for it. The field list is created lazily on the first
 * Add and replaced with a new immutable list on every later Add. Equality and hashing combine both
 * members and accept nulls in either.
 */
using System.Collections.Immutable;

namespace Quatetec.AutofillService.Model
{

    /**
	 * Model class to be used for creating dataset with values.
	 */
    public class DatasetWithFilledAutofillFields
    {
        public AutofillDataset autofillDataset;
        public ImmutableList<FilledAutofillField> filledAutofillFields;

        public void Add(FilledAutofillField filledAutofillField)
        {
            if (filledAutofillFields == null)
            {
                filledAutofillFields = ImmutableList.Create<FilledAutofillField>();
            }
            // ImmutableList.Add returns a new list rather than changing this one, so the result
            // must be reassigned; a reference taken earlier keeps the old contents.
            filledAutofillFields = filledAutofillFields.Add(filledAutofillField);
        }

        public override bool Equals(object o)
        {
            if (this == o)
            {
                return true;
            }
            if (o == null || this.GetType() != o.GetType())
            {
                return false;
            }
            var that = (DatasetWithFilledAutofillFields)o;
            // Two null datasets count as equal, while one null and one set is a mismatch; the same
            // rule applies to the field lists below.
            if (autofillDataset != null ? !autofillDataset.Equals(that.autofillDataset) : that.autofillDataset != null)
            {
                return false;
            }
            return filledAutofillFields != null ? filledAutofillFields.Equals(that.filledAutofillFields) : that.filledAutofillFields == null;
        }

        public override int GetHashCode()
        {
            var result = autofillDataset != null ? autofillDataset.GetHashCode() : 0;
            // Computed as 31 times the dataset hash plus the list hash, with 0 for a null member;
            // a null dataset with a null list gives 0.
            result = 31 * result + (filledAutofillFields != null ? filledAutofillFields.GetHashCode() : 0);
            return result;
        }

    }
}
