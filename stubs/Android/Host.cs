// Stand-in for the Android device itself (no Android type): AndroidHost.Device holds the host state (activity stack,
// dialogs, menus, receivers, alarms, clock, clipboard, log), the browser for sign-in pages that return to the app,
// and the device's controls used by stubs/Device and tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
    public static partial class Device
    {
        static readonly object s_lock = new object();
        static readonly Queue<Action> s_queue = new Queue<Action>();
        static Thread s_uiThread;
        static SynchronizationContext s_oldContext;
        static int s_busy, s_session;
        static long s_clockOffsetMs;
        static bool s_screenOff, s_stopping;
        static int s_toastsDumped;
        static readonly List<Activity> s_activities = new List<Activity>();
        static readonly List<Dialog> s_dialogs = new List<Dialog>();
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();
        internal static readonly List<(long At, AlarmManager.IOnAlarmListener Listener)> Alarms = new List<(long, AlarmManager.IOnAlarmListener)>();
        internal static readonly Dictionary<string, ISharedPreferences> Preferences = new Dictionary<string, ISharedPreferences>();
        internal static ResTable Res;
        internal static Menu OpenMenu;
        internal static View Focused;

        /// <summary>Where R.txt, Resources/ and Assets/ are found; AppContext.BaseDirectory unless a test sets it.</summary>
        public static string ResourceRoot { get; set; } = AppContext.BaseDirectory;
        public static Assembly App { get; private set; }
        public static string DataDir { get; private set; }
        public static bool StorageMounted { get; set; } = true;
        public static bool NetworkAvailable { get; set; } = true;
        public static Application Application { get; private set; }
        public static string Clipboard { get; set; }
        public static List<Intent> SentIntents { get; } = new List<Intent>();
        public static List<string> Log { get; } = new List<string>();
        public static List<string> Toasts { get; } = new List<string>();

        public static IReadOnlyList<Activity> Activities => s_activities;
        public static Activity TopActivity => s_activities.Count == 0 ? null : s_activities[s_activities.Count - 1];
        /// <summary>The open dialog in front (an AlertDialog, ProgressDialog, DatePickerDialog or the app's own Dialog).</summary>
        public static Dialog Dialog => s_dialogs.LastOrDefault(d => d.OwnerActivity == null || d.OwnerActivity == TopActivity);

        public static DateTime Now => DateTime.UtcNow.AddMilliseconds(s_clockOffsetMs);
        internal static long NowMillis => new DateTimeOffset(Now).ToUnixTimeMilliseconds();
        internal static bool OnUiThread => s_uiThread == null || Thread.CurrentThread == s_uiThread;

        // ---- start and stop ----------------------------------------------------------------------------------

        public static void Start(Assembly app, string dataDir, bool storageMounted = true, IDictionary<string, string> prefs = null)
        {
            Stop();
            App = app;
            FreshStatics(app);
            DataDir = Path.GetFullPath(dataDir);
            StorageMounted = storageMounted;
            Directory.CreateDirectory(Path.Combine(DataDir, "files"));
            Directory.CreateDirectory(Path.Combine(DataDir, "config"));
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataDir, "config"));
            Res = new ResTable(ResourceRoot);
            s_uiThread = Thread.CurrentThread;
            s_oldContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            if (prefs != null)
            {
                var editor = new Application().GetSharedPreferences("App", FileCreationMode.Private).Edit();
                foreach (var kv in prefs) editor.PutString(kv.Key, kv.Value);
                editor.Commit();
            }
            Type appType = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            Application = appType == null ? new Application()
                : (Application)Activator.CreateInstance(appType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer }, null);
            Application.OnCreate();
            Type launcher = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (launcher != null) Application.StartActivity(new Intent(Application, launcher).SetAction(Intent.ActionMain));
            Pump();
        }

        /// <summary>Finishes every activity, ends the application and clears all host state.</summary>
        public static void Stop()
        {
            try
            {
                if (s_uiThread != null && Thread.CurrentThread == s_uiThread)
                {
                    SynchronizationContext.SetSynchronizationContext(s_oldContext);
                    s_stopping = true;
                    while (s_activities.Count > 0) Remove(TopActivity);
                    Application?.OnTerminate();
                }
            }
            finally
            {
                lock (s_lock) s_queue.Clear();
                s_activities.Clear(); s_dialogs.Clear(); Receivers.Clear(); Alarms.Clear(); Preferences.Clear();
                SentIntents.Clear(); Log.Clear(); Toasts.Clear();
                OpenMenu = null; Focused = null; Application = null; Clipboard = null; s_uiThread = null; s_busy = 0; s_session++;
                s_clockOffsetMs = 0; s_screenOff = s_stopping = false; s_toastsDumped = 0; NetworkAvailable = true;
                Android.Webkit.CookieManager.Instance.RemoveAllCookies(null);
                if (App != null) EndProcess(App);
            }
        }

        private static Dictionary<FieldInfo, object> s_freshStatics;

        /// <summary>The app's process ends: its static state goes back to what a fresh process has, as on a phone.</summary>
        private static void EndProcess(Assembly app)
        {
            foreach (var pair in FreshStatics(app))
                pair.Key.SetValue(null, pair.Value);
        }

        private static Dictionary<FieldInfo, object> FreshStatics(Assembly app)
        {
            if (s_freshStatics != null) return s_freshStatics;
            s_freshStatics = new Dictionary<FieldInfo, object>();
            foreach (Type type in app.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!field.IsLiteral && !field.IsInitOnly)
                        s_freshStatics[field] = field.GetValue(null);
            }
            return s_freshStatics;
        }

        // ---- the UI loop -------------------------------------------------------------------------------------

        public static void Post(Action action)
        {
            lock (s_lock) { s_queue.Enqueue(action); Monitor.PulseAll(s_lock); }
        }

        /// <summary>Runs inline on the UI thread, else queues for the UI loop.</summary>
        internal static void RunOnUi(Action action)
        {
            if (OnUiThread) action(); else Post(action);
        }

        /// <summary>Work outside the UI loop that Idle waits for (web page loads); work of an earlier start
        /// of the device that ends late is not counted.</summary>
        internal static int BeginWork() { Interlocked.Increment(ref s_busy); return s_session; }
        internal static void EndWork(int session) { if (session == s_session) Interlocked.Decrement(ref s_busy); lock (s_lock) Monitor.PulseAll(s_lock); }

        /// <summary>Runs the queued UI actions (and alarms that are due) until the queue is empty.</summary>
        public static void Pump()
        {
            FireAlarms();
            while (true)
            {
                Action a;
                lock (s_lock)
                {
                    if (s_queue.Count == 0) return;
                    a = s_queue.Dequeue();
                }
                a();
            }
        }

        /// <summary>Pumps until the queue stays empty and no host work is running.</summary>
        public static void Idle(int timeoutMs = 30000) => WaitFor(() => false, timeoutMs, true);

        /// <summary>Pumps until the condition holds; throws TimeoutException after timeoutMs.</summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 30000) => WaitFor(condition, timeoutMs, false);

        static void WaitFor(Func<bool> condition, int timeoutMs, bool idle)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            int quiet = 0;
            while (true)
            {
                Pump();
                if (condition()) return;
                lock (s_lock)
                {
                    bool empty = s_queue.Count == 0 && s_busy == 0;
                    if (idle && empty && ++quiet >= 3) return;
                    if (!empty) quiet = 0;
                    if (DateTime.UtcNow > deadline) throw new TimeoutException(idle ? "the device did not become idle" : "condition not met");
                    if (s_queue.Count == 0) Monitor.Wait(s_lock, 20);
                }
            }
        }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));
        }

        // ---- activity stack (called by Context/Activity) -----------------------------------------------------

        internal static void Launch(Context from, Intent intent, int requestCode)
        {
            if (intent.Component == null)
            {
                SentIntents.Add(intent);
                Browse(intent);
                return;
            }
            Post(() =>
            {
                Activity prev = TopActivity;
                var attr = intent.Component.GetCustomAttribute<ActivityAttribute>();
                if (attr != null && attr.LaunchMode == Android.Content.PM.LaunchMode.SingleTask)
                {
                    Activity existing = s_activities.FirstOrDefault(a => a.GetType() == intent.Component && !a.m_finishing);
                    if (existing != null)
                    {
                        while (TopActivity != existing) Remove(TopActivity);
                        existing.Intent = intent;
                        existing.CallNewIntent(intent);
                        if (existing.m_state != Activity.State.Resumed) existing.BringBack();
                        return;
                    }
                }
                var act = (Activity)Activator.CreateInstance(intent.Component, true);
                act.Intent = intent;
                act.m_caller = from as Activity;
                act.m_requestCode = requestCode;
                if (prev != null && prev.m_state == Activity.State.Resumed) prev.PerformPause();
                s_activities.Add(act);
                OpenMenu = null;
                act.PerformCreate();
                if (!act.m_finishing)
                {
                    act.PerformStart();
                    if (!s_screenOff) act.PerformResume();
                }
                if (prev != null && prev.m_state == Activity.State.Paused) prev.PerformStop();
            });
        }

        internal static void Finish(Activity a)
        {
            if (a.m_finishing) return;
            a.m_finishing = true;
            Post(() => Remove(a));
        }

        static void Remove(Activity a)
        {
            int idx = s_activities.IndexOf(a);
            if (idx < 0) return;
            a.m_finishing = true;
            bool wasTop = idx == s_activities.Count - 1;
            if (a.m_state == Activity.State.Resumed) a.PerformPause();
            s_activities.RemoveAt(idx);
            if (wasTop) OpenMenu = null;
            if (a.m_caller != null && a.m_requestCode >= 0 && s_activities.Contains(a.m_caller))
                a.m_caller.m_pendingResults.Add((a.m_requestCode, a.m_resultCode, a.m_resultData));
            if (wasTop && TopActivity != null && !s_screenOff && !s_stopping) TopActivity.BringBack();
            if (a.m_state == Activity.State.Started || a.m_state == Activity.State.Paused) a.PerformStop();
            a.PerformDestroy();
            s_dialogs.RemoveAll(d => d.OwnerActivity == a);
        }

        internal static void FinishChild(Activity caller, int requestCode)
        {
            foreach (var a in s_activities.Where(x => x.m_caller == caller && x.m_requestCode == requestCode).ToList()) Finish(a);
        }

        internal static void ShowDialog(Dialog d) { s_dialogs.Remove(d); s_dialogs.Add(d); }
        internal static void HideDialog(Dialog d) => s_dialogs.Remove(d);
        internal static bool IsShowing(Dialog d) => s_dialogs.Contains(d);

        internal static void FireAlarms()
        {
            if (!OnUiThread) return;
            long now = NowMillis;
            foreach (var al in Alarms.Where(x => x.At <= now).ToList())
            {
                Alarms.Remove(al);
                al.Listener.OnAlarm();
            }
        }

        internal static void Broadcast(Intent intent)
        {
            foreach (var r in Receivers.Where(x => x.Filter.Actions.Contains(intent.Action)).ToList())
                r.Receiver.OnReceive(Application, intent);
        }

        // ---- the browser, for sign-in pages that return to the app -----------------------------------------------

        /// <summary>Where the host fetches an http(s) URL: with the app's "CloudServer" preference set (the local stand-in of
        /// the cloud hosts), http(s)://&lt;host&gt;/&lt;path&gt; goes to &lt;CloudServer&gt;/&lt;host&gt;/&lt;path&gt;, as the app's
        /// own requests do (Quatetec.Helper.WebHelper.CloudUri). Call on the UI thread.</summary>
        internal static string ThroughCloudServer(string url) => ThroughCloudServer(url, CloudServer());

        static string CloudServer() => Application?.GetSharedPreferences("App", FileCreationMode.Private).GetString("CloudServer", null)?.TrimEnd('/');

        static string ThroughCloudServer(string url, string server)
        {
            if (string.IsNullOrEmpty(server) || !System.Uri.TryCreate(url, UriKind.Absolute, out System.Uri uri)
                || (uri.Scheme != "http" && uri.Scheme != "https") || url.StartsWith(server + "/", StringComparison.OrdinalIgnoreCase))
                return url;
            return server + "/" + uri.Authority + uri.PathAndQuery;
        }

        /// <summary>&lt;output&gt;/AndroidManifest.xml, null if the file is not there.</summary>
        internal static System.Xml.XmlDocument AndroidManifest()
        {
            string file = ResTable.Match(ResourceRoot, "AndroidManifest.xml", false);
            if (file == null) return null;
            var doc = new System.Xml.XmlDocument();
            doc.Load(file);
            return doc;
        }

        /// <summary>The activity whose intent-filter in AndroidManifest.xml (in the output folder) declares a URL scheme.</summary>
        static Type ActivityForScheme(string scheme)
        {
            System.Xml.XmlDocument doc = AndroidManifest();
            if (doc == null || App == null) return null;
            foreach (System.Xml.XmlElement data in doc.SelectNodes("//activity/intent-filter/data"))
            {
                if (!string.Equals(data.GetAttribute("scheme", Inflater.NsAndroid), scheme, StringComparison.OrdinalIgnoreCase)) continue;
                string name = ((System.Xml.XmlElement)data.ParentNode.ParentNode).GetAttribute("name", Inflater.NsAndroid);
                return App.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
                    && (t.GetCustomAttribute<ActivityAttribute>()?.Name ?? t.Namespace?.ToLowerInvariant() + "." + t.Name) == name);
            }
            return null;
        }

        /// <summary>Plays the browser for a sign-in page: an ActionView of an http(s) URL whose redirect_uri has a scheme an
        /// activity of the app declares. The browser comes in front (the top activity pauses and stops), fetches the page
        /// (through the CloudServer preference) and follows the server's redirects; a redirect to the app's scheme comes
        /// back to that activity as a new intent (OnNewIntent, the activity on top; else a new one), then the app is in front
        /// again. Other intents are only recorded.</summary>
        static void Browse(Intent intent)
        {
            string url = intent.DataString;
            if (intent.Action != Intent.ActionView || url == null || !System.Uri.TryCreate(url, UriKind.Absolute, out System.Uri page)
                || (page.Scheme != "http" && page.Scheme != "https")) return;
            string redirect = System.Web.HttpUtility.ParseQueryString(page.Query)["redirect_uri"];
            if (redirect == null || !System.Uri.TryCreate(redirect, UriKind.Absolute, out System.Uri back)) return;
            Type target = ActivityForScheme(back.Scheme);
            if (target == null) return;

            TopActivity?.PerformHide();
            string server = CloudServer();
            Application app = Application;
            var cookies = new System.Net.CookieContainer();
            int work = BeginWork();
            System.Threading.Tasks.Task.Run(async () =>
            {
                for (int hops = 0; hops < 10 && (url.StartsWith("http://") || url.StartsWith("https://")); hops++)
                {
                    var r = await Android.Webkit.WebView.Fetch(url, ThroughCloudServer(url, server), cookies);
                    if ((int)r.Status / 100 != 3 || r.Location == null) return null;
                    url = r.Location;
                }
                return url.StartsWith(back.Scheme + ":", StringComparison.OrdinalIgnoreCase) ? url : null;
            }).ContinueWith(t =>
            {
                if (Application != app) return;     // the device was stopped meanwhile
                Post(() =>
                {
                    if (!t.IsCompletedSuccessfully)
                        Android.Util.Log.Warn("Browser", intent.DataString + ": " + t.Exception?.GetBaseException().Message);
                    Activity a = TopActivity;
                    if (t.IsCompletedSuccessfully && t.Result != null)
                    {
                        var answer = new Intent(Intent.ActionView, Android.Net.Uri.Parse(t.Result));
                        if (a != null && a.GetType() == target) a.CallNewIntent(answer);
                        else { answer.Component = target; Launch(Application, answer, -1); return; }
                    }
                    if (a != null && !s_screenOff) a.BringBack();
                });
                EndWork(work);
            });
        }

        // ---- the device's controls ---------------------------------------------------------------------------

        /// <summary>Moves the device clock forward and fires the alarms that fall due.</summary>
        public static void AdvanceTime(long ms)
        {
            s_clockOffsetMs += ms;
            Pump();
        }

        public static void ScreenOff()
        {
            s_screenOff = true;
            TopActivity?.PerformHide();
            Broadcast(new Intent(Intent.ActionScreenOff));
            Application?.OnTrimMemory(TrimMemory.UiHidden);
            Pump();
        }

        public static void ScreenOn()
        {
            s_screenOff = false;
            Broadcast(new Intent(Intent.ActionScreenOn));
            TopActivity?.BringBack();
            Pump();
        }

        static View Root()
        {
            Dialog d = Dialog;
            if (d != null) return d.ContentView;
            return TopActivity?.ContentRoot;
        }

        /// <summary>The ids an id name may mean: the app's, then the framework's ("list" or "android:list").</summary>
        static int[] IdsOf(string idName)
        {
            string bare = idName.Replace("@android:id/", "").Replace("android:", "");
            return new[] { idName.StartsWith("android:") || idName.StartsWith("@android:") ? 0 : Res.IdOf("id", idName), Res.IdOf("id", "android:" + bare) }
                .Where(id => id != 0).ToArray();
        }

        /// <summary>A visible view of the top activity (or of the open dialog) by its id name. Views without an id (the
        /// app's forms) are found by their text or hint; a label's name gives the input that follows the label (a label right
        /// before its input wins over a title or input holding the same text). An image button is found by its image as the
        /// screen shows it ("&lt;name&gt;"), a spinner by the text of its selected entry.</summary>
        public static View Find(string idName)
        {
            var views = Visible(Root()).ToList();
            foreach (int id in IdsOf(idName))
            {
                View v = views.FirstOrDefault(x => x.Id == id);
                if (v != null) return v;
            }
            static bool IsInput(View x) => x is EditText || x is CompoundButton || x is AdapterView || x is ProgressBar;
            int i = views.FindIndex(x => x.GetType() == typeof(TextView) && ((TextView)x).Text == idName
                && IsInput(views.Skip(views.IndexOf(x) + 1).FirstOrDefault(y => IsInput(y) || !(y is ViewGroup))));
            if (i < 0) i = views.FindIndex(x => x is TextView t && (t.Text == idName || t.Hint == idName));
            if (i < 0) i = views.FindIndex(x => x is ImageView && x.Describe() == idName);
            if (i < 0) i = views.FindIndex(x => x is Spinner sp && sp.Describe().StartsWith("\"" + idName + "\" ("));
            if (i < 0) return null;
            if (views[i].GetType() != typeof(TextView)) return views[i];
            return views.Skip(i + 1).FirstOrDefault(IsInput) ?? views[i];
        }

        static View Need(string idName) => Find(idName) ?? throw new InvalidOperationException("no visible view '" + idName + "'");

        static IEnumerable<View> Visible(View v)
        {
            if (v == null || v.Visibility != ViewStates.Visible) yield break;
            yield return v;
            foreach (View c in v.ShownChildren)
                foreach (View x in Visible(c)) yield return x;
        }

        public static void Tap(string idName)
        {
            View v = Need(idName);
            if (!v.Enabled) throw new InvalidOperationException("'" + idName + "' is disabled");
            v.PerformClick();
            Pump();
        }

        /// <summary>Sets the text of an EditText (firing its text events), or the progress of a SeekBar.</summary>
        public static void Type(string idName, string text)
        {
            View v = Need(idName);
            if (v is ProgressBar pb) pb.Progress = int.Parse(text);
            else
            {
                v.RequestFocus();
                ((TextView)v).Text = text;
            }
            Pump();
        }

        /// <summary>Taps a row of a list (ItemClick), or selects an entry of a Spinner.</summary>
        public static void PickRow(string listIdName, int position)
        {
            var list = (AdapterView)Need(listIdName);
            if (list is Spinner s) s.SetSelection(position);
            else list.ClickRow(position);
            Pump();
        }

        /// <summary>The row view of a list (as the adapter made it), for looking into a row.</summary>
        public static View Row(string listIdName, int position) => ((AdapterView)Need(listIdName)).RowView(position);

        /// <summary>Long-press on a list row: the context menu of a list registered for one.</summary>
        public static void LongPress(string listIdName, int position)
        {
            var list = (AdapterView)Need(listIdName);
            list.RowView(position);
            if (list.m_contextMenuOwner != null)
            {
                var info = new AdapterView.AdapterContextMenuInfo(position);
                var menu = new Menu(true);
                list.m_contextMenuOwner.OnCreateContextMenu(menu, list, info);
                if (menu.Items.Count > 0) OpenMenu = menu;
            }
            Pump();
        }

        public static void OpenOptionsMenu()
        {
            Activity a = TopActivity ?? throw new InvalidOperationException("no activity");
            Menu m = a.OptionsMenu();
            if (m != null && m.Items.Any(i => i.IsVisible)) OpenMenu = m;
            Pump();
        }

        /// <summary>Chooses an item of the open menu (or of the open item dialog) by id name or title;
        /// "home" with no menu open is the action bar's Up button.</summary>
        public static void ChooseMenuItem(string idNameOrTitle)
        {
            Menu m = OpenMenu;
            if (m != null)
            {
                int[] ids = IdsOf(idNameOrTitle);
                MenuItem item = m.Items.FirstOrDefault(i => i.IsVisible && (ids.Contains(i.ItemId) || i.Title == idNameOrTitle))
                    ?? throw new InvalidOperationException("no menu item '" + idNameOrTitle + "'");
                if (!item.IsEnabled) throw new InvalidOperationException("menu item '" + idNameOrTitle + "' is disabled");
                OpenMenu = null;
                if (m.IsContext) TopActivity.OnContextItemSelected(item);
                else TopActivity.OnOptionsItemSelected(item);
            }
            else if (Dialog != null)
            {
                int index = Array.IndexOf(Dialog.Items, idNameOrTitle);
                if (index < 0) throw new InvalidOperationException("no dialog item '" + idNameOrTitle + "'");
                DialogItem(index);
            }
            else if (idNameOrTitle == "home")
                TopActivity.OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home, "home"));
            else throw new InvalidOperationException("no menu open");
            Pump();
        }

        /// <summary>Presses a button of the open dialog by its text or by "positive"/"negative"/"neutral".</summary>
        public static void DialogButton(string textOrWhich)
        {
            Dialog d = Dialog ?? throw new InvalidOperationException("no dialog open");
            d.PressButton(textOrWhich);
            Pump();
        }

        /// <summary>Picks an entry of the open dialog's item list.</summary>
        public static void DialogItem(int index)
        {
            Dialog d = Dialog ?? throw new InvalidOperationException("no dialog open");
            d.PickItem(index);
            Pump();
        }

        /// <summary>The back key: closes the open menu or cancelable dialog, else OnBackPressed.</summary>
        public static void Back()
        {
            if (OpenMenu != null) OpenMenu = null;
            else if (Dialog != null) { if (Dialog.Cancelable) Dialog.Cancel(); }
            else TopActivity?.OnBackPressed();
            Pump();
        }

        // ---- the screen as text ------------------------------------------------------------------------------

        public static string Dump()
        {
            var sb = new StringBuilder();
            Activity a = TopActivity;
            sb.Append("== ").Append(a == null ? "(no activity)" : a.GetType().Name);
            if (a != null && !string.IsNullOrEmpty(a.Title)) sb.Append(" \"").Append(a.Title).Append('"');
            sb.AppendLine(s_screenOff ? " (screen off)" : "");
            if (a != null) DumpView(sb, a.ContentRoot, 1);
            Dialog d = Dialog;
            if (d != null)
            {
                sb.Append("-- ").Append(d.GetType().Name);
                if (d.Title != null) sb.Append(": ").Append(d.Title);
                sb.AppendLine();
                if (d.Message != null) sb.Append("   ").AppendLine(d.Message);
                if (d.ContentView != null) DumpView(sb, d.ContentView, 2);
                else for (int i = 0; i < d.Items.Length; i++) sb.Append("   (").Append(i).Append(") ").AppendLine(d.Items[i]);
                foreach (string b in d.Buttons) sb.Append("   [").Append(b).AppendLine("]");
            }
            if (OpenMenu != null)
            {
                sb.AppendLine(OpenMenu.IsContext ? "-- context menu" + (OpenMenu.HeaderTitle == null ? "" : ": " + OpenMenu.HeaderTitle) : "-- menu");
                foreach (MenuItem i in OpenMenu.Items.Where(i => i.IsVisible))
                    sb.Append("   ").Append(Res.NameOf(i.ItemId, "id") ?? i.ItemId.ToString()).Append(": ").Append(i.Title)
                      .AppendLine(i.IsEnabled ? "" : " (disabled)");
            }
            for (; s_toastsDumped < Toasts.Count; s_toastsDumped++) sb.Append("-- toast: ").AppendLine(Toasts[s_toastsDumped]);
            return sb.ToString();
        }

        static void DumpView(StringBuilder sb, View v, int depth)
        {
            if (v == null || v.Visibility != ViewStates.Visible) return;
            string name = Res.NameOf(v.Id, "id");
            string state = v.Describe();
            bool show = name != null || !string.IsNullOrEmpty(state);
            if (show)
            {
                sb.Append(new string(' ', depth * 2)).Append(v.GetType().Name);
                if (name != null) sb.Append(" #").Append(name);
                if (!string.IsNullOrEmpty(state)) sb.Append(' ').Append(state);
                if (!v.Enabled) sb.Append(" (disabled)");
                sb.AppendLine();
            }
            if (v is AdapterView list && !(v is Spinner))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var texts = Visible(list.RowView(i)).Select(x => x.Describe()).Where(t => !string.IsNullOrEmpty(t));
                    sb.Append(new string(' ', depth * 2 + 2)).Append('[').Append(i).Append("] ").AppendLine(string.Join(" | ", texts));
                }
                return;
            }
            foreach (View c in v.ShownChildren) DumpView(sb, c, show ? depth + 1 : depth);
        }
    }

    /// <summary>java.util.Formatter's common conversions (%s, %d, %1$s, %.2f, %%, %n) for string resources.</summary>
    internal static class JavaFormat
    {
        internal static string Format(string format, object[] args)
        {
            int next = 0;
            return System.Text.RegularExpressions.Regex.Replace(format, @"%(?:(\d+)\$)?[-#+ 0,(]*(\d+)?(?:\.(\d+))?([sSdfxXc%n])", m =>
            {
                char conv = m.Groups[4].Value[0];
                if (conv == '%') return "%";
                if (conv == 'n') return "\n";
                int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
                object arg = index < args.Length ? args[index] : null;
                if (arg is Java.Lang.Boxed b) arg = b.Value;
                var ci = System.Globalization.CultureInfo.CurrentCulture;
                string s = conv == 'f' ? Convert.ToDouble(arg).ToString("F" + (m.Groups[3].Success ? m.Groups[3].Value : "6"), ci)
                    : conv == 'x' ? Convert.ToInt64(arg).ToString("x") : conv == 'X' ? Convert.ToInt64(arg).ToString("X")
                    : arg == null ? "null" : Convert.ToString(arg, ci);
                if (conv == 'S') s = s.ToUpperInvariant();
                return m.Groups[2].Success ? s.PadLeft(int.Parse(m.Groups[2].Value)) : s;
            });
        }
    }
}
