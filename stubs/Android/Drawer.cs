// Stand-in for the drawer and other containers: AndroidX.DrawerLayout, Material's NavigationView with
// its menu from the layout's app:menu, AppCompat's ActionBarDrawerToggle, and container types that the
// app names in using lines.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.DrawerLayout.Widget
{
    /// <summary>The drawer is its last child; whether it is open shows on the screen's line.</summary>
    public partial class DrawerLayout : ViewGroup
    {
        readonly List<IDrawerListener> listeners = new List<IDrawerListener>();
        bool open;

        public DrawerLayout(Context context) : base(context)
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public interface IDrawerListener
        {
            void OnDrawerClosed(View drawerView);
            void OnDrawerOpened(View drawerView);
            void OnDrawerSlide(View drawerView, float slideOffset);
            void OnDrawerStateChanged(int newState);
        }

        public void AddDrawerListener(IDrawerListener listener) => listeners.Add(listener);

        /// <summary>
        /// Gravity is ignored, so one drawer serves every side, where the real DrawerLayout checks
        /// the drawer at that gravity.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => open;

        public void OpenDrawer(int gravity) => SetOpen(true);

        public void CloseDrawer(int gravity) => SetOpen(false);

        public void CloseDrawers() => SetOpen(false);

        /// <summary>
        /// Listeners get one slide to 0 or 1, then opened or closed at once, and never
        /// OnDrawerStateChanged; the real DrawerLayout animates and reports dragging, settling and
        /// idle.
        /// </summary>
        void SetOpen(bool value)
        {
            if (open == value)
            {
                return;
            }
            open = value;
            var drawer = Children.LastOrDefault();
            foreach (var l in listeners.ToList())
            {
                l.OnDrawerSlide(drawer, open ? 1 : 0);
                if (open)
                {
                    l.OnDrawerOpened(drawer);
                }
                else
                {
                    l.OnDrawerClosed(drawer);
                }
            }
        }

        public override string Describe() => open ? "drawer open" : "";
    }
}

namespace Google.Android.Material.Navigation
{
    /// <summary>The drawer's menu, inflated from app:menu; the host's `menu` command selects its items.</summary>
    public partial class NavigationView : FrameLayout, IInflated
    {
        readonly Menu menu = new Menu();

        public NavigationView(Context context) : base(context)
        {
        }

        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public IMenu Menu => menu;

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public void OnInflated(IAttributeSet attrs)
        {
            var res = Res.RefId(((AttributeSet)attrs).Get("menu"));
            if (res != 0)
            {
                new MenuInflater(Context).Inflate(res, menu);
            }
        }

        /// <summary>The visible item with this id name or title, or null.</summary>
        public IMenuItem FindVisible(string item) =>
            menu.All().FirstOrDefault(i => i.Visible && (Res.Name(i.ItemId) == item || i.Title == item));

        public void Select(IMenuItem item) => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(true, item));

        public override string Describe() => string.Join(" | ", menu.All().Where(i => i.Visible && i.Sub == null).Select(i => i.Title));

        public partial class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem)
            {
                Handled = handled;
                MenuItem = menuItem;
            }

            public bool Handled { get; set; }
            public IMenuItem MenuItem { get; }
        }
    }
}

namespace AndroidX.AppCompat.App
{
    /// <summary>Opens and closes the drawer from the action bar's home button.</summary>
    public partial class ActionBarDrawerToggle : Java.Lang.Object, AndroidX.DrawerLayout.Widget.DrawerLayout.IDrawerListener
    {
        readonly AndroidX.DrawerLayout.Widget.DrawerLayout drawer;

        public ActionBarDrawerToggle(Activity activity, AndroidX.DrawerLayout.Widget.DrawerLayout drawerLayout, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
            drawer = drawerLayout;
        }

        public void SyncState()
        {
        }

        public bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item?.ItemId != global::Android.Resource.Id.Home)
            {
                return false;
            }
            if (drawer.IsDrawerOpen(AndroidX.Core.View.GravityCompat.Start))
            {
                drawer.CloseDrawer(AndroidX.Core.View.GravityCompat.Start);
            }
            else
            {
                drawer.OpenDrawer(AndroidX.Core.View.GravityCompat.Start);
            }
            return true;
        }

        public virtual void OnDrawerClosed(View drawerView)
        {
        }

        public virtual void OnDrawerOpened(View drawerView)
        {
        }

        public virtual void OnDrawerSlide(View drawerView, float slideOffset)
        {
        }

        public virtual void OnDrawerStateChanged(int newState)
        {
        }
    }
}

namespace AndroidX.Core.View
{
    public static partial class GravityCompat
    {
        public const int Start = 8388611;
    }
}

// Types of the namespaces the app names in using lines.
namespace AndroidX.ConstraintLayout.Widget
{
    public partial class ConstraintLayout : ViewGroup
    {
        public ConstraintLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    public partial class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace Google.Android.Material.Chip
{
    public partial class Chip : CompoundButton
    {
        public Chip(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public partial class SearchView : LinearLayout
    {
        public SearchView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
