// Stand-in for Android's resource system (Mono.Android's Android.Content.Res and Android.Resource): reads aapt's
// R.txt and the values/layout/menu/raw files copied to <output>/Resources, the assets in <output>/Assets, and
// defines the framework ids the code uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Android.Graphics;
using Android.Util;

namespace Android
{
    /// <summary>Framework resources (android.R) with their platform values.</summary>
    public sealed class Resource
    {
        public static class Id
        {
            public const int Empty = 0x01020004, Home = 0x0102002c, Icon = 0x01020006, Icon1 = 0x01020007, Icon2 = 0x01020008,
                List = 0x0102000a, Text1 = 0x01020014, Text2 = 0x01020015, Title = 0x01020016;
        }
        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003, SimpleSpinnerItem = 0x01090008, SimpleSpinnerDropDownItem = 0x01090009;
        }
        public static class String
        {
            public const int Cancel = 0x01040000, Ok = 0x0104000a;
        }
        public static class Drawable
        {
            public const int IcDialogAlert = 0x01080027, IcDialogInfo = 0x0108009b;
        }
    }
}

namespace AndroidHost
{
    /// <summary>The app's resources as aapt named them (R.txt) plus the framework's, and the values files.</summary>
    internal sealed class ResTable
    {
        readonly Dictionary<string, int> m_ids = new Dictionary<string, int>(StringComparer.Ordinal);   // "type/name"
        readonly Dictionary<int, string> m_names = new Dictionary<int, string>();                     // id -> "type/name"
        readonly Dictionary<string, string> m_values = new Dictionary<string, string>();              // "string/x", "color/x"
        readonly Dictionary<string, string[]> m_arrays = new Dictionary<string, string[]>();
        internal readonly string Root;

        internal ResTable(string root)
        {
            Root = root;
            foreach (Type t in typeof(Android.Resource).GetNestedTypes())
                foreach (var f in t.GetFields())
                    Add(t.Name.ToLowerInvariant(), "android:" + Snake(f.Name), (int)f.GetValue(null));
            m_values["string/android:ok"] = "OK";
            m_values["string/android:cancel"] = "Cancel";
            string rtxt = System.IO.Path.Combine(root, "R.txt");
            if (File.Exists(rtxt))
                foreach (string line in File.ReadAllLines(rtxt))
                {
                    string[] p = line.Split(' ');
                    if (p.Length == 4 && p[0] == "int")
                        Add(p[1], p[2], Convert.ToInt32(p[3], 16));
                }
            string values = Dir("values");
            if (values != null)
                foreach (string file in Directory.GetFiles(values, "*.xml"))
                    ReadValues(file);
        }

        static string Snake(string s) => Regex.Replace(s, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();

        void Add(string type, string name, int id)
        {
            m_ids[type + "/" + name] = id;
            m_names[id] = type + "/" + name;
        }

        void ReadValues(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                if (!(n is XmlElement e)) continue;
                string name = e.GetAttribute("name");
                string type = e.LocalName == "item" && e.HasAttribute("type") ? e.GetAttribute("type") : e.LocalName;
                if (type == "string-array" || type == "array")
                    m_arrays[name] = e.ChildNodes.OfType<XmlElement>().Select(i => Unescape(i.InnerText)).ToArray();
                else
                    m_values[type + "/" + name] = type == "string" ? Unescape(e.InnerText) : e.InnerText.Trim();
            }
        }

