// Stand-in for AndroidX.ViewPager: the pager asks its adapter for the pages around the current one,
// as Android does, and shows the current page only.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace AndroidX.ViewPager.Widget
{
    public partial class ViewPager : ViewGroup
    {
        PagerAdapter adapter;
        int current;
        bool firstLayout = true;
        readonly Dictionary<int, Java.Lang.Object> items = new Dictionary<int, Java.Lang.Object>();
        readonly List<View> pages = new List<View>();
        readonly List<IOnPageChangeListener> listeners = new List<IOnPageChangeListener>();

        public ViewPager(Context context) : base(context)
        {
        }

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public interface IOnPageChangeListener
        {
            void OnPageScrollStateChanged(int state);
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageSelected(int position);
        }

        public partial class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        public event EventHandler<PageSelectedEventArgs> PageSelected;

        /// <summary>
        /// Any value is kept here and nothing is rebuilt until the next Populate; Android clamps
        /// values below 1 to 1 and repopulates when the limit changes.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = 1;

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter != null)
                {
                    adapter.Pager = null;
                    foreach (var i in items.ToList())
                    {
                        adapter.DestroyItem(this, i.Key, i.Value);
                    }
                    items.Clear();
                    current = 0;
                }
                adapter = value;
                if (adapter != null)
                {
                    adapter.Pager = this;
                    firstLayout = true;
                    Device.Post(Layout);
                }
                Show();
            }
        }

        public int CurrentItem
        {
            get => current;
            set => SetCurrentItem(value, !firstLayout);
        }

        public void AddOnPageChangeListener(IOnPageChangeListener listener) => listeners.Add(listener);

        /// <summary>Goes to a page; a position out of range goes to the nearest page.</summary>
        public void SetCurrentItem(int item, bool smoothScroll) => SetCurrentItem(item, false, smoothScroll);

        /// <summary>
        /// smoothScroll is ignored, so the page changes at once and OnPageScrollStateChanged is
        /// never called, whereas Android's animated scroll reports scroll-state changes.
        /// </summary>
        void SetCurrentItem(int item, bool always, bool smoothScroll)
        {
            if (adapter == null || adapter.Count <= 0)
            {
                return;
            }
            if (!always && current == item && items.Count != 0)
            {
                return;
            }
            item = Math.Max(0, Math.Min(item, adapter.Count - 1));
            bool selected = current != item;
            current = item;
            if (!firstLayout)
            {
                Populate();
            }
            if (selected)
            {
                PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
                foreach (var l in listeners.ToList())
                {
                    l.OnPageSelected(item);
                }
            }
            if (!firstLayout)
            {
                foreach (var l in listeners.ToList())
                {
                    l.OnPageScrolled(item, 0, 0);
                }
            }
        }

        void Layout()
        {
            if (adapter == null || !firstLayout)
            {
                return;
            }
            firstLayout = false;
            Populate();
            foreach (var l in listeners.ToList())
            {
                l.OnPageScrolled(current, 0, 0);
            }
        }

        /// <summary>Makes the current page and those within OffscreenPageLimit of it; drops the others.</summary>
        void Populate()
        {
            // The count is read fresh on each call; Android's pager throws IllegalStateException
            // when it finds the count changed without NotifyDataSetChanged.
            int count = adapter.Count;
            int from = Math.Max(0, current - OffscreenPageLimit);
            int to = Math.Min(count - 1, current + OffscreenPageLimit);
            adapter.StartUpdate(this);
            foreach (var i in items.Where(i => i.Key < from || i.Key > to).ToList())
            {
                items.Remove(i.Key);
                adapter.DestroyItem(this, i.Key, i.Value);
            }
            var wanted = new[] { current }.Concat(Enumerable.Range(from, to - from + 1).Where(p => p != current));
            foreach (var p in wanted.Where(p => p >= 0 && p < count && !items.ContainsKey(p)))
            {
                items[p] = adapter.InstantiateItem(this, p);
            }
            if (items.TryGetValue(current, out var primary))
            {
                adapter.SetPrimaryItem(this, current, primary);
            }
            adapter.FinishUpdate(this);
            Show();
        }

        /// <summary>After the adapter's data changed: pages moved or dropped as GetItemPosition says.</summary>
        internal void DataSetChanged()
        {
            int count = adapter.Count;
            bool again = items.Count < OffscreenPageLimit * 2 + 1 && items.Count < count;
            int next = current;
            var moved = new Dictionary<int, Java.Lang.Object>();
            foreach (var i in items.OrderBy(i => i.Key).ToList())
            {
                int position = adapter.GetItemPosition(i.Value);
                if (position == PagerAdapter.PositionUnchanged)
                {
                    moved[i.Key] = i.Value;
                    continue;
                }
                again = true;
                if (position == PagerAdapter.PositionNone)
                {
                    adapter.DestroyItem(this, i.Key, i.Value);
                    if (current == i.Key)
                    {
                        next = Math.Max(0, Math.Min(current, count - 1));
                    }
                    continue;
                }
                if (current == i.Key)
                {
                    next = position;
                }
                moved[position] = i.Value;
            }
            items.Clear();
            foreach (var m in moved)
            {
                items[m.Key] = m.Value;
            }
            if (again && !firstLayout)
            {
                SetCurrentItem(next, true, false);
            }
            Show();
        }

        /// <summary>Of the views the adapter added, only the current page's stays a child on screen.</summary>
        void Show()
        {
            View view = null;
            if (adapter != null && items.TryGetValue(current, out var obj))
            {
                view = pages.FirstOrDefault(p => adapter.IsViewFromObject(p, obj));
            }
            foreach (var c in Children.Where(c => c != view).ToList())
            {
                base.RemoveView(c);
                c.Parent = this;
            }
            if (view != null && ChildCount == 0)
            {
                base.AddView(view, -1);
            }
        }

        public override void AddView(View child, int index)
        {
            (child.Parent as ViewGroup)?.RemoveView(child);
            pages.Add(child);
            child.Parent = this;
            Show();
        }

        public override void RemoveView(View child)
        {
            if (pages.Remove(child))
            {
                base.RemoveView(child);
                child.Parent = null;
            }
        }

        public override void RemoveAllViews()
        {
            foreach (var p in pages.ToList())
            {
                RemoveView(p);
            }
        }

        internal override View Find(int id)
        {
            if (Id == id && id != 0)
            {
                return this;
            }
            return pages.Select(p => p.FindViewById(id)).FirstOrDefault(v => v != null);
        }

        public override string Describe() => adapter == null || adapter.Count == 0 ? "" : $"{current + 1}/{adapter.Count}";
    }

    public abstract partial class PagerAdapter : Java.Lang.Object
    {
        public const int PositionUnchanged = -1;
        public const int PositionNone = -2;

        internal ViewPager Pager { get; set; }

        protected PagerAdapter()
        {
        }

        /// <summary>
        /// Both arguments are dropped here, while the binding's constructor ties the object to the
        /// given Java handle.
        /// </summary>
        protected PagerAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public abstract int Count { get; }

        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);

        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) =>
            throw new NotSupportedException("Required method InstantiateItem was not overridden");

        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) =>
            throw new NotSupportedException("Required method DestroyItem was not overridden");

        public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;

        public virtual void StartUpdate(ViewGroup container)
        {
        }

        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
        }

        public virtual void FinishUpdate(ViewGroup container)
        {
        }

        public virtual void NotifyDataSetChanged() => Pager?.DataSetChanged();
    }
}
