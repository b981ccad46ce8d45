// Stand-in for Mono.Android's Android.Content and Android.Content.PM: Context (services, resources, preferences,
// files in the host's data folder), Intent with extras, broadcast receivers, the clipboard and shared preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Android.Content.PM;
using Android.Content.Res;
using AndroidHost;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity", AlarmService = "alarm", ClipboardService = "clipboard",
            InputMethodService = "input_method", FingerprintService = "fingerprint";
        static Resources s_resources;

        public virtual Resources Resources => s_resources ??= new Resources();
        public virtual Context ApplicationContext => Device.Application;
        public virtual string PackageName => PackageManager.Manifest("package") ?? Device.App?.GetName().Name.ToLowerInvariant();
        public virtual PackageManager PackageManager => new PackageManager();
        public virtual AssetManager Assets => new AssetManager();

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);
        public ColorStateList GetColorStateList(int id) => new ColorStateList(Resources.GetColor(id));

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case ConnectivityService: return new Android.Net.ConnectivityManager();
                case AlarmService: return new Android.App.AlarmManager();
                case ClipboardService: return new Android.Text.ClipboardManager();
                case InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                case FingerprintService: return new Android.Hardware.Fingerprints.FingerprintManager();
                // Only these five names give a service in this stub. Android also serves many
                // other names (window, notification, vibrator and more), which all give null here.
                default: return null;
            }
        }

        public virtual void StartActivity(Intent intent) => Device.Launch(this, intent, -1);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Receivers.Add((receiver, filter));
            // Always returns null in this stub. Android returns the current sticky broadcast that
            // matches the filter, when there is one.
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            if (Device.Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                throw new ArgumentException("Receiver not registered: " + receiver);
        }

        /// <summary>
        /// Every permission is reported as granted here. Android returns Denied for a dangerous
        /// permission the user has not granted.
        /// </summary>
        public virtual Permission CheckSelfPermission(string permission) => Permission.Granted;

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            if (!Device.Preferences.TryGetValue(name, out ISharedPreferences p))
                Device.Preferences[name] = p = new SharedPreferences(Path.Combine(Device.DataDir, "shared_prefs", name + ".xml"));
            return p;
        }

        /// <summary>The app's documents folder, &lt;data&gt;/files; null while storage is not mounted.</summary>
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            if (!Device.StorageMounted) return null;
            string dir = Path.Combine(Device.DataDir, "files", type ?? "");
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir.TrimEnd('/'));
        }
    }

    public class Intent : Java.Lang.Object, Android.OS.IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW",
            ActionEdit = "android.intent.action.EDIT", ActionInsert = "android.intent.action.INSERT",
            ActionDial = "android.intent.action.DIAL", ActionSendto = "android.intent.action.SENDTO",
            ActionScreenOn = "android.intent.action.SCREEN_ON", ActionScreenOff = "android.intent.action.SCREEN_OFF";
        readonly Dictionary<string, object> m_extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        /// <summary>
        /// packageContext is ignored, and Component holds the Type itself. Android builds a
        /// ComponentName from the context's package and the class name.
        /// </summary>
        public Intent(Context packageContext, Type type) { Component = type; }

        /// <summary>The activity class the intent names (Android's ComponentName).</summary>
        public Type Component { get; set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();

        public Intent SetAction(string action) { Action = action; return this; }
        /// <summary>
        /// The flags are dropped in this stub. Android stores them on the intent, and the activity
        /// launch applies them.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags) => this;
        public Intent PutExtra(string name, string value) { m_extras[name] = value; return this; }
        public Intent PutExtra(string name, Android.OS.IParcelable value) { m_extras[name] = value; return this; }
        public string GetStringExtra(string name) => m_extras.TryGetValue(name, out object v) ? v as string : null;
        /// <summary>
        /// No PutExtra overload here stores a bool, so this always returns defaultValue. Android's
        /// Intent has a putExtra for booleans.
        /// </summary>
        public bool GetBooleanExtra(string name, bool defaultValue) => m_extras.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
        public Java.Lang.Object GetParcelableExtra(string name) => m_extras.TryGetValue(name, out object v) ? v as Java.Lang.Object : null;

        public override string ToString() =>
            "Intent { " + string.Join(" ", new[] { Action == null ? null : "act=" + Action, Data == null ? null : "dat=" + Data,
                Component == null ? null : "cmp=" + Component.Name }.Concat(m_extras.Select(e => e.Key + "=" + e.Value)).Where(s => s != null)) + " }";
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public IntentFilter(string action) { Actions.Add(action); }
    }

    /// <summary>Holds the intent a PendingIntent will start (the autofill service hands it to the host).</summary>
    public class IntentSender : Java.Lang.Object
    {
        public Intent Intent { get; internal set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface ISharedPreferences
    {
        IDictionary<string, object> All { get; }
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
    }

    /// <summary>A preferences file of the data folder, &lt;map&gt;&lt;string name="k"&gt;v&lt;/string&gt;&lt;/map&gt; as Android writes it.</summary>
    internal sealed class SharedPreferences : ISharedPreferences
    {
        readonly string m_file;
        readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        internal SharedPreferences(string file)
        {
            m_file = file;
            if (!File.Exists(file)) return;
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                m_values[e.GetAttribute("name")] = e.InnerText;
        }

        public IDictionary<string, object> All => m_values.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
        public string GetString(string key, string defValue) => m_values.TryGetValue(key, out string v) ? v : defValue;
        public ISharedPreferencesEditor Edit() => new Editor(this);

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_file));
            var doc = new XmlDocument();
            XmlElement map = doc.CreateElement("map");
            doc.AppendChild(map);
            foreach (var kv in m_values)
            {
                XmlElement e = doc.CreateElement("string");
                e.SetAttribute("name", kv.Key);
                e.InnerText = kv.Value;
                map.AppendChild(e);
            }
            doc.Save(m_file);
        }

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences m_prefs;
            readonly List<Action> m_changes = new List<Action>();
            internal Editor(SharedPreferences prefs) { m_prefs = prefs; }
            public ISharedPreferencesEditor PutString(string key, string value)
            {
                m_changes.Add(() => { if (value == null) m_prefs.m_values.Remove(key); else m_prefs.m_values[key] = value; });
                return this;
            }
            public ISharedPreferencesEditor Remove(string key) { m_changes.Add(() => m_prefs.m_values.Remove(key)); return this; }
            public ISharedPreferencesEditor Clear() { m_changes.Insert(0, () => m_prefs.m_values.Clear()); return this; }
            public bool Commit()
            {
                lock (m_prefs)
                {
                    foreach (Action a in m_changes) a();
                    m_changes.Clear();
                    m_prefs.Save();
                }
                // Always returns true in this stub. A write that fails throws from
                // XmlDocument.Save instead, whereas Android's commit returns false.
                return true;
            }
        }
    }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, NoHistory = 0x40000000, ExcludeFromRecents = 0x800000 }

    public enum FileCreationMode { Private = 0 }

    public enum TrimMemory { UiHidden = 20 }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Keyboard = 0x10, KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }

    public enum LaunchMode { Multiple = 0, SingleTask = 2 }

    public enum Permission { Granted = 0 }

    [Flags]
    public enum PackageInfoFlags { None = 0 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>An attribute of &lt;output&gt;/AndroidManifest.xml's root (package, android:versionName), if the file is there.</summary>
        internal static string Manifest(string attribute) => Device.AndroidManifest()?.DocumentElement.Attributes[attribute]?.Value;

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            string version = Manifest("android:versionName")
                ?? Device.App?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Device.App?.GetName().Version?.ToString();
            // packageName and flags are ignored, so any name gets this app's version. Android
            // throws NameNotFoundException for a package that is not installed.
            return new PackageInfo { VersionName = version };
        }
    }
}
