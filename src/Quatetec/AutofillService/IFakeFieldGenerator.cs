/*
 * Declares a single-method contract that turns an integer seed into a Model.FilledAutofillField.
 * Callers can obtain generated field values without knowing the generator's concrete type.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Hardware.Fingerprints;
using Android.Locations;
using Android.OS;
using Android.Preferences;
using Android.Provider;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Text;
using Android.Text.Format;
using Android.Text.Method;
using Android.Text.Util;
using Android.Util;
using Android.Views;
using Android.Views.Accessibility;
using Android.Webkit;
using Android.Widget;

namespace Quatetec.AutofillService
{
    public interface IFakeFieldGenerator
    {
        Model.FilledAutofillField Generate(int seed);
    }
}
