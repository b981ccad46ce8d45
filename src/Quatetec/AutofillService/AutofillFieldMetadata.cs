using Android.App.Assist;
using Android.Views.Autofill;

namespace Quatetec.AutofillService
{
    /// <summary>A view of the form to fill: its autofill id, its autofill hints and whether it has the focus.</summary>
    public class AutofillFieldMetadata
    {
        public AutofillFieldMetadata(AssistStructure.ViewNode aViewNode)
        {
            AutofillId = aViewNode.AutofillId;
            AutofillHints = aViewNode.GetAutofillHints();
            IsFocused = aViewNode.IsFocused;
        }

        public AutofillId AutofillId { get; }

        public string[] AutofillHints { get; }

        public bool IsFocused { get; }
    }
}
