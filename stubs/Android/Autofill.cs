// Stand-in for Mono.Android's autofill types (Android.App.Assist, Android.Service.Autofill, Android.Views.Autofill):
// type level only for now (the autofill service helper extends this file).
using Android.OS;

namespace Android.App.Assist
{
    public partial class AssistStructure : Java.Lang.Object, IParcelable { }
}

namespace Android.Service.Autofill
{
    public sealed partial class Dataset : Java.Lang.Object, IParcelable { }
    public sealed partial class FillResponse : Java.Lang.Object, IParcelable { }
}

namespace Android.Views.Autofill
{
    public sealed class AutofillManager : Java.Lang.Object
    {
        public const string ExtraAssistStructure = "android.view.autofill.extra.ASSIST_STRUCTURE";
        public const string ExtraAuthenticationResult = "android.view.autofill.extra.AUTHENTICATION_RESULT";
    }
}
