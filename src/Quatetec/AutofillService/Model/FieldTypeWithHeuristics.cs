/*
 * Bundles a field type with the autofill hints and resource-id heuristics that identify it. The
 * getters return the same public lists, so changes made through either path are shared.
 */
using System.Collections.Generic;

namespace Quatetec.AutofillService.Model
{
    public class FieldTypeWithHeuristics
    {
        public FieldType fieldType;
        public List<AutofillHint> autofillHints;
        public List<ResourceIdHeuristic> resourceIdHeuristics;

        public FieldType getFieldType()
        {
            return fieldType;
        }

        public List<AutofillHint> getAutofillHints()
        {
            return autofillHints;
        }

        public List<ResourceIdHeuristic> getResourceIdHeuristics()
        {
            return resourceIdHeuristics;
        }
    }
}
