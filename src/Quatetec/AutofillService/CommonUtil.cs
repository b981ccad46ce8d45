namespace Quatetec.AutofillService
{
    /// <summary>Intent extras between the autofill service and AutofillStartActivity.</summary>
    public static class CommonUtil
    {
        /// <summary>Boolean: true (the default) asks the activity for a whole FillResponse, false for one Dataset.</summary>
        public const string EXTRA_FOR_RESPONSE = "quatetec.autofill.extra.FOR_RESPONSE";

        /// <summary>String: the name of the dataset asked for when EXTRA_FOR_RESPONSE is false.</summary>
        public const string EXTRA_DATASET_NAME = "quatetec.autofill.extra.DATASET_NAME";
    }
}
