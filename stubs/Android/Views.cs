// Stand-in for Mono.Android's Android.Views (and .InputMethods): views that hold their state and fire their events,
// view groups, the layout and menu inflaters (reading the layout/menu XML through R.txt), menus and the window.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;
using AndroidHost;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Right = 5, CenterVertical = 16 }

    [Flags]
    public enum WindowManagerFlags { Secure = 0x2000 }

    [Flags]
    public enum SoftInput { StateHidden = 2, StateAlwaysHidden = 3, AdjustResize = 0x10 }

    [Flags]
    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

    public enum FocusSearchDirection { Up = 33 }

    public class View : Java.Lang.Object
    {
        internal Activity m_contextMenuOwner;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public Java.Lang.Object Tag { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        internal ViewGroup Parent { get; set; }
        public bool Focusable { get; set; } = true;
        public bool FocusableInTouchMode { get; set; } = true;
        public bool Clickable { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        /// <summary>The soft keyboard is not modelled, so no window has a token.</summary>
        public IBinder WindowToken => null;

        public event EventHandler Click;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public virtual bool PerformClick()
        {
            if (Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public View FindViewById(int id) => id == -1 ? null : Descendants(true).FirstOrDefault(v => v.Id == id);

        public bool RequestFocus()
        {
            // Only Focusable and this view's own Visibility are checked, so unlike Android a
            // disabled view can still take focus here.
            if (!Focusable || Visibility != ViewStates.Visible) return false;
            View old = Device.Focused;
            if (old == this) return true;
            Device.Focused = this;
            old?.FocusChange?.Invoke(old, new FocusChangeEventArgs(false));
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        /// <summary>The focusable visible view before this one in the window, in document order.</summary>
        public View FocusSearch(FocusSearchDirection direction)
        {
            // The direction argument is ignored and only shown TextViews count, taken in tree
            // order, whereas Android picks the nearest focusable view on screen in that direction.
            View root = this;
            while (root.Parent != null) root = root.Parent;
            var all = root.Descendants(true).Where(v => v.Focusable && v is TextView && v.Shown).ToList();
            int i = all.IndexOf(this);
            return i <= 0 ? null : all[i - 1];
        }

        /// <summary>
        /// These three do nothing in this stub, whereas Android sets the view's background.
        /// </summary>
        public void SetBackgroundResource(int resId) { }
        public void SetBackgroundColor(Color color) { }
        public void SetBackgroundDrawable(Drawable d) { }

        internal bool Shown
        {
            get
            {
                for (View v = this; v != null; v = v.Parent) if (v.Visibility != ViewStates.Visible) return false;
                return true;
            }
        }

        internal virtual IEnumerable<View> Children => Enumerable.Empty<View>();
        /// <summary>What the device shows inside the view: its children, or a list's rows.</summary>
        internal virtual IEnumerable<View> ShownChildren => Children;

        internal IEnumerable<View> Descendants(bool self = false)
        {
            if (self) yield return this;
            foreach (View c in Children)
                foreach (View d in c.Descendants(true)) yield return d;
        }

        /// <summary>The texts of this view and its visible descendants (a list row as the device reads it).</summary>
        internal IEnumerable<string> Texts() =>
            Descendants(true).Where(v => v.Visibility == ViewStates.Visible && v is TextView).Select(v => ((TextView)v).Text).Where(t => !string.IsNullOrEmpty(t));

        /// <summary>The view's text or state for the device's screen dump.</summary>
        internal virtual string Describe() => null;

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> m_children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        internal override IEnumerable<View> Children => m_children;

        public virtual void AddView(View child)
        {
            // Android throws Java.Lang.IllegalStateException here; this stub throws
            // InvalidOperationException, so catches written for the Java type will not match.
            if (child.Parent != null) throw new InvalidOperationException("The specified child already has a parent.");
            child.Parent = this;
            m_children.Add(child);
        }

        public virtual void RemoveAllViews()
        {
            foreach (View c in m_children) c.Parent = null;
            m_children.Clear();
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            /// <summary>
            /// The height argument is dropped, whereas Android's LayoutParams keeps it.
            /// </summary>
            public LayoutParams(int width, int height) { Width = width; }
            public int Width { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
        }
    }

    /// <summary>The window of an activity: a decor view with the action bar's custom view and the content.</summary>
    public class Window : Java.Lang.Object
    {
        internal readonly ViewGroup Bar, Content;

        internal Window(Context context)
        {
            var decor = new ViewGroup(context);
            Bar = new ViewGroup(context) { Visibility = ViewStates.Gone };
            Content = new ViewGroup(context) { Id = 0x01020002 };
            decor.AddView(Bar);
            decor.AddView(Content);
            DecorView = decor;
        }

        public View DecorView { get; }
        /// <summary>
        /// Both calls are ignored here, so flags such as Secure have no effect, unlike Android.
        /// </summary>
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { }
        public void SetNavigationBarColor(Color color) { }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context m_context;
        LayoutInflater(Context context) { m_context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            View v = new Inflater(m_context).Layout(resource);
            // When attachToRoot is false, root is not used at all, whereas Android still uses it
            // to give the inflated view its layout parameters.
            if (root != null && attachToRoot) { root.AddView(v); return root; }
            return v;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context m_context;
        internal MenuInflater(Context context) { m_context = context; }
        public void Inflate(int menuRes, IMenu menu) => new Inflater(m_context).Menu(menuRes, (Menu)menu);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IContextMenu : IMenu
    {
        IContextMenu SetHeaderTitle(string title);
    }

    public interface IContextMenuContextMenuInfo { }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
    }

    /// <summary>An options or context menu; the device shows its visible items (AndroidHost.Device.Menu).</summary>
    internal sealed class Menu : IContextMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        internal readonly bool IsContext;
        internal string HeaderTitle;

        internal Menu(bool isContext) { IsContext = isContext; }

        internal IMenuItem Add(int itemId, string title)
        {
            var item = new MenuItem(itemId, title);
            Items.Add(item);
            return item;
        }

        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
        public IContextMenu SetHeaderTitle(string title) { HeaderTitle = title; return this; }
    }

    internal sealed class MenuItem : IMenuItem
    {
        internal MenuItem(int id, string title) { ItemId = id; Title = title; }
        public int ItemId { get; }
        public string Title { get; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
    }

    /// <summary>Builds views from layout XML and menus from menu XML (Resources/layout, Resources/menu via R.txt).</summary>
    internal sealed class Inflater
    {
        internal const string NsAndroid = "http://schemas.android.com/apk/res/android";
        readonly Context m_context;
        internal Inflater(Context context) { m_context = context; }
        ResTable Res => Device.Res;

        XmlElement Load(int id, string folder)
        {
            string file = Res.FileOf(id, folder)
                ?? throw new Android.Content.Res.Resources.NotFoundException(folder + " resource ID #0x" + id.ToString("x") + " (" + Res.NameOf(id) + ")");
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement;
        }

        internal View Layout(int id)
        {
            // framework layouts the code uses: a single text view
            if (id == Android.Resource.Layout.SimpleSpinnerItem || id == Android.Resource.Layout.SimpleSpinnerDropDownItem || id == Android.Resource.Layout.SimpleListItem1)
                return new TextView(m_context) { Id = Android.Resource.Id.Text1 };
            XmlElement root = Load(id, "layout");
            // A merge layout is wrapped in a new ViewGroup whatever the root, whereas Android's
            // inflater throws unless a root is given and attachToRoot is true.
            if (root.LocalName == "merge")
            {
                var group = new ViewGroup(m_context);
                AddChildren(group, root);
                return group;
            }
            return Create(root);
        }

        void AddChildren(ViewGroup group, XmlElement e)
        {
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>())
            {
                // requestFocus elements are skipped, so inflating gives no view focus, unlike
                // Android, where the enclosing view asks for focus.
                if (c.LocalName == "requestFocus") continue;
                if (c.LocalName == "include")
                {
                    View v = Layout(Res.Ref(c.GetAttribute("layout")));
                    int incId = Res.Ref(c.GetAttribute("id", NsAndroid));
                    if (incId != 0) v.Id = incId;
                    string vis = c.GetAttribute("visibility", NsAndroid);
                    if (vis != "") v.Visibility = Visibility(vis);
                    group.AddView(v);
                }
                else group.AddView(Create(c));
            }
        }

        static ViewStates Visibility(string v) => v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible;

        View Create(XmlElement e)
        {
            string name = e.LocalName == "view" ? e.GetAttribute("class") : e.LocalName;
            Type t = ViewType(name);
            bool group = e.ChildNodes.OfType<XmlElement>().Any() || name.EndsWith("Layout") || name.EndsWith("ScrollView");
            // An element naming no known class becomes a plain ViewGroup or View here, whereas
            // Android's inflater throws an InflateException for an unknown class.
            View v = t != null ? (View)Activator.CreateInstance(t, m_context) : group ? new ViewGroup(m_context) : new View(m_context);
            string a(string attr) => e.HasAttribute(attr, NsAndroid) ? e.GetAttribute(attr, NsAndroid) : null;
            if (a("id") != null) v.Id = Res.Ref(a("id"));
            if (a("visibility") != null) v.Visibility = Visibility(a("visibility"));
            if (a("enabled") == "false") v.Enabled = false;
            if (v is TextView tv)
            {
                if (a("text") != null) tv.Text = Res.Text(a("text"));
                if (a("hint") != null) tv.Hint = Res.Text(a("hint"));
            }
            if (v is CompoundButton cb && a("checked") == "true") cb.Checked = true;
            if (v is ImageView iv && a("src") != null) iv.SetImageResource(Res.Ref(a("src")));
            if (v is ProgressBar pb && a("indeterminate") == "true") pb.Indeterminate = true;
            if (v is LinearLayout ll) ll.Orientation = a("orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
            if (v is ViewGroup g && !(v is AdapterView)) AddChildren(g, e);
            return v;
        }

        /// <summary>The stand-in's view class for an element name ("EditText", "android.webkit.WebView"); null if none.</summary>
        static Type ViewType(string name)
        {
            string simple = name.Substring(name.LastIndexOf('.') + 1);
            foreach (string ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
            {
                Type t = typeof(View).Assembly.GetType(ns + simple);
                if (t != null && typeof(View).IsAssignableFrom(t) && !t.IsAbstract && (name == simple || name.StartsWith("android."))) return t;
            }
            return null;
        }

        internal void Menu(int id, Menu menu)
        {
            foreach (XmlElement e in Load(id, "menu").ChildNodes.OfType<XmlElement>()) MenuItem(e, menu);
        }

        void MenuItem(XmlElement e, Menu menu)
        {
            string a(string attr) => e.HasAttribute(attr, NsAndroid) ? e.GetAttribute(attr, NsAndroid) : null;
            if (e.LocalName == "group")
            {
                foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>()) MenuItem(c, menu);
                return;
            }
            if (e.LocalName != "item") return;
            IMenuItem item = menu.Add(Res.Ref(a("id")), Res.Text(a("title")));
            if (a("visible") == "false") item.SetVisible(false);
            if (a("enabled") == "false") item.SetEnabled(false);
            // Items of a sub-menu are added to the same flat menu here, whereas Android builds a
            // SubMenu under the item.
            foreach (XmlElement sub in e.ChildNodes.OfType<XmlElement>().Where(c => c.LocalName == "menu"))
                foreach (XmlElement c in sub.ChildNodes.OfType<XmlElement>()) MenuItem(c, menu);
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { NotAlways = 2 }

    [Flags]
    public enum ShowFlags { Implicit = 1 }

    /// <summary>The soft keyboard (nothing is drawn, so it only answers).</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// Both answer true whatever the view or token, whereas Android's hideSoftInputFromWindow
        /// returns false when the token is not that of the window being served.
        /// </summary>
        public bool ShowSoftInput(View view, ShowFlags flags) => true;
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}
