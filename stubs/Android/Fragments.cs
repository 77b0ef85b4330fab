// Stand-in for AndroidX.Fragment and AndroidX.AppCompat: fragment activities, fragments with their
// lifecycle, fragment transactions with a back stack, dialog fragments, the action bar.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity : Activity
    {
        FragmentManager fm;

        public FragmentManager SupportFragmentManager => fm ??= new FragmentManager(this, null);

        public override void OnBackPressed()
        {
            if (SupportFragmentManager.BackStackEntryCount > 0)
            {
                SupportFragmentManager.PopBackStack();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        protected override void OnDestroy()
        {
            SupportFragmentManager.DispatchDestroy();
            base.OnDestroy();
        }

        /// <summary>A shown fragment with an options menu adds its items after the activity's, as on Android.</summary>
        public override bool OnCreatePanelMenu(int featureId, IMenu menu)
        {
            bool show = base.OnCreatePanelMenu(featureId, menu);
            foreach (var f in SupportFragmentManager.Fragments.Where(f => f.HasOptionsMenu && !f.IsHidden))
            {
                f.OnCreateOptionsMenu(menu, MenuInflater);
                show = true;
            }
            return show;
        }

        public override bool OnMenuItemSelected(int featureId, IMenuItem item) => base.OnMenuItemSelected(featureId, item)
            || SupportFragmentManager.Fragments.Any(f => f.HasOptionsMenu && !f.IsHidden && f.OnOptionsItemSelected(item));
    }

    public partial class Fragment : Java.Lang.Object
    {

        public Fragment()
        {
        }

        public Fragment(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public View View { get; internal set; }
        public Bundle Arguments { get; set; }
        public string Tag { get; internal set; }
        public int Id { get; internal set; }
        public bool IsAdded { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsVisible => IsAdded && !IsHidden && View != null;
        public bool IsResumed { get; internal set; }
        // What the views showed when a back stack transaction took the fragment away.
        internal Dictionary<int, object> SavedViewState;
        // Only a detach (which no transaction here does) detaches; a replaced or removed fragment is not.
        public bool IsDetached { get; internal set; }
        public bool IsRemoving { get; internal set; }
        public bool HasOptionsMenu { get; set; }
        // Taken away by a back stack transaction: not destroyed, only given its view again when popped.
        internal bool Kept { get; set; }
        public Fragment ParentFragment { get; internal set; }
        public FragmentManager FragmentManager { get; internal set; }
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;
        public LayoutInflater LayoutInflater => LayoutInflater.From(Activity);

        public string GetString(int resId) => Res.GetString(resId);
        public string GetString(int resId, params object[] args) => Activity.GetString(resId, args);
        public void StartActivity(Intent intent) => Activity.StartActivity(intent);
        public void StartActivityForResult(Intent intent, int requestCode) => Activity.StartActivityForResult(intent, requestCode);

        public virtual void OnAttach(Context context)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnViewStateRestored(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnHiddenChanged(bool hidden)
        {
        }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
    }

    public partial class DialogFragment : Fragment
    {
        public Dialog Dialog { get; private set; }
        public bool Cancelable { get; set; } = true;
        public bool ShowsDialog { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

        public void Show(FragmentManager manager, string tag) => manager.BeginTransaction().Add(this, tag).Commit();

        public int Show(FragmentTransaction transaction, string tag)
        {
            transaction.Add(this, tag).Commit();
            return 0;
        }

        public void SetStyle(int style, int theme)
        {
        }

        /// <summary>The dialog is made before the view, as on Android.</summary>
        internal void Prepare() => Dialog = OnCreateDialog(null);

        internal void Open()
        {
            Dialog ??= OnCreateDialog(null);
            if (View != null)
            {
                Dialog.ContentView = View;
            }
            Dialog.Cancelable = Cancelable;
            Dialog.DismissEvent += (s, e) =>
            {
                if (IsAdded && !IsRemoving)
                {
                    FragmentManager?.BeginTransaction().Remove(this).CommitNow();
                }
            };
            Dialog.Show();
        }

        public virtual void Dismiss()
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
            }
            else if (IsAdded)
            {
                FragmentManager?.BeginTransaction().Remove(this).CommitNow();
            }
        }

        public virtual void OnDismiss(IDialogInterface dialog)
        {
        }
    }

    public partial class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        readonly Fragment parent;
        readonly List<Fragment> added = new List<Fragment>();
        readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();

        internal FragmentManager(FragmentActivity activity, Fragment parent)
        {
            this.activity = activity;
            this.parent = parent;
        }

        public IList<Fragment> Fragments => added.ToList();
        public int BackStackEntryCount => backStack.Count;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        // A fragment a back stack transaction took away stays active, and is found, until popped back.
        public Fragment FindFragmentByTag(string tag) => added.LastOrDefault(f => f.Tag == tag)
            ?? backStack.SelectMany(t => t.Ops).Where(o => o.Kind == "remove").Select(o => o.Fragment).LastOrDefault(f => f.Tag == tag);

        public Fragment FindFragmentById(int id) => added.LastOrDefault(f => f.Id == id);

        public void PopBackStack() => Device.Post(() => PopBackStackImmediate());

        public void PopBackStack(string name, int flags) => Device.Post(() =>
        {
            while (backStack.Count > 0)
            {
                var top = backStack.Last();
                PopBackStackImmediate();
                if (top.Name == name || name == null)
                {
                    if (flags == 0 || name == null)
                    {
                        break;
                    }
                }
            }
        });

        public bool PopBackStackImmediate()
        {
            if (backStack.Count == 0)
            {
                return false;
            }
            var t = backStack.Last();
            backStack.RemoveAt(backStack.Count - 1);
            foreach (var op in Enumerable.Reverse(t.Ops))
            {
                switch (op.Kind)
                {
                    case "add":
                        Remove(op.Fragment);
                        break;
                    case "remove":
                        Add(op.Fragment, op.Container, op.Fragment.Tag);
                        break;
                    case "show":
                        SetHidden(op.Fragment, true);
                        break;
                    case "hide":
                        SetHidden(op.Fragment, false);
                        break;
                }
            }
            return true;
        }

        internal void Execute(FragmentTransaction t)
        {
            foreach (var op in t.Ops.ToList())
            {
                switch (op.Kind)
                {
                    case "replace":
                        op.Kind = "add";
                        foreach (var old in added.Where(f => f.Id == op.Container && op.Container != 0).ToList())
                        {
                            old.SavedViewState = t.ToBackStack ? ViewState(old.View, new Dictionary<int, object>(), true) : null;
                            Remove(old, t.ToBackStack);
                            t.Ops.Insert(t.Ops.IndexOf(op), new FragmentTransaction.Op { Kind = "remove", Fragment = old, Container = old.Id });
                        }
                        Add(op.Fragment, op.Container, op.Tag);
                        break;
                    case "add":
                        Add(op.Fragment, op.Container, op.Tag);
                        break;
                    case "remove":
                        op.Container = op.Fragment.Id;
                        op.Fragment.SavedViewState = t.ToBackStack ? ViewState(op.Fragment.View, new Dictionary<int, object>(), true) : null;
                        Remove(op.Fragment, t.ToBackStack);
                        break;
                    case "show":
                        SetHidden(op.Fragment, false);
                        break;
                    case "hide":
                        SetHidden(op.Fragment, true);
                        break;
                }
            }
            if (t.Name != null || t.ToBackStack)
            {
                backStack.Add(t);
            }
        }

        ViewGroup ContainerView(int id)
        {
            if (id == 0)
            {
                return null;
            }
            var root = parent != null ? parent.View : activity.ContentView;
            return root?.FindViewById(id) as ViewGroup;
        }

        void Add(Fragment f, int container, string tag)
        {
            if (added.Contains(f))
            {
                return;
            }
            f.Activity = activity;
            f.FragmentManager = this;
            f.ParentFragment = parent;
            f.Tag = tag ?? f.Tag;
            f.Id = container;
            f.IsAdded = true;
            f.IsRemoving = false;
            added.Add(f);
            if (!f.Kept)
            {
                f.OnAttach(activity);
                f.OnCreate(null);
            }
            f.Kept = false;
            if (f is DialogFragment pd && container == 0 && pd.ShowsDialog)
            {
                pd.Prepare();
            }
            var group = ContainerView(container);
            f.View = f.OnCreateView(LayoutInflater.From(activity), group, null);
            if (f.View != null)
            {
                // A hidden fragment brought back by a pop stays hidden, as on Android.
                f.View.Visibility = f.IsHidden ? ViewStates.Gone : f.View.Visibility;
                group?.AddView(f.View);
                f.OnViewCreated(f.View, null);
                if (f.SavedViewState != null)
                {
                    ViewState(f.View, f.SavedViewState, false);
                    f.SavedViewState = null;
                }
            }
            f.OnActivityCreated(null);
            f.OnViewStateRestored(null);
            f.OnStart();
            f.IsResumed = true;
            f.OnResume();
            if (f is DialogFragment d && container == 0 && d.ShowsDialog)
            {
                d.Open();
            }
            if (f.HasOptionsMenu)
            {
                activity.InvalidateOptionsMenu();
            }
        }

        /// <summary>A fragment kept for the back stack loses its view only, as on Android.</summary>
        void Remove(Fragment f, bool keep = false)
        {
            if (!added.Remove(f))
            {
                return;
            }
            f.IsRemoving = true;
            if (f.IsResumed)
            {
                f.IsResumed = false;
                f.OnPause();
            }
            f.OnStop();
            if (f is DialogFragment d && d.Dialog != null && d.Dialog.IsShowing)
            {
                d.Dialog.Dismiss();
                d.OnDismiss(d.Dialog);
            }
            if (f.View != null)
            {
                (f.View.Parent as ViewGroup)?.RemoveView(f.View);
                f.OnDestroyView();
                f.View = null;
            }
            f.Kept = keep;
            if (!keep)
            {
                f.OnDestroy();
                f.OnDetach();
            }
            f.IsAdded = false;
            if (f.HasOptionsMenu && !activity.IsFinishing)
            {
                activity.InvalidateOptionsMenu();
            }
        }

        /// <summary>
        /// As on Android, the texts, checks and spinner choices of the views with an id are kept
        /// when the view goes and given back to the new view when a pop brings the fragment back;
        /// list rows are the adapter's.
        /// </summary>
        static Dictionary<int, object> ViewState(View v, Dictionary<int, object> state, bool save)
        {
            if (v != null && v.Id != 0 && (save || state.ContainsKey(v.Id)))
            {
                switch (v)
                {
                    case Android.Widget.EditText t when save: state[v.Id] = t.Text; break;
                    case Android.Widget.EditText t: t.Text = (string)state[v.Id]; break;
                    case Android.Widget.CompoundButton c when save: state[v.Id] = c.Checked; break;
                    case Android.Widget.CompoundButton c: c.Checked = (bool)state[v.Id]; break;
                    case Android.Widget.Spinner sp when save: state[v.Id] = sp.SelectedItemPosition; break;
                    case Android.Widget.Spinner sp: sp.SetSelection((int)state[v.Id]); break;
                }
            }
            if (v is ViewGroup g && !(v is IRows))
            {
                for (int i = 0; i < g.ChildCount; i++)
                {
                    ViewState(g.GetChildAt(i), state, save);
                }
            }
            return state;
        }

        void SetHidden(Fragment f, bool hidden)
        {
            if (f.IsHidden == hidden)
            {
                return;
            }
            f.IsHidden = hidden;
            if (f.View != null)
            {
                f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            }
            f.OnHiddenChanged(hidden);
            if (f.HasOptionsMenu)
            {
                activity.InvalidateOptionsMenu();
            }
        }
    }

    public partial class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;

        internal class Op
        {
            public string Kind;
            public Fragment Fragment;
            public int Container;
            public string Tag;
        }

        internal List<Op> Ops { get; } = new List<Op>();
        internal string Name { get; private set; }
        internal bool ToBackStack { get; private set; }

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        FragmentTransaction With(string kind, Fragment f, int container = 0, string tag = null)
        {
            Ops.Add(new Op { Kind = kind, Fragment = f, Container = container, Tag = tag });
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) => With("add", fragment, containerViewId);
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => With("add", fragment, containerViewId, tag);
        public FragmentTransaction Add(Fragment fragment, string tag) => With("add", fragment, 0, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => With("replace", fragment, containerViewId);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => With("replace", fragment, containerViewId, tag);
        public FragmentTransaction Remove(Fragment fragment) => With("remove", fragment);
        public FragmentTransaction Show(Fragment fragment) => With("show", fragment);
        public FragmentTransaction Hide(Fragment fragment) => With("hide", fragment);
        public FragmentTransaction SetCustomAnimations(int enter, int exit) => this;
        public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit) => this;

        public FragmentTransaction AddToBackStack(string name)
        {
            ToBackStack = true;
            Name = name;
            return this;
        }

        public int Commit()
        {
            Device.Post(() => manager.Execute(this));
            return 0;
        }

        public void CommitNow() => manager.Execute(this);
    }
}

namespace AndroidX.AppCompat.App
{
    public partial class ActionBar : Java.Lang.Object
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }

        public void SetDisplayHomeAsUpEnabled(bool show)
        {
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
        }

        public void Show()
        {
        }

        public void Hide()
        {
        }
    }

    public partial class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
        ActionBar bar;

        public ActionBar SupportActionBar => bar ??= new ActionBar { Title = Title };

        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar)
        {
            bar = new ActionBar { Title = Title };
            toolbar.Bar = bar;
        }

        public override string Title
        {
            get => base.Title;
            set
            {
                base.Title = value;
                if (bar != null)
                {
                    bar.Title = value;
                }
            }
        }
    }

    public partial class AlertDialog : Android.App.AlertDialog
    {
        public AlertDialog(Context context) : base(context)
        {
        }

        public new partial class Builder : Android.App.AlertDialog.Builder
        {
            public Builder(Context context) : base(context)
            {
            }

            public Builder(Context context, int theme) : base(context)
            {
            }
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public partial class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public Toolbar(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
        }

        internal AndroidX.AppCompat.App.ActionBar Bar { get; set; }
        public string Title { get => Bar?.Title; set { if (Bar != null) Bar.Title = value; } }
        public string Subtitle { get => Bar?.Subtitle; set { if (Bar != null) Bar.Subtitle = value; } }

        public override string Describe() => Bar == null ? "" : Bar.Title + (string.IsNullOrEmpty(Bar.Subtitle) ? "" : " — " + Bar.Subtitle);
    }
}

namespace Android.Content.Res
{
    public partial class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();

        public string GetString(int id) => Android.StandIn.Res.GetString(id);
        public DisplayMetricsHolder DisplayMetrics { get; } = new DisplayMetricsHolder();

        public partial class DisplayMetricsHolder
        {
            public float Density => 1;
            public int WidthPixels => 1080;
            public int HeightPixels => 1920;
        }
    }
}
