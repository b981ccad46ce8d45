// Stand-in for the smaller parts of Mono.Android (Android.Text, .Graphics, .Util, .Net, .OS, .Runtime, Android.Manifest,
// marker namespaces the code imports), the Android Support libraries (marker namespaces),
// Microsoft.AppCenter (Start, Analytics, Crashes.TrackError -> the device log) and Xamarin.Auth (namespace marker).
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidHost;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, MaskVariation = 0xff0,
        TextVariationUri = 0x10, TextVariationEmailAddress = 0x20, TextVariationPassword = 0x80, TextVariationVisiblePassword = 0x90,
        NumberFlagDecimal = 0x2000,
        TextFlagCapCharacters = 0x1000, TextFlagCapWords = 0x2000, TextFlagCapSentences = 0x4000, TextFlagMultiLine = 0x20000,
        TextFlagNoSuggestions = 0x80000
    }

    public class TextChangedEventArgs : EventArgs { }

    public class AfterTextChangedEventArgs : EventArgs { }

    /// <summary>The old text-only clipboard; its text is AndroidHost.Device.Clipboard.</summary>
    public class ClipboardManager : Java.Lang.Object
    {
        public string Text { get => Device.Clipboard; set => Device.Clipboard = value; }
    }
}

namespace Android.Text.Method
{
    public interface ITransformationMethod { }

    public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
    }
}


namespace Android.Graphics
{
    public struct Color
    {
        readonly int m_argb;
        public Color(int argb) { m_argb = argb; }
        public int ToArgb() => m_argb;
        public override string ToString() => "#" + ((uint)m_argb).ToString("X8");
        public static Color White => new Color(unchecked((int)0xffffffff));
        public static Color Black => new Color(unchecked((int)0xff000000));
        public static Color Transparent => new Color(0);
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1 }

    public class Typeface : Java.Lang.Object
    {
        Typeface() { }
        public static Typeface Default { get; } = new Typeface();
        public static Typeface Monospace { get; } = new Typeface();
        public static Typeface SansSerif { get; } = new Typeface();
    }

    public class Bitmap : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
    /// <summary>A drawable resource, known by name only (nothing is drawn).</summary>
    public class Drawable : Java.Lang.Object
    {
        public Drawable(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Android.Util
{
    /// <summary>android.util.Log: every entry goes to AndroidHost.Device.Log as "E/tag: message".</summary>
    public static class Log
    {
        /// <summary>
        /// Always returns 0, while android.util.Log returns the number of bytes written.
        /// </summary>
        internal static int Write(string level, string tag, string msg) { lock (Device.Log) Device.Log.Add(level + "/" + tag + ": " + msg); return 0; }
        public static int Error(string tag, string msg) => Write("E", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
    }

    public enum DisplayMetricsDensity { Low = 120, Medium = 160, Tv = 213, High = 240, Xhigh = 320, Xxhigh = 480 }

    /// <summary>A 1080x1920 phone at 420 dpi (density 2.625), as the emulator's default device.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// These are fixed defaults in this stub. Android fills DisplayMetrics from the actual
        /// display.
        /// </summary>
        public float Density { get; set; } = 2.625f;
        public DisplayMetricsDensity DensityDpi { get; set; } = (DisplayMetricsDensity)420;
        public float ScaledDensity { get; set; } = 2.625f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
    }
}

namespace Android.Net
{
    /// <summary>The network; it is there while AndroidHost.Device.NetworkAvailable is true.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Device.NetworkAvailable ? new NetworkInfo() : null;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsAvailable => Device.NetworkAvailable;
    }

    public class Uri : Java.Lang.Object
    {
        readonly string m_s;
        Uri(string s) { m_s = s; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => m_s;
    }
}

namespace Android.OS
{
    public interface IParcelable { }
    public interface IBinder { }

    public class Bundle : Java.Lang.Object { }

    public class Handler : Java.Lang.Object { }

    public enum BuildVersionCodes { Honeycomb = 11, R = 30 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>Android 11 (API 30).</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted", MediaUnmounted = "unmounted";
        public static string ExternalStorageState => Device.StorageMounted ? MediaMounted : MediaUnmounted;
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>Nothing to do: the generated Resource class already holds aapt's values.</summary>
        public static void UpdateIdValues() { }
    }
}

// Namespaces the code imports and uses nothing from.
namespace Android.Provider { internal static class NamespaceMarker { } }
namespace Android.Systems { internal static class NamespaceMarker { } }
namespace Android.Annotation { internal static class NamespaceMarker { } }
namespace Android.Views.Animations { internal static class NamespaceMarker { } }
namespace Android.Hardware.Fingerprints { internal static class NamespaceMarker { } }
namespace Android.Support.V4.App { internal static class NamespaceMarker { } }
namespace Android.Support.V4.Content { internal static class NamespaceMarker { } }
namespace Android.Support.V7.App { internal static class NamespaceMarker { } }
namespace Android.Support.Annotations { internal static class NamespaceMarker { } }
namespace Xamarin.Auth { internal static class NamespaceMarker { } }

namespace Microsoft.AppCenter
{
    /// <summary>App Center: Start records the services it was started with in the device log.</summary>
    public static class AppCenter
    {
        /// <summary>
        /// appSecret is ignored and nothing is sent. The real SDK starts the given services and
        /// reports to App Center under that secret. Here the only effect is a log entry reading
        /// AppCenter/Start: followed by the service names.
        /// </summary>
        public static void Start(string appSecret, params Type[] services) =>
            Android.Util.Log.Write("AppCenter", "Start", string.Join(", ", services.Select(s => s.Name)));
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics { }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        /// <summary>Writes the error (and its properties) to the device log.</summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params object[] attachments)
        {
            string props = properties == null ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            Android.Util.Log.Write("AppCenter", "Crashes", exception.GetType().Name + ": " + exception.Message + props);
        }
    }
}
