// Stand-in for Android.Widget: text, buttons, check boxes, images, layouts, the list view with its adapters and filters, pickers and toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";
        IInputFilter[] filters = new IInputFilter[0];

        public TextView(Context context) : base(context) { }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var set = (XmlAttributeSet)attrs;
            Text = Android.Content.Res.ResourceTable.Resolve(set?.Android("text"));
            Hint = Android.Content.Res.ResourceTable.Resolve(set?.Android("hint"));
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId) { Handled = handled; ActionId = actionId; }
            public ImeAction ActionId { get; }
            public bool Handled { get; set; }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public event EventHandler<EditorActionEventArgs> EditorAction;

        public string Text
        {
            get => text;
            set => Replace(value, new SpannableString(""));
        }

        public ICharSequence TextFormatted
        {
            get => new SpannableString(text);
            // Only the plain text is kept in this stub, and any spans are dropped, unlike Android,
            // which keeps the styled sequence as it is set.
            set => Text = value?.ToString();
        }

        public string Hint { get; set; }

        public string Error { get; set; }

        internal Color? TextColor { get; private set; }

        public void SetText(int resid) => Text = Context.GetString(resid);

        public void SetTextColor(Color color) => TextColor = color;

        /// <summary>
        /// A null array gives no filters in this stub, unlike Android, which throws an
        /// IllegalArgumentException.
        /// </summary>
        public void SetFilters(IInputFilter[] filters) => this.filters = filters ?? new IInputFilter[0];

        // As the keyboard replaces the whole text: the filters see the current text as destination.
        internal void Type(string value) => Replace(value, new SpannableString(text));

        void Replace(string value, ISpanned dest)
        {
            value ??= "";
            foreach (var filter in filters)
            {
                var filtered = filter.FilterFormatted(new Java.Lang.String(value), 0, value.Length, dest, 0, dest.Length());
                if (filtered != null)
                {
                    value = filtered.ToString();
                }
            }
            var before = text.Length;
            text = value;
            TextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(value), 0, before, value.Length));
        }

        internal bool OnEditorAction(ImeAction action)
        {
            var args = new EditorActionEventArgs(true, action);
            var handler = EditorAction;
            handler?.Invoke(this, args);
            return handler != null && args.Handled;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public abstract class CompoundButton : Button
    {
        bool isChecked;

        protected CompoundButton(Context context) : base(context) { }

        protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var value = ((XmlAttributeSet)attrs)?.Android("checked");
            isChecked = value != null && bool.Parse(value);
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal int ImageResource { get; private set; }

        public void SetImageResource(int resId) => ImageResource = resId;

        /// <summary>
        /// The drawable is not kept in this stub. Only the stored resource id is reset to zero,
        /// whereas Android shows the drawable.
        /// </summary>
        public void SetImageDrawable(Drawable drawable) => ImageResource = 0;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Space : View
    {
        public Space(Context context) : base(context) { }
        public Space(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// The style attribute is ignored in this stub, unlike Android, which applies its default
        /// style values.
        /// </summary>
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }

        // Children overlap, later ones on top: a visible fragment's view hides what was added before it (a fragment in an inner container stays under those of this one).
        internal override bool IsChildShown(View child)
        {
            for (int i = ChildCount - 1; i >= 0 && GetChildAt(i) != child; i--)
            {
                if (GetChildAt(i).IsFragmentView && GetChildAt(i).Visibility == ViewStates.Visible)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class DatePicker : View
    {
        internal DatePicker(Context context) : base(context) { }
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int DayOfMonth { get; private set; }

        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            Year = year;
            Month = month;
            DayOfMonth = dayOfMonth;
        }
    }

    public class TimePicker : View
    {
        internal TimePicker(Context context) : base(context) { }
        public int Hour { get; set; }
        public int Minute { get; set; }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    // Its children are the adapter's rows: GetView for each position, again after NotifyDataSetChanged.
    public class ListView : AdapterView
    {
        IListAdapter adapter;
        bool renderPending;

        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal int SelectedPosition { get; private set; } = -1;

        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter old)
                {
                    old.Changed -= RequestRender;
                }
                adapter = value;
                if (adapter is BaseAdapter added)
                {
                    added.Changed += RequestRender;
                }
                RequestRender();
            }
        }

        /// <summary>
        /// Only the position is stored in this stub. Android also selects that row and scrolls it
        /// into view.
        /// </summary>
        public void SetSelection(int position) => SelectedPosition = position;

        void RequestRender()
        {
            if (!renderPending)
            {
                renderPending = true;
                Post(Render);
            }
        }

        internal void Render()
        {
            renderPending = false;
            var old = Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();
            RemoveAllViews();
            // Every row of the adapter gets a view here, unlike Android, which creates views only
            // for the rows that fit on screen. A convertView is offered by position from the
            // previous render, not from a recycler.
            for (int i = 0; adapter != null && i < adapter.Count; i++)
            {
                AddView(adapter.GetView(i, i < old.Count ? old[i] : null, this));
            }
        }

        public bool PerformItemClick(View view, int position, long id)
        {
            var handler = ItemClick;
            handler?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            return handler != null;
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        bool IsEnabled(int position);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool IsEnabled(int position) => true;
        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.Wrap(this[position]);
    }

    public class ArrayAdapter : BaseAdapter
    {
        readonly int resource;
        readonly int textViewResourceId;
        internal readonly List<object> Items;

        internal ArrayAdapter(Context context, int resource, int textViewResourceId, IEnumerable<object> objects)
        {
            Context = context;
            this.resource = resource;
            this.textViewResourceId = textViewResourceId;
            Items = objects.ToList();
        }

        public Context Context { get; }

        public override int Count => Items.Count;

        public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.Wrap(Items[position]);

        public override long GetItemId(int position) => position;

        public int GetPosition(Java.Lang.Object item) => Items.FindIndex(i => Equals(Java.Lang.Object.Wrap(i), item));

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.FromContext(Context).Inflate(resource, parent, false);
            var text = textViewResourceId == 0 ? (TextView)view : view.FindViewById<TextView>(textViewResourceId);
            text.Text = Items[position]?.ToString();
            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, objects.Cast<object>()) { }

        public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId, objects.Cast<object>()) { }

        public new T GetItem(int position) => (T)Items[position];
    }

    public interface IFilterable
    {
        Filter Filter { get; }
    }

    // Filtering runs on a worker thread, one request after the other; results are published on the UI thread.
    public abstract class Filter : Java.Lang.Object
    {
        Task last = Task.CompletedTask;

        public class FilterResults : Java.Lang.Object
        {
            public Java.Lang.Object Values { get; set; }
            public int Count { get; set; }
        }

        protected abstract FilterResults PerformFiltering(ICharSequence constraint);

        protected abstract void PublishResults(ICharSequence constraint, FilterResults results);

        public void InvokeFilter(string constraint)
        {
            var text = constraint == null ? null : new Java.Lang.String(constraint);
            lock (this)
            {
                // Each request is chained after the previous one, so every constraint is filtered
                // and published in order. Android cancels a request that has not started yet when
                // a newer one arrives.
                last = last.ContinueWith(_ =>
                {
                    FilterResults results;
                    try
                    {
                        results = PerformFiltering(text);
                    }
                    catch (System.Exception)
                    {
                        results = new FilterResults();
                    }
                    Looper.MainLooper.Enqueue(() => PublishResults(text, results), 0, null);
                }, TaskScheduler.Default);
            }
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        Toast(string text, ToastLength duration)
        {
            Text = text;
            Duration = duration;
        }

        internal string Text { get; }

        internal ToastLength Duration { get; }

        internal bool Cancelled { get; private set; }

        /// <summary>
        /// The context is not used in this stub. Android needs it to build the toast's view.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

        public void Show() => DeviceHost.ShowToast(this);

        /// <summary>
        /// Cancel only sets a flag in this stub. Android hides the toast if it is showing, or keeps
        /// it from showing.
        /// </summary>
        public void Cancel() => Cancelled = true;
    }
}