        /// <summary>aapt's rules: quotes keep whitespace, otherwise runs collapse; backslash escapes.</summary>
        static string Unescape(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            else s = Regex.Replace(s, @"\s+", " ");
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                if (c == 'n') sb.Append('\n');
                else if (c == 't') sb.Append('\t');
                else if (c == 'u' && i + 4 < s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A folder of Resources matched case-insensitively.</summary>
        internal string Dir(string name)
        {
            string dir = Match(Root, "Resources", true);
            return dir == null ? null : Match(dir, name, true);
        }

        internal static string Match(string dir, string name, bool isDir)
        {
            if (dir == null || !Directory.Exists(dir)) return null;
            var entries = isDir ? Directory.GetDirectories(dir) : Directory.GetFiles(dir);
            return entries.FirstOrDefault(p => string.Equals(System.IO.Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The file of a file-based resource, e.g. layout/main -> Resources/layout/main.xml.</summary>
        internal string FileOf(int id, string folder)
        {
            string name = NameOf(id, folder);
            string dir = Dir(folder);
            if (dir == null) return null;
            return Directory.GetFiles(dir).FirstOrDefault(p =>
                string.Equals(System.IO.Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));
        }

        internal int IdOf(string type, string name) => m_ids.TryGetValue(type + "/" + name, out int id) ? id : 0;

        /// <summary>The name of an id ("list" of the app, "android:list" of the framework), null if unknown.</summary>
        internal string NameOf(int id, string type = null)
        {
            if (!m_names.TryGetValue(id, out string n)) return null;
            int slash = n.IndexOf('/');
            if (type != null && n.Substring(0, slash) != type) return null;
            return n.Substring(slash + 1);
        }

        /// <summary>Resolves "@string/x", "@android:id/list", "@+id/x" to an id; 0 if unknown.</summary>
        internal int Ref(string reference)
        {
            if (reference == null || !reference.StartsWith("@")) return 0;
            string s = reference.TrimStart('@', '+');
            bool android = s.StartsWith("android:");
            if (android) s = s.Substring(8);
            int slash = s.IndexOf('/');
            if (slash < 0) return 0;
            return IdOf(s.Substring(0, slash), (android ? "android:" : "") + s.Substring(slash + 1));
        }

        /// <summary>A literal or a "@string/x" reference.</summary>
        internal string Text(string value) => value != null && value.StartsWith("@") ? String(Ref(value)) : value;

        internal string String(int id)
        {
            string name = NameOf(id, "string");
            if (name == null || !m_values.TryGetValue("string/" + name, out string s))
                throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return s.StartsWith("@") ? Text(s) : s;
        }

        internal string[] Array(int id)
        {
            string name = NameOf(id, "array");
            if (name == null || !m_arrays.TryGetValue(name, out string[] a))
                throw new Android.Content.Res.Resources.NotFoundException("Array resource ID #0x" + id.ToString("x"));
            return a.Select(Text).ToArray();
        }

        internal Color Color(int id)
        {
            string name = NameOf(id, "color");
            string v = null;
            if (name != null && !m_values.TryGetValue("color/" + name, out v))
            {
                // a color state list (res/color/name.xml): its default is the last item
                string file = FileOf(id, "color");
                if (file != null)
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    var item = doc.DocumentElement.ChildNodes.OfType<XmlElement>().LastOrDefault();
                    v = item?.GetAttribute("color", Android.Views.Inflater.NsAndroid);
                }
            }
            if (v == null) throw new Android.Content.Res.Resources.NotFoundException("Color resource ID #0x" + id.ToString("x"));
            return ParseColor(v);
        }

        internal Color ParseColor(string v)
        {
            if (v == "@android:color/white") return Android.Graphics.Color.White;
            if (v == "@android:color/black") return Android.Graphics.Color.Black;
            if (v == "@android:color/transparent") return Android.Graphics.Color.Transparent;
            if (v.StartsWith("@")) return Color(Ref(v));
            string h = v.TrimStart('#');
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
            uint argb = uint.Parse(h, NumberStyles.HexNumber);
            if (h.Length == 6) argb |= 0xff000000;
            return new Color((int)argb);
        }

        internal Stream Raw(int id)
        {
            string file = FileOf(id, "raw");
            if (file == null) throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            return File.OpenRead(file);
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>
        /// Derives from System.Exception in this stub, whereas in Mono.Android it derives from
        /// Java.Lang.RuntimeException, so a catch of Java.Lang.Exception does not catch it here.
        /// </summary>
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        internal static AndroidHost.ResTable Table => AndroidHost.Device.Res;

        public string GetString(int id) => Table.String(id);
        public string GetString(int id, params Java.Lang.Object[] args) => AndroidHost.JavaFormat.Format(Table.String(id), args);
        public string[] GetStringArray(int id) => Table.Array(id);
        public Color GetColor(int id) => Table.Color(id);
        /// <summary>
        /// The defPackage argument is ignored and name is looked up only as a plain entry under
        /// defType, so a qualified "package:type/name" gives 0 here, unlike Android, which parses
        /// such a name.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) => Table.IdOf(defType, name);

        /// <summary>
        /// Only the resource's name is kept: no image is decoded, and a color id gives a drawable
        /// named after the color rather than Android's ColorDrawable of that color.
        /// </summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            string name = Table.NameOf(id, "drawable") ?? Table.NameOf(id, "color")
                ?? throw new NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
            return new Android.Graphics.Drawables.Drawable(name);
        }

        public System.IO.Stream OpenRawResource(int id) => Table.Raw(id);
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
        public Configuration Configuration { get; } = new Configuration();
    }

    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// Stays SizeNormal unless set, whereas on Android it reflects the device's screen.
        /// </summary>
        public ScreenLayout ScreenLayout { get; set; } = ScreenLayout.SizeNormal;
    }

    [Flags]
    public enum ScreenLayout { SizeSmall = 1, SizeNormal = 2, SizeLarge = 3, SizeXlarge = 4, SizeMask = 15 }

    public class ColorStateList : Java.Lang.Object
    {
        /// <summary>
        /// Takes one color and keeps only it as the default, unlike Android's ColorStateList, which
        /// is built from state sets and colors and answers per state.
        /// </summary>
        public ColorStateList(Color defaultColor) { DefaultColor = defaultColor.ToArgb(); }
        public int DefaultColor { get; }
    }

    public class AssetManager : Java.Lang.Object
    {
        /// <summary>Opens <output>/Assets/<path>, matching each part of the path case-insensitively.</summary>
        public System.IO.Stream Open(string fileName)
        {
            // Each path part is matched case-insensitively here, unlike Android's AssetManager,
            // whose asset paths are case-sensitive, so a name that opens here may throw
            // FileNotFoundException on a device.
            string dir = AndroidHost.ResTable.Match(AndroidHost.Device.Res.Root, "Assets", true);
            string[] parts = fileName.Split('/');
            for (int i = 0; i < parts.Length - 1 && dir != null; i++) dir = AndroidHost.ResTable.Match(dir, parts[i], true);
            string file = AndroidHost.ResTable.Match(dir, parts[parts.Length - 1], false);
            if (file == null) throw new FileNotFoundException(fileName);
            return System.IO.File.OpenRead(file);
        }
    }
}
