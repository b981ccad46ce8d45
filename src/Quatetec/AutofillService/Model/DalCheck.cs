/*
 * Java-interoperable result holder, defaulting to not linked with no age or debug text.
 */
namespace Quatetec.AutofillService.Model
{
    public class DalCheck : Java.Lang.Object
    {
        public bool linked = false;
        public string maxAge = null;
        public string debugString = null;
    }
}
