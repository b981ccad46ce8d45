/*
 * Lists the states a start activity can be in, from splash to autofill selection.
 */
namespace Galvira
{
    internal enum StartActivityState
    {
        Splash, List, Login, SetName,
        Create, Rename, Error, About,
        LoginChangePassword, ChangePassword,
        WaitForUpload, AutofillSelect,
    }
}
