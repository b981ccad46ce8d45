/*
 * Empty class with no members; instances carry only object identity.
 */
namespace Quatetec.AutofillService.Model
{
    public class FakeData
    {
    }
}
