// Stand-in for AndroidX.RecyclerView and the adapter views of Android.Widget (Spinner, ListView,
// BaseAdapter, ArrayAdapter): every item is bound through the app's adapter, so rows are real views.
// Binding runs in a layout pass posted to the main looper, as a layout follows a change on Android.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.RecyclerView.Widget
{
    public partial class RecyclerView : ViewGroup, IRows
    {
        public const int NoPosition = -1;

        Adapter adapter;
        LayoutManager layout;
        readonly List<ViewHolder> holders = new List<ViewHolder>();
        bool pending;
        bool binding;

        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void SetAdapter(Adapter adapter)
        {
            this.adapter?.Views.Remove(this);
            this.adapter?.OnDetachedFromRecyclerView(this);
            this.adapter = adapter;
            adapter?.Views.Add(this);
            foreach (var h in holders)
            {
                h.Position = NoPosition;
            }
            holders.Clear();
            base.RemoveAllViews();
            RequestRows();
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            this.layout = layout;
            RequestRows();
        }

        /// <summary>
        /// Decorations are dropped in this stub, unlike RecyclerView, which keeps each added
        /// decoration and uses it for item offsets and drawing.
        /// </summary>
        public void AddItemDecoration(ItemDecoration decor)
        {
        }

        internal void RequestRows()
        {
            if (pending)
            {
                return;
            }
            pending = true;
            Device.Post(() =>
            {
                pending = false;
                BindRows();
            });
        }

        /// <summary>The layout pass; the adapter may not be told of changes while it runs.</summary>
        void BindRows()
        {
            binding = true;
            try
            {
                BindAll();
            }
            finally
            {
                binding = false;
            }
        }

        /// <summary>Binds every item: a holder per position, made again only when its view type changes.</summary>
        void BindAll()
        {
            // Without a layout manager a RecyclerView lays out nothing.
            int count = adapter != null && layout != null ? adapter.ItemCount : 0;
            // Every item from 0 to ItemCount gets a holder and a bind in each pass, unlike
            // RecyclerView, which binds only the items that fit on screen and recycles holders as
            // they scroll out.
            for (int i = 0; i < count; i++)
            {
                int type = adapter.GetItemViewType(i);
                if (i >= holders.Count || holders[i].ItemViewType != type)
                {
                    var holder = adapter.CreateViewHolder(this, type);
                    if (i < holders.Count)
                    {
                        holders[i].Position = NoPosition;
                        holders[i] = holder;
                    }
                    else
                    {
                        holders.Add(holder);
                    }
                }
                holders[i].Position = i;
                adapter.OnBindViewHolder(holders[i], i);
            }
            foreach (var h in holders.Skip(count))
            {
                h.Position = NoPosition;
            }
            holders.RemoveRange(count, holders.Count - count);
            base.RemoveAllViews();
            foreach (var h in holders)
            {
                base.AddView(h.ItemView, -1);
            }
        }

        public IEnumerable<View> Rows() => holders.Select(h => h.ItemView).ToList();

        public void ClickRow(int index) => holders[index].ItemView.PerformClick();

        public abstract partial class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Views = new List<RecyclerView>();

            protected Adapter()
            {
            }

            protected Adapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
            {
            }

            public abstract int ItemCount { get; }

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public virtual int GetItemViewType(int position) => 0;

            public virtual void OnDetachedFromRecyclerView(RecyclerView recyclerView)
            {
            }

            public ViewHolder CreateViewHolder(ViewGroup parent, int viewType)
            {
                var holder = OnCreateViewHolder(parent, viewType);
                holder.ItemViewType = viewType;
                return holder;
            }

            // Each change binds all items again in the next layout pass.
            public void NotifyDataSetChanged() => Changed();
            public void NotifyItemChanged(int position) => Changed();

            void Changed()
            {
                if (Views.Any(v => v.binding))
                {
                    throw new InvalidOperationException("Cannot call this method while RecyclerView is computing a layout or scrolling");
                }
                foreach (var v in Views.ToList())
                {
                    v.RequestRows();
                }
            }
        }

        public abstract partial class ViewHolder : Java.Lang.Object
        {
            public ViewHolder(View itemView)
            {
                ItemView = itemView;
            }

            public View ItemView { get; }
            public int ItemViewType { get; internal set; }
            internal int Position { get; set; } = NoPosition;
            public int AdapterPosition => Position;
            public int AbsoluteAdapterPosition => Position;
        }

        public abstract partial class LayoutManager : Java.Lang.Object
        {
        }

        public abstract partial class ItemDecoration : Java.Lang.Object
        {
        }
    }

    public partial class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        public LinearLayoutManager(Context context)
        {
        }
    }

    public partial class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        /// <summary>
        /// Both arguments are ignored and nothing is drawn, unlike Android's DividerItemDecoration,
        /// which draws a divider between items along the given orientation.
        /// </summary>
        public DividerItemDecoration(Context context, int orientation)
        {
        }
    }
}

