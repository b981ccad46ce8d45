/*
 * Indexes a form's fields as they are added. Each field's id is kept in the order of adding, and
 * each of its hints maps to the list of fields that carry it. Each hint is recorded once, in order
 * of first appearance, and the hints of focused fields are also collected separately. The getters
 * return the live internal lists, so callers see later additions and share any changes they make.
 */
using System.Collections.Generic;
using Android.Views.Autofill;

namespace Quatetec.AutofillService
{
    /// <summary>The fillable views of a form, by autofill hint.</summary>
    public class AutofillFieldMetadataCollection
    {
        readonly List<AutofillId> m_vAutofillIds = new List<AutofillId>();
        readonly Dictionary<string, List<AutofillFieldMetadata>> m_vFieldsByHint = new Dictionary<string, List<AutofillFieldMetadata>>();
        readonly List<string> m_vAllHints = new List<string>();
        readonly List<string> m_vFocusedHints = new List<string>();

        public void Add(AutofillFieldMetadata aField)
        {
            // The id is recorded even for a field with no hints, which then appears under no hint.
            m_vAutofillIds.Add(aField.AutofillId);
            foreach (string sHint in aField.AutofillHints)
            {
                if (!m_vFieldsByHint.TryGetValue(sHint, out List<AutofillFieldMetadata> vFields))
                {
                    m_vFieldsByHint[sHint] = vFields = new List<AutofillFieldMetadata>();
                    m_vAllHints.Add(sHint);
                }
                vFields.Add(aField);
                // The Contains check keeps a hint listed once when several focused fields share
                // it.
                if (aField.IsFocused && !m_vFocusedHints.Contains(sHint))
                {
                    m_vFocusedHints.Add(sHint);
                }
            }
        }

        public List<AutofillId> GetAutofillIds()
        {
            return m_vAutofillIds;
        }

        /// <summary>The views with the hint; empty when none has it.</summary>
        public List<AutofillFieldMetadata> GetFieldsForHint(string sHint)
        {
            // The fallback is a new list on every call, so adding to it never changes the
            // collection.
            return m_vFieldsByHint.TryGetValue(sHint, out List<AutofillFieldMetadata> vFields) ? vFields : new List<AutofillFieldMetadata>();
        }

        /// <summary>The hints of the view that has the focus.</summary>
        public List<string> GetFocusedHints()
        {
            return m_vFocusedHints;
        }

        public List<string> GetAllHints()
        {
            return m_vAllHints;
        }
    }
}
