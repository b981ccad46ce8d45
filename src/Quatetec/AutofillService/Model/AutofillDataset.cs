/*
 * Pairs a dataset id with a display name. Both are set only by the constructor, and equality and
 * hashing are by value over both strings.
 */
using Android.Support.Annotation;

namespace Quatetec.AutofillService.Model
{
    /**
	 * Representation of an Autofill dataset.
	 */
    public class AutofillDataset
    {
        [NonNull]
        string mId;
        [NonNull]
        string mDatasetName;

        public AutofillDataset([NonNull] string id, [NonNull] string datasetName)
        {
            this.mId = id;
            this.mDatasetName = datasetName;
        }

        [NonNull]
        public string GetId()
        {
            return mId;
        }

        [NonNull]
        public string GetDatasetName()
        {
            return mDatasetName;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            AutofillDataset autofillDataset = (AutofillDataset)obj;
            // Ids are compared first, and a mismatch stops the check; the constructor does not
            // check its arguments, so a null id or name throws here.
            if (!mId.Equals(autofillDataset.mId))
            {
                return false;
            }
            return mDatasetName.Equals(autofillDataset.mDatasetName);
        }

        public override int GetHashCode()
        {
            int result = mId.GetHashCode();
            // Folds the name into the id hash with a multiplier of 31; for example, id hash 1 and
            // name hash 2 give 31 * 1 + 2 = 33, wrapping on overflow under default unchecked
            // arithmetic.
            result = 31 * result + mDatasetName.GetHashCode();
            return result;
        }
    }
}
