namespace Quatetec.AutofillService
{
    /// <summary>The value one view of a form is filled with.</summary>
    public class FilledAutofillField
    {
        string m_sTextValue;

        public void SetTextValue(string sTextValue)
        {
            m_sTextValue = sTextValue;
        }

        public string GetTextValue()
        {
            return m_sTextValue;
        }

        public bool IsNull()
        {
            return m_sTextValue == null;
        }
    }
}
