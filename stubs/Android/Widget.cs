// Stand-in for Mono.Android's Android.Widget: text views, buttons, check boxes, images, layouts, progress and seek
// bars, lists and spinners driven by adapters (rows are made by the adapter on demand), and toasts (recorded in
// AndroidHost.Device.Toasts).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using AndroidHost;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ToastLength { Short = 0 }

    public class TextView : View
    {
        string m_text = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get => m_text;
            set
            {
                m_text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs());
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
            }
        }

        public string Hint { get; set; }
        public InputTypes InputType { get; set; }
        public GravityFlags Gravity { get; set; }
        public float TextSize { get; set; } = 14;
        public ITransformationMethod TransformationMethod { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetText(string text, BufferType type) => Text = text;
        public int Length() => m_text.Length;
        /// <summary>
        /// These calls are ignored in this stub; Android changes the text's color, typeface, line
        /// mode and selection on focus.
        /// </summary>
        public void SetTextColor(Color color) { }
        public void SetTextColor(ColorStateList colors) { }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { }
        public void SetSingleLine(bool singleLine) { }
        public void SetSelectAllOnFocus(bool selectAllOnFocus) { }

        internal override string Describe()
        {
            bool password = TransformationMethod is PasswordTransformationMethod
                || (InputType & InputTypes.MaskVariation) == InputTypes.TextVariationPassword;
            if (m_text.Length == 0) return Hint == null ? (this is EditText ? "\"\"" : null) : "(hint: " + Hint + ")";
            return "\"" + (password ? new string('•', m_text.Length) : m_text.Replace("\n", "\\n")) + "\"";
        }

        public enum BufferType { Normal = 0 }

        public class EditorActionEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public void SelectAll() { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
    }

    public class CompoundButton : Button
    {
        bool m_checked;
        public CompoundButton(Context context) : base(context) { }

        public bool Checked
        {
            get => m_checked;
            set
            {
                if (m_checked == value) return;
                m_checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs());
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public void Toggle() => Checked = !Checked;

        /// <summary>
        /// Returns true even when no Click handler is attached, whereas Android's CompoundButton
        /// returns whether a click listener handled the click; in both the toggle comes before
        /// Click is raised.
        /// </summary>
        public override bool PerformClick()
        {
            Toggle();
            base.PerformClick();
            return true;
        }

        internal override string Describe() => (m_checked ? "[x] " : "[ ] ") + Text;

        public class CheckedChangeEventArgs : EventArgs { }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        internal Drawable Drawable { get; private set; }
        public void SetImageResource(int resId) => Drawable = resId == 0 ? null : Context.Resources.GetDrawable(resId);
        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
        public void SetScaleType(ScaleType scaleType) { }

        internal override string Describe() => Drawable == null ? null : "<" + Drawable.Name + ">";

        public sealed class ScaleType
        {
            ScaleType() { }
            public static readonly ScaleType Center = new ScaleType();
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }
        public bool BaselineAligned { get; set; } = true;

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; }
            public float Weight { get; set; }
        }
    }

    public class ProgressBar : View
    {
        int m_progress;
        public ProgressBar(Context context) : base(context) { }

        public bool Indeterminate { get; set; }
        /// <summary>
        /// Lowering Max does not pull an already larger progress down here, whereas Android's
        /// setMax clamps the progress to the new maximum.
        /// </summary>
        public int Max { get; set; } = 100;
        public int Progress { get => m_progress; set => SetProgress(value); }

        internal virtual void SetProgress(int value) => m_progress = Math.Max(0, Math.Min(Max, value));
        internal override string Describe() => Indeterminate ? "(busy)" : m_progress + "/" + Max;
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context) { }

        public int KeyProgressIncrement { get; set; } = 1;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        internal override void SetProgress(int value)
        {
            int old = Progress;
            base.SetProgress(value);
            if (Progress != old) ProgressChanged?.Invoke(this, new ProgressChangedEventArgs());
        }

        public class ProgressChangedEventArgs : EventArgs { }
    }

    // ---- adapters and adapter views -------------------------------------------------------------------------

    public interface IAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter { }
    public interface ISpinnerAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        internal event Action Changed;

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool HasStableIds => false;
        public virtual bool AreAllItemsEnabled() => true;
        public virtual bool IsEnabled(int position) => true;
        public virtual int GetItemViewType(int position) => 0;
        public virtual int ViewTypeCount => 1;
        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
        public virtual void NotifyDataSetChanged() => Changed?.Invoke();
        public virtual void NotifyDataSetInvalidated() => Changed?.Invoke();
    }

    public class ArrayAdapter : BaseAdapter
    {
        readonly int m_resource, m_textViewId;
        readonly System.Collections.IList m_objects;

        public ArrayAdapter(Context context, int resource, int textViewResourceId, System.Collections.IList objects)
        {
            Context = context; m_resource = resource; m_textViewId = textViewResourceId; m_objects = objects;
        }

        public Context Context { get; }
        public override int Count => m_objects.Count;
        public override Java.Lang.Object GetItem(int position) => m_objects[position]?.ToString();
        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View v = convertView ?? LayoutInflater.From(Context).Inflate(m_resource, parent, false);
            var text = (TextView)(m_textViewId == 0 ? v : v.FindViewById(m_textViewId));
            text.Text = m_objects[position]?.ToString();
            return v;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        readonly IList<T> m_items;
        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects)
            : base(context, resource, textViewResourceId, objects as System.Collections.IList ?? objects.ToList()) { m_items = objects; }
        public new T GetItem(int position) => m_items[position];
    }

    public class AdapterView : ViewGroup
    {
        IAdapter m_adapter;
        readonly Dictionary<int, View> m_rows = new Dictionary<int, View>();
        View m_emptyView;

        public AdapterView(Context context) : base(context) { }

        internal IAdapter RawAdapter
        {
            get => m_adapter;
            set
            {
                if (m_adapter is BaseAdapter old) old.Changed -= DataChanged;
                m_adapter = value;
                if (m_adapter is BaseAdapter now) now.Changed += DataChanged;
                DataChanged();
            }
        }

        public int Count => m_adapter?.Count ?? 0;
        public virtual int SelectedItemPosition { get; protected set; } = -1;
        public View EmptyView { get => m_emptyView; set { m_emptyView = value; UpdateEmpty(); } }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>The rows the adapter makes, one per position, kept until the data changes.</summary>
        internal override IEnumerable<View> ShownChildren => Enumerable.Range(0, Count).Select(RowView);

        internal View RowView(int position)
        {
            if (position < 0 || position >= Count) throw new ArgumentOutOfRangeException(nameof(position));
            if (!m_rows.TryGetValue(position, out View row))
            {
                row = MakeRow(position);
                row.Parent = this;
                m_rows[position] = row;
            }
            return row;
        }

        /// <summary>
        /// The adapter is always asked with a null convertView and each row is kept per position,
        /// whereas Android recycles row views and passes them back, so adapter code that reuses
        /// convertView only runs its null branch here.
        /// </summary>
        internal virtual View MakeRow(int position) => m_adapter.GetView(position, null, this);

        protected virtual void DataChanged()
        {
            foreach (View r in m_rows.Values) r.Parent = null;
            m_rows.Clear();
            UpdateEmpty();
        }

        void UpdateEmpty()
        {
            if (m_emptyView == null) return;
            bool empty = Count == 0;
            m_emptyView.Visibility = empty ? ViewStates.Visible : ViewStates.Gone;
            Visibility = empty ? ViewStates.Gone : ViewStates.Visible;
        }

        /// <summary>A tap on a row (ItemClick with the row the adapter made).</summary>
        internal void ClickRow(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs(RowView(position), position, m_adapter.GetItemId(position)));

        internal void FireSelected(int position)
        {
            if (position >= 0) ItemSelected?.Invoke(this, new ItemSelectedEventArgs(RowView(position), position, m_adapter.GetItemId(position)));
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(View view, int position, long id) { View = view; Position = position; Id = id; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(View view, int position, long id) : base(view, position, id) { }
        }

        public class AdapterContextMenuInfo : Java.Lang.Object, IContextMenuContextMenuInfo
        {
            public AdapterContextMenuInfo(int position) { Position = position; }
            public int Position { get; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context) { }

        public IListAdapter Adapter { get => (IListAdapter)RawAdapter; set => RawAdapter = value; }
        public Color CacheColorHint { get; set; }
        public int CheckedItemPosition { get; private set; } = -1;
        /// <summary>
        /// Records the position whatever the choice mode, whereas Android ignores this call when
        /// the list's choice mode is none.
        /// </summary>
        public void SetItemChecked(int position, bool value)
        {
            if (value) CheckedItemPosition = position;
            else if (CheckedItemPosition == position) CheckedItemPosition = -1;
        }
    }

    /// <summary>A drop-down; selection changes are reported (ItemSelected) from the UI loop, as after a layout pass.</summary>
    public class Spinner : AdapterView
    {
        int m_notified = -1;
        public Spinner(Context context) : base(context) { }

        public ISpinnerAdapter Adapter { get => (ISpinnerAdapter)RawAdapter; set => RawAdapter = value; }

        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            Device.Post(Notify);
        }

        protected override void DataChanged()
        {
            base.DataChanged();
            if (Count > 0 && SelectedItemPosition < 0) SetSelection(0);
            else if (Count == 0 && SelectedItemPosition >= 0) SetSelection(-1);
            else if (SelectedItemPosition >= Count) SetSelection(Count - 1);
        }

        void Notify()
        {
            if (m_notified == SelectedItemPosition) return;
            m_notified = SelectedItemPosition;
            // A position of -1 raises nothing here, whereas Android reports it through
            // NothingSelected.
            FireSelected(SelectedItemPosition);
        }

        internal override View MakeRow(int position) => ((BaseAdapter)RawAdapter)?.GetDropDownView(position, null, this) ?? base.MakeRow(position);
        internal override IEnumerable<View> ShownChildren => Enumerable.Empty<View>();

        internal override string Describe()
        {
            if (SelectedItemPosition < 0 || SelectedItemPosition >= Count) return "(none)";
            return "\"" + string.Join(" | ", RowView(SelectedItemPosition).Texts()) + "\" (" + SelectedItemPosition + " of " + Count + ")";
        }
    }

    public class Toast : Java.Lang.Object
    {
        readonly string m_text;
        Toast(string text) { m_text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        /// <summary>
        /// Only the text is recorded in Device.Toasts; nothing is shown and the duration is
        /// ignored, unlike Android.
        /// </summary>
        public void Show() => Device.Toasts.Add(m_text);
    }
}
