using Android.App.Assist;
using Android.Content;

namespace Quatetec.AutofillService
{
    /// <summary>
    /// Reads the form of an autofill request: the views that carry autofill hints, and what the form
    /// belongs to (its web domain, else the package of the app showing it).
    /// </summary>
    public class StructureParser
    {
        readonly AssistStructure m_aStructure;
        AutofillFieldMetadataCollection m_aAutofillFields;

        /// <summary>The context is not needed to read the structure; the callers pass theirs.</summary>
        public StructureParser(Context aContext, AssistStructure aStructure)
        {
            m_aStructure = aStructure;
        }

        /// <summary>The web domain of the form, else the package name of the app; set by ParseForFill.</summary>
        public string Filter { get; private set; }

        public void ParseForFill()
        {
            m_aAutofillFields = new AutofillFieldMetadataCollection();
            Filter = null;
            for (int i = 0; i < m_aStructure.WindowNodeCount; i++)
            {
                _ParseNode(m_aStructure.GetWindowNodeAt(i).RootViewNode);
            }
            if (string.IsNullOrEmpty(Filter))
            {
                Filter = m_aStructure.ActivityComponent.PackageName;
            }
        }

        public AutofillFieldMetadataCollection GetAutofillFields()
        {
            return m_aAutofillFields;
        }

        void _ParseNode(AssistStructure.ViewNode aNode)
        {
            if (string.IsNullOrEmpty(Filter) && !string.IsNullOrEmpty(aNode.WebDomain))
            {
                Filter = aNode.WebDomain;
            }
            string[] vHints = aNode.GetAutofillHints();
            if (vHints != null && vHints.Length > 0 && aNode.AutofillId != null)
            {
                m_aAutofillFields.Add(new AutofillFieldMetadata(aNode));
            }
            for (int i = 0; i < aNode.ChildCount; i++)
            {
                _ParseNode(aNode.GetChildAt(i));
            }
        }
    }
}
