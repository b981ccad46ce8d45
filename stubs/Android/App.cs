// Stand-in for Mono.Android's Android.App: activities with their lifecycle run by AndroidHost.Device, the
// application, dialogs (AlertDialog, ProgressDialog, DatePickerDialog) recorded for the device, alarms on the
// device clock, pending intents and the action bar.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidHost;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    public class Application : Context
    {
        readonly List<IActivityLifecycleCallbacks> m_callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { }
        public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public virtual void OnTrimMemory(TrimMemory level) { }
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => m_callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => m_callbacks.Remove(callback);
        internal void Dispatch(Action<IActivityLifecycleCallbacks> call) { foreach (var c in m_callbacks.ToList()) call(c); }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivityDestroyed(Activity activity);
        }
    }

    public class Activity : Context
    {
        internal enum State { Initial, Created, Started, Resumed, Paused, Stopped, Destroyed }
        internal State m_state;
        internal bool m_finishing;
        internal Activity m_caller;
        internal int m_requestCode = -1;
        internal Result m_resultCode = Result.Canceled;
        internal Intent m_resultData;
        internal readonly List<(int Code, Result Result, Intent Data)> m_pendingResults = new List<(int, Result, Intent)>();
        Window m_window;
        ActionBar m_actionBar;
        Menu m_optionsMenu;

        public Intent Intent { get; set; }
        public string Title { get; set; }
        public Window Window => m_window ??= new Window(this);
        public ActionBar ActionBar => m_actionBar ??= new ActionBar(this);
        public virtual LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        internal View ContentRoot => Window.DecorView;

        public virtual void SetContentView(int layoutResId) => SetContentView(LayoutInflater.Inflate(layoutResId, null));
        public virtual void SetContentView(View view) { Window.Content.RemoveAllViews(); Window.Content.AddView(view); }
        public View FindViewById(int id) => Window.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public virtual void Finish() => Device.Finish(this);
        public virtual void FinishActivity(int requestCode) => Device.FinishChild(this, requestCode);
        public void SetResult(Result resultCode) => SetResult(resultCode, null);
        public void SetResult(Result resultCode, Intent data) { m_resultCode = resultCode; m_resultData = data; }
        public virtual void StartActivityForResult(Intent intent, int requestCode) => Device.Launch(this, intent, requestCode);
        public void StartActivityForResult(Type type, int requestCode) => StartActivityForResult(new Intent(this, type), requestCode);
        public void RunOnUiThread(Action action) => Device.RunOnUi(action);
        public virtual void RegisterForContextMenu(View view) => view.m_contextMenuOwner = this;
        public virtual void InvalidateOptionsMenu() => m_optionsMenu = null;

        /// <summary>
        /// Every permission is reported as granted here, through a call posted to the device;
        /// Android asks the user and may deny.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode) =>
            Device.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();
        public virtual bool OnSearchRequested() => false;
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnContextItemSelected(IMenuItem item) => false;
        public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }

        /// <summary>The options menu, created once (and again after InvalidateOptionsMenu), prepared on every open.</summary>
        internal Menu OptionsMenu()
        {
            if (m_optionsMenu == null)
            {
                var m = new Menu(false);
                if (!OnCreateOptionsMenu(m)) return null;
                m_optionsMenu = m;
            }
            return OnPrepareOptionsMenu(m_optionsMenu) ? m_optionsMenu : null;
        }

        void Dispatch(State state, Action run, Action<Application.IActivityLifecycleCallbacks> callback)
        {
            run();
            m_state = state;
            Device.Application?.Dispatch(callback);
        }

        /// <summary>
        /// OnCreate always receives a null bundle in this stub, while Android passes the saved
        /// state when an activity is re-created.
        /// </summary>
        internal void PerformCreate() => Dispatch(State.Created, () => OnCreate(null), c => c.OnActivityCreated(this, null));
        internal void PerformStart() => Dispatch(State.Started, OnStart, c => c.OnActivityStarted(this));
        internal void PerformResume() => Dispatch(State.Resumed, OnResume, c => c.OnActivityResumed(this));
        internal void PerformPause() => Dispatch(State.Paused, OnPause, c => c.OnActivityPaused(this));
        internal void PerformStop() => Dispatch(State.Stopped, OnStop, c => c.OnActivityStopped(this));
        internal void PerformDestroy() => Dispatch(State.Destroyed, OnDestroy, c => c.OnActivityDestroyed(this));
        internal void CallNewIntent(Intent intent) => OnNewIntent(intent);

        /// <summary>Out of sight: paused, then stopped.</summary>
        internal void PerformHide()
        {
            if (m_state == State.Resumed) PerformPause();
            if (m_state == State.Paused) PerformStop();
        }

        /// <summary>Back on top: pending results, then OnRestart/OnStart when stopped, then OnResume.</summary>
        internal void BringBack()
        {
            foreach (var r in m_pendingResults.ToList())
            {
                m_pendingResults.Remove(r);
                OnActivityResult(r.Code, r.Result, r.Data);
            }
            if (m_state == State.Stopped)
            {
                OnRestart();
                PerformStart();
            }
            if (m_state == State.Started || m_state == State.Paused) PerformResume();
        }
    }

    public class ListActivity : Activity
    {
        ListView m_hooked;

        public ListView ListView
        {
            get
            {
                var list = (ListView)FindViewById(Android.Resource.Id.List);
                if (list == null)
                {
                    list = new ListView(this) { Id = Android.Resource.Id.List };
                    SetContentView(list);
                }
                if (list != m_hooked)
                {
                    m_hooked = list;
                    list.ItemClick += (s, e) => OnListItemClick(list, e.View, e.Position, e.Id);
                    list.EmptyView = FindViewById(Android.Resource.Id.Empty);
                }
                return list;
            }
        }

        public IListAdapter ListAdapter
        {
            get => ListView.Adapter;
            set => ListView.Adapter = value;
        }

        public override void SetContentView(View view)
        {
            base.SetContentView(view);
            if (FindViewById(Android.Resource.Id.List) != null) _ = ListView;
        }

        protected virtual void OnListItemClick(ListView l, View v, int position, long id) { }
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Activity m_activity;
        internal ActionBar(Activity activity) { m_activity = activity; }

        View m_custom;
        bool m_showing = true, m_showCustom;

        public string Title { get => m_activity.Title; set => m_activity.Title = value; }
        public void Hide() { m_showing = false; Sync(); }
        /// <summary>
        /// This does nothing in this stub; on Android it changes the action bar's background.
        /// </summary>
        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable d) { }
        /// <summary>
        /// This is ignored in this stub; on Android it shows or hides the up affordance in the
        /// action bar.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { }
        public void SetDisplayShowCustomEnabled(bool showCustom) { m_showCustom = showCustom; Sync(); }
        public void SetCustomView(View view, LayoutParams layoutParams) { m_custom = view; Sync(); }

        /// <summary>The custom view sits in the decor's bar, where the device can find and tap it.</summary>
        void Sync()
        {
            ViewGroup bar = m_activity.Window.Bar;
            bar.RemoveAllViews();
            if (m_custom != null) bar.AddView(m_custom);
            bar.Visibility = m_showing && m_showCustom ? ViewStates.Visible : ViewStates.Gone;
        }

        public class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { }
        }
    }

    public class Dialog : Java.Lang.Object
    {
        bool m_created;

        public Dialog(Context context) { Context = context; OwnerActivity = context as Activity; }

        public Context Context { get; }
        internal Activity OwnerActivity { get; }
        public LayoutInflater LayoutInflater => LayoutInflater.From(Context);
        public bool IsShowing => Device.IsShowing(this);

        // What the device shows of the dialog (AndroidHost.Device.Dialog / Dump)
        public string Title { get; protected set; }
        public string Message { get; protected set; }
        public View ContentView { get; private set; }
        public bool Cancelable { get; private set; } = true;
        /// <summary>The entries to choose from: the item list, or the rows of a list in the content.</summary>
        public virtual string[] Items => ContentList == null ? new string[0]
            : Enumerable.Range(0, ContentList.Count).Select(i => ContentList.RowView(i).Texts().FirstOrDefault() ?? "").ToArray();
        public virtual string[] Buttons => new string[0];
        AdapterView ContentList => ContentView as AdapterView ?? ContentView?.Descendants().OfType<AdapterView>().FirstOrDefault();

        public void SetTitle(string title) => Title = title;
        public void SetCancelable(bool flag) => Cancelable = flag;
        /// <summary>
        /// This is ignored in this stub; on Android a touch outside the dialog then cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void SetContentView(View view) => ContentView = view;

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        public void Show()
        {
            if (!m_created) { m_created = true; OnCreate(null); }
            Device.ShowDialog(this);
        }

        public void Dismiss()
        {
            if (!IsShowing) return;
            Device.HideDialog(this);
        }

        /// <summary>
        /// Cancel only dismisses in this stub; Android also notifies the dialog's cancel listener.
        /// </summary>
        public void Cancel() => Dismiss();

        internal virtual void PressButton(string textOrWhich) => throw new InvalidOperationException("the dialog has no buttons");

        internal virtual void PickItem(int index)
        {
            (ContentList ?? throw new InvalidOperationException("the dialog has no items")).ClickRow(index);
        }
    }

    public class AlertDialog : Dialog
    {
        internal string[] m_items;
        internal EventHandler<DialogClickEventArgs> m_itemsHandler;
        internal readonly SortedDictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> m_buttons =
            new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

        protected AlertDialog(Context context) : base(context) { }

        internal void SetMessage(string message) => Message = message;
        public override string[] Items => m_items ?? base.Items;
        public override string[] Buttons => m_buttons.Values.Select(b => b.Text).ToArray();

        internal override void PressButton(string textOrWhich)
        {
            int which = textOrWhich.ToLowerInvariant() switch { "positive" => -1, "negative" => -2, "neutral" => -3, _ => 0 };
            if (which == 0) which = m_buttons.FirstOrDefault(b => b.Value.Text == textOrWhich).Key;
            if (which == 0 && int.TryParse(textOrWhich, out int n)) which = n;
            if (!m_buttons.TryGetValue(which, out var button)) throw new InvalidOperationException("no button '" + textOrWhich + "'");
            button.Handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        internal override void PickItem(int index)
        {
            if (m_items == null) { base.PickItem(index); return; }
            if (index < 0 || index >= m_items.Length) throw new ArgumentOutOfRangeException(nameof(index));
            m_itemsHandler?.Invoke(this, new DialogClickEventArgs(index));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context m_context;
            readonly List<Action<AlertDialog>> m_steps = new List<Action<AlertDialog>>();

            public Builder(Context context) { m_context = context; }

            Builder Step(Action<AlertDialog> step) { m_steps.Add(step); return this; }
            string Str(int resId) => m_context.GetString(resId);

            public Builder SetTitle(string title) => Step(d => d.SetTitle(title));
            public Builder SetTitle(int resId) => SetTitle(Str(resId));
            public Builder SetMessage(string message) => Step(d => d.SetMessage(message));
            public Builder SetMessage(int resId) => SetMessage(Str(resId));
            /// <summary>
            /// The icon is dropped in this stub, whereas Android shows it in the dialog's title.
            /// </summary>
            public Builder SetIcon(int resId) => this;
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) =>
                Step(d => { d.m_items = items; d.m_itemsHandler = handler; });
            public Builder SetPositiveButton(int resId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.m_buttons[-1] = (Str(resId), handler));
            public Builder SetNegativeButton(int resId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.m_buttons[-2] = (Str(resId), handler));

            public AlertDialog Create()
            {
                var d = new AlertDialog(m_context);
                foreach (var step in m_steps) step(d);
                return d;
            }

            public AlertDialog Show()
            {
                AlertDialog d = Create();
                d.Show();
                return d;
            }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        ProgressDialog(Context context) : base(context) { }

        /// <summary>
        /// The indeterminate argument is ignored in this stub; Android uses it to choose between a
        /// spinning indicator and a progress bar.
        /// </summary>
        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
        {
            var d = new ProgressDialog(context);
            d.SetTitle(title);
            d.SetMessage(message);
            d.SetCancelable(cancelable);
            d.Show();
            return d;
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        readonly EventHandler<DateSetEventArgs> m_callback;

        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            m_callback = callBack;
            UpdateDate(year, monthOfYear, dayOfMonth);
            m_buttons[-1] = (context.GetString(Android.Resource.String.Ok), (s, e) => m_callback?.Invoke(this, new DateSetEventArgs(Date)));
            m_buttons[-2] = (context.GetString(Android.Resource.String.Cancel), null);
        }

        public DateTime Date { get; private set; }

        /// <summary>Sets the picked date (monthOfYear counts from 0, as on Android).</summary>
        public void UpdateDate(int year, int monthOfYear, int dayOfMonth)
        {
            Date = new DateTime(year, monthOfYear + 1, dayOfMonth);
            Message = Date.ToString("yyyy-MM-dd");
        }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DateTime date) { Date = date; }
            public DateTime Date { get; }
        }
    }

    public enum AlarmType { Rtc = 1 }

    /// <summary>Alarms on the device clock; AndroidHost.Device fires them when the clock passes them.</summary>
    public class AlarmManager : Java.Lang.Object
    {
        public interface IOnAlarmListener
        {
            void OnAlarm();
        }

        /// <summary>An alarm for the same listener replaces the earlier one, as on Android.</summary>
        public void Set(AlarmType type, long triggerAtMillis, string tag, IOnAlarmListener listener, Handler targetHandler)
        {
            Device.Alarms.RemoveAll(a => a.Listener == listener);
            Device.Alarms.Add((triggerAtMillis, listener));
        }

        public void Cancel(IOnAlarmListener listener) => Device.Alarms.RemoveAll(a => a.Listener == listener);
        /// <summary>
        /// This does nothing in this stub, whereas on Android it cancels the alarm set with that
        /// pending intent.
        /// </summary>
        public void Cancel(PendingIntent operation) { }
    }

    [Flags]
    public enum PendingIntentFlags { CancelCurrent = 0x10000000 }

    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent) { IntentSender = new IntentSender { Intent = intent }; }
        public IntentSender IntentSender { get; }
        /// <summary>
        /// The request code and flags are ignored in this stub, and a new object is returned every
        /// time; Android may return or cancel a matching existing pending intent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
    }
}
