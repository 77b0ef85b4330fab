// Stand-in for Android.Views: the view tree, events, the layout inflater and menus from XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// Builds view trees from layout XML: LayoutInflater walks the elements, ViewTypes finds a View
    /// subclass for each tag by reflection over the loaded assemblies and caches it, and
    /// ApplyAttributes sets a few attributes before the children are added. Clicks, long clicks and
    /// focus run at once through PerformClick, PerformLongClick and RequestFocus, while Post hands
    /// actions to Device. Menus are built the same way from menu XML, with submenus nested as Menu
    /// objects.
    /// </summary>
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public interface IViewParent
    {
    }

    public partial class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        public Context Context { get; }
        public int Id { get; set; }
        public virtual ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; } = true;
        public bool Focusable { get; set; } = true;
        public bool Selected { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// A visible view with no parent counts as shown here, but Android's isShown returns false
        /// for a view that is not attached to a window.
        /// </summary>
        public bool IsShown => Visibility == ViewStates.Visible && (!(Parent is View p) || p.IsShown);

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public interface IOnLongClickListener
        {
            bool OnLongClick(View v);
        }

        public interface IOnLayoutChangeListener
        {
            void OnLayoutChange(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom);
        }

        public partial class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public partial class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }

        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;

        /// <summary>The view has one click listener, which the Click event also sets: setting one
        /// drops the handlers added to Click before.</summary>
        public void SetOnClickListener(IOnClickListener l)
        {
            clickListener = l;
            Click = null;
        }

        /// <summary>
        /// Returns false for a disabled view and true even when no handler is set. Android's
        /// performClick ignores Enabled and returns true only when a click listener ran.
        /// </summary>
        public virtual bool PerformClick()
        {
            if (!Enabled)
            {
                return false;
            }
            OnClicked();
            Click?.Invoke(this, EventArgs.Empty);
            clickListener?.OnClick(this);
            return true;
        }

        internal virtual void OnClicked()
        {
        }

        /// <summary>
        /// Returns true when no long-click listener is set, whereas Android returns false when
        /// nothing handled the long click.
        /// </summary>
        public virtual bool PerformLongClick()
        {
            LongClick?.Invoke(this, new LongClickEventArgs(true));
            return longClickListener?.OnLongClick(this) ?? true;
        }

        /// <summary>
        /// Ignores Focusable, Enabled and Visibility and takes focus from no other view. Android's
        /// requestFocus can fail and moves focus away from the view that held it.
        /// </summary>
        public bool RequestFocus()
        {
            IsFocused = true;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        public T FindViewById<T>(int id) where T : View => Find(id) as T;
        public View FindViewById(int id) => Find(id);

        /// <summary>
        /// Views with no id have Id 0 here, and a lookup of 0 finds nothing. In Android the default
        /// and unmatched id is NO_ID, which is -1.
        /// </summary>
        internal virtual View Find(int id) => Id == id && id != 0 ? this : null;

        public View RootView => Parent is View p ? p.RootView : this;

        public bool Post(Action action)
        {
            Device.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delay)
        {
            Device.Post(action, delay);
            return true;
        }

        public bool Post(Java.Lang.IRunnable r) => Post(r.Run);

        public virtual void SetBackgroundColor(Android.Graphics.Color color)
        {
        }

        public virtual void SetBackgroundResource(int resId)
        {
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public void Invalidate()
        {
        }

        /// <summary>What the host prints for this view besides its id and kind.</summary>
        public virtual string Describe() => "";
    }

    public partial class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context)
        {
        }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public IReadOnlyList<View> Children => children;

        public virtual void AddView(View child) => AddView(child, -1);

        /// <summary>
        /// A child that already has a parent is moved here, and an index past the end appends.
        /// Android throws IllegalStateException and IndexOutOfBoundsException in these cases.
        /// </summary>
        public virtual void AddView(View child, int index)
        {
            if (child.Parent is ViewGroup old)
            {
                old.children.Remove(child);
            }
            child.Parent = this;
            if (index < 0 || index > children.Count)
            {
                children.Add(child);
            }
            else
            {
                children.Insert(index, child);
            }
        }

        public virtual void AddView(View child, LayoutParams lp)
        {
            child.LayoutParameters = lp;
            AddView(child);
        }

        public virtual void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public virtual void RemoveAllViews()
        {
            foreach (var c in children)
            {
                c.Parent = null;
            }
            children.Clear();
        }

        internal override View Find(int id)
        {
            var self = base.Find(id);
            if (self != null)
            {
                return self;
            }
            foreach (var c in children.ToList())
            {
                var f = c.Find(id);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public partial class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public partial class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;

        public LayoutInflater(Context context)
        {
            this.context = context;
        }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(Res.Xml("layout", resource), root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View Build(XElement e, ViewGroup parent)
        {
            // The include element's own attributes, such as android:id, are ignored here, whereas
            // Android applies them to the included root.
            if (e.Name.LocalName == "include")
            {
                return Build(Res.Xml("layout", Res.RefId((string)e.Attribute("layout"))), parent);
            }
            var attrs = new AttributeSet(e);
            var view = ViewTypes.Create(e.Name.LocalName, context, attrs);
            var id = (string)e.Attribute(Res.AndroidNs + "id");
            if (id != null)
            {
                view.Id = Res.RefId(id);
            }
            ApplyAttributes(view, attrs);
            if (view is ViewGroup g)
            {
                foreach (var c in e.Elements())
                {
                    g.AddView(Build(c, g));
                }
            }
            (view as IInflated)?.OnInflated(attrs);
            return view;
        }

        static void ApplyAttributes(View view, AttributeSet a)
        {
            switch (a.Get("visibility"))
            {
                case "gone":
                    view.Visibility = ViewStates.Gone;
                    break;
                case "invisible":
                    view.Visibility = ViewStates.Invisible;
                    break;
            }
            if (a.Get("enabled") == "false")
            {
                view.Enabled = false;
            }
            if (view is Android.Widget.TextView t)
            {
                if (a.Get("text") != null)
                {
                    t.Text = Res.Text(a.Get("text"));
                }
                if (a.Get("hint") != null)
                {
                    t.Hint = Res.Text(a.Get("hint"));
                }
            }
            if (view is Android.Widget.CompoundButton cb && a.Get("checked") == "true")
            {
                cb.Checked = true;
            }
        }
    }

    /// <summary>Views that read their own attributes after inflation.</summary>
    public interface IInflated
    {
        void OnInflated(IAttributeSet attrs);
    }

    partial class AttributeSet : Java.Lang.Object, IAttributeSet
    {
        readonly XElement e;

        public AttributeSet(XElement e)
        {
            this.e = e;
        }

        public string Get(string name) => (string)e.Attribute(Res.AndroidNs + name) ?? (string)e.Attribute(Res.AppNs + name);
        public string GetAttributeValue(string ns, string name) => Get(name);
        public int AttributeCount => e.Attributes().Count();
    }

    public static partial class ViewTypes
    {
        static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();

        public static View Create(string tag, Context context, IAttributeSet attrs)
        {
            var type = Find(tag);
            if (type == null)
            {
                // An unknown tag gives a plain View or ViewGroup here, whereas Android's inflater
                // throws InflateException.
                return tag == "View" ? new View(context) : new ViewGroup(context);
            }
            var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            if (withAttrs != null)
            {
                return (View)withAttrs.Invoke(new object[] { context, attrs });
            }
            return (View)Activator.CreateInstance(type, context);
        }

        static Type Find(string tag)
        {
            lock (cache)
            {
                if (cache.TryGetValue(tag, out var t))
                {
                    return t;
                }
                var names = tag.Contains('.')
                    ? new[] { tag.StartsWith("com.") ? tag.Substring(4) : tag.Replace("android.gesture.", "Android.Gestures.") }
                    : new[] { "Android.Widget." + tag, "Android.Views." + tag, "Android.Webkit." + tag };
                var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch
                    {
                        return Type.EmptyTypes;
                    }
                });
                t = types.FirstOrDefault(x => typeof(View).IsAssignableFrom(x)
                    && names.Any(n => string.Equals(x.FullName, n, StringComparison.OrdinalIgnoreCase)));
                cache[tag] = t;
                return t;
            }
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        int Size();
        void Clear();
        IMenuItem Add(string title);
        IMenuItem Add(int groupId, int itemId, int order, string title);
    }

    public interface ISubMenu : IMenu
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        string TitleFormatted { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        bool IsChecked { get; }
        IMenuItem SetTitle(string title);
        IMenuItem SetTitle(int resId);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetChecked(bool isChecked);
        IMenuItem SetIcon(int resId);
        IMenuItem SetActionView(View view);
        View ActionView { get; }
        ISubMenu SubMenu { get; }
        bool HasSubMenu { get; }
    }

    public partial class Menu : Java.Lang.Object, ISubMenu
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();

        public IMenuItem FindItem(int id) => All().FirstOrDefault(i => i.ItemId == id);
        public IEnumerable<MenuItem> All() => Items.SelectMany(i => new[] { i }.Concat(i.Sub?.All() ?? Enumerable.Empty<MenuItem>()));
        public IMenuItem GetItem(int index) => Items[index];
        public int Size() => Items.Count;
        public void Clear() => Items.Clear();
        public IMenuItem Add(string title) => Add(0, 0, 0, title);

        /// <summary>
        /// groupId and order are ignored and items keep the order they were added in, whereas
        /// Android sorts items by order.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var i = new MenuItem { ItemId = itemId, Title = title };
            Items.Add(i);
            return i;
        }

        public void Inflate(XElement root)
        {
            foreach (var e in root.Elements())
            {
                // Groups are flattened and their attributes dropped, and items read no enabled or
                // checked attribute. Android's MenuInflater applies both.
                if (e.Name.LocalName == "group")
                {
                    Inflate(e);
                    continue;
                }
                var item = new MenuItem
                {
                    ItemId = Res.RefId((string)e.Attribute(Res.AndroidNs + "id")),
                    Title = Res.Text((string)e.Attribute(Res.AndroidNs + "title")),
                    Visible = (string)e.Attribute(Res.AndroidNs + "visible") != "false"
                };
                var actionLayout = (string)e.Attribute(Res.AndroidNs + "actionLayout") ?? (string)e.Attribute(Res.AppNs + "actionLayout");
                if (actionLayout != null)
                {
                    item.SetActionView(LayoutInflater.From(Android.App.Application.Context).Inflate(Res.RefId(actionLayout), null));
                }
                var sub = e.Element("menu");
                if (sub != null)
                {
                    item.Sub = new Menu();
                    item.Sub.Inflate(sub);
                }
                Items.Add(item);
            }
        }
    }

    public partial class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; set; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Checked { get; set; }
        public Menu Sub { get; set; }
        public string TitleFormatted => Title;
        public bool IsVisible => Visible;
        public bool IsEnabled => Enabled;
        public bool IsChecked => Checked;
        public View ActionView { get; private set; }
        public ISubMenu SubMenu => Sub;
        public bool HasSubMenu => Sub != null;

        public IMenuItem SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public IMenuItem SetTitle(int resId) => SetTitle(Res.GetString(resId));

        public IMenuItem SetVisible(bool visible)
        {
            Visible = visible;
            return this;
        }

        public IMenuItem SetEnabled(bool enabled)
        {
            Enabled = enabled;
            return this;
        }

        public IMenuItem SetChecked(bool isChecked)
        {
            Checked = isChecked;
            return this;
        }

        public IMenuItem SetIcon(int resId) => this;

        public IMenuItem SetActionView(View view)
        {
            ActionView = view;
            return this;
        }
    }

    public partial class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context)
        {
        }

        public void Inflate(int menuRes, IMenu menu) => ((Menu)menu).Inflate(Res.Xml("menu", menuRes));
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        string GetAttributeValue(string ns, string name);
        int AttributeCount { get; }
    }
}