namespace Android.Widget
{
    /// <summary>Views that show the items of a BaseAdapter; a layout pass makes their rows.</summary>
    public abstract partial class AdapterView : ViewGroup, IRows
    {
        public const int InvalidPosition = -1;

        BaseAdapter adapter;
        protected readonly List<View> rows = new List<View>();
        bool pending;

        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public virtual BaseAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter?.Views.Remove(this);
                adapter = value;
                value?.Views.Add(this);
                OnAdapterChanged();
                RequestRows();
            }
        }

        public int Count => adapter?.Count ?? 0;

        public virtual int SelectedItemPosition => InvalidPosition;

        public Java.Lang.Object SelectedItem => SelectedItemPosition >= 0 && SelectedItemPosition < Count ? adapter.GetItem(SelectedItemPosition) : null;

        public virtual void SetSelection(int position)
        {
        }

        protected virtual void OnAdapterChanged()
        {
        }

        internal void RequestRows()
        {
            if (pending)
            {
                return;
            }
            pending = true;
            Device.Post(() =>
            {
                pending = false;
                Layout();
            });
        }

        protected abstract void Layout();

        /// <summary>The rows again from the adapter, each old row offered back as convertView.</summary>
        protected void BindRows(bool dropDown)
        {
            var old = rows.ToList();
            rows.Clear();
            for (int i = 0; i < Count; i++)
            {
                var convert = i < old.Count ? old[i] : null;
                rows.Add(dropDown ? adapter.GetDropDownView(i, convert, this) : adapter.GetView(i, convert, this));
            }
        }

        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null)
            {
                return false;
            }
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        protected void OnItemSelected(View view, int position, long id) =>
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, view, position, id));

        public IEnumerable<View> Rows() => rows.ToList();

        public abstract void ClickRow(int index);

        /// <summary>The texts a row shows, for the host's screen.</summary>
        internal static string TextOf(View v)
        {
            if (v == null || v.Visibility != ViewStates.Visible)
            {
                return "";
            }
            if (v is ViewGroup g)
            {
                return string.Join(" ", g.Children.Select(TextOf).Where(t => t.Length > 0));
            }
            return v.Describe() ?? "";
        }

        public partial class ItemClickEventArgs : EventArgs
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

        public partial class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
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

    /// <summary>
    /// A spinner shows its selected item; the items of its drop-down are the rows. As on Android, a
    /// layout pass tells ItemSelected when the selection differs from the one last told, so a new
    /// adapter tells its first item.
    /// </summary>
    public partial class Spinner : AdapterView
    {
        int next = InvalidPosition;
        int told = InvalidPosition;
        long toldId = long.MinValue;

        public Spinner(Context context) : base(context)
        {
        }

        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public override int SelectedItemPosition => next;

        public override void SetSelection(int position)
        {
            next = position;
            RequestRows();
        }

        protected override void OnAdapterChanged()
        {
            next = Count > 0 ? 0 : InvalidPosition;
            told = InvalidPosition;
            toldId = long.MinValue;
        }

        protected override void Layout()
        {
            BindRows(true);
            var shown = ChildCount > 0 ? GetChildAt(0) : null;
            base.RemoveAllViews();
            if (next >= Count)
            {
                next = Count > 0 ? Count - 1 : InvalidPosition;
            }
            if (next < 0)
            {
                return;
            }
            var view = Adapter.GetView(next, shown, this);
            base.AddView(view, -1);
            long id = Adapter.GetItemId(next);
            if (next != told || id != toldId)
            {
                told = next;
                toldId = id;
                OnItemSelected(view, next, id);
            }
        }

        public override void ClickRow(int index) => SetSelection(index);

        public override string Describe() => ChildCount > 0 ? TextOf(GetChildAt(0)) : "";
    }

    public partial class ListView : AdapterView
    {
        public ListView(Context context) : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected override void Layout()
        {
            BindRows(false);
            base.RemoveAllViews();
            foreach (var r in rows)
            {
                base.AddView(r, -1);
            }
        }

        public override void ClickRow(int index) => PerformItemClick(rows[index], index, Adapter.GetItemId(index));
    }

    public abstract partial class BaseAdapter : Java.Lang.Object
    {
        internal readonly List<AdapterView> Views = new List<AdapterView>();

        public BaseAdapter()
        {
        }

        public BaseAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

        public void NotifyDataSetChanged()
        {
            foreach (var v in Views.ToList())
            {
                v.RequestRows();
            }
        }
    }

    public abstract partial class BaseAdapter<T> : BaseAdapter
    {
        public BaseAdapter()
        {
        }

        public BaseAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public abstract T this[int position] { get; }
    }

    /// <summary>Shows each item's text in a text view of the given layout (a plain one for Android's own layouts).</summary>
    public partial class ArrayAdapter : BaseAdapter
    {
        readonly Context context;
        readonly int resource;
        readonly IList items;

        public ArrayAdapter(Context context, int resource, IList objects)
        {
            this.context = context;
            this.resource = resource;
            items = objects;
        }

        public override int Count => items.Count;

        public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.Box(items[position]);

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? (Res.Name(resource) != null
                ? LayoutInflater.From(context).Inflate(resource, parent, false)
                : new TextView(context));
            ((TextView)view).Text = items[position]?.ToString();
            return view;
        }
    }

    public partial class AutoCompleteTextView
    {
        /// <summary>
        /// The adapter is only stored here and not added to its Views, so NotifyDataSetChanged does
        /// not reach this view and no suggestion drop-down is filtered or shown, unlike Android's
        /// AutoCompleteTextView.
        /// </summary>
        public BaseAdapter Adapter { get; set; }
    }
}

namespace Android
{
    /// <summary>Android's own resource ids that the app names.</summary>
    public partial class Resource
    {
        public partial class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }

        public partial class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Java.Lang
{
    public partial class Object
    {
        public static implicit operator Object(int value) => Box(value);
        public static implicit operator Object(string value) => Box(value);
        public static explicit operator int(Object value) => value is Integer i ? i.IntValue() : (int)((Boxed)value).Value;

        /// <summary>A .NET value as a Java object, as Xamarin's conversions make one.</summary>
        internal static Object Box(object value) => value as Object ?? (value == null ? null : new Boxed(value));

        partial class Boxed : Object
        {
            public Boxed(object value)
            {
                Value = value;
            }

            public object Value { get; }
            public override string ToString() => Value.ToString();
            public override bool Equals(object obj) => obj is Boxed b && Equals(Value, b.Value);
            public override int GetHashCode() => Value.GetHashCode();
        }
    }
}

namespace Android.Runtime
{
    public static partial class Extensions
    {
        /// <summary>
        /// This stub makes a plain .NET cast that throws InvalidCastException when the .NET type
        /// does not match, unlike Xamarin's JavaCast, which checks the Java-side type and can
        /// return a peer for an interface the .NET object does not implement.
        /// </summary>
        public static T JavaCast<T>(this object instance) where T : class => (T)instance;
    }
}
