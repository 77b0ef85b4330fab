using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using CalvaTo.NLog;
using CalvaTo.utils;

namespace CalvaTo
{
    /// <summary>
    /// The route list of the driver side. A tapped route opens its details; the screens opened from
    /// here go over the list and come back with back.
    /// </summary>
    public class RoutesFragment : FragmentLogger
    {
        public static RoutesFragment Current { get; private set; }

        private RecyclerView recyclerView;
        private TextView noRoutesLabel;
        private ProgressBar progressBar;
        private List<JsonRoute> routes;

        internal RoutesRecyclerAdapter RecyclerAdapter { get; private set; }

        public RoutesFragment()
        {
            Current = this;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_routes, container, false);
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.routes_recyclerview);
            recyclerView.SetLayoutManager(new LinearLayoutManager(Activity));
            noRoutesLabel = view.FindViewById<TextView>(Resource.Id.routes_no_routes);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.routes_progress);
            if (routes != null)
            {
                SetAdapter();
            }
            return view;
        }

        /// <summary>
        /// With the view, the list's adapter goes, and its rows leave the singletons' events.
        /// </summary>
        public override void OnDestroyView()
        {
            recyclerView.SetAdapter(null);
            base.OnDestroyView();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Brought back hidden under another screen (after the scanner), the title stays that screen's.
            if (!IsHidden)
            {
                ShowTitle();
            }
        }

        /// <summary>
        /// Back from the screens over the list, the title is the list's again.
        /// </summary>
        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            if (!hidden)
            {
                ShowTitle();
            }
        }

        private void ShowTitle()
        {
            ((AndroidX.AppCompat.App.AppCompatActivity)Activity).SupportActionBar.Title = GetString(Resource.String.routes_text);
        }

        /// <summary>
        /// Shows the routes; before the view exists they are kept for it.
        /// </summary>
        public void PopulateListViewAdapter(List<JsonRoute> routes)
        {
            this.routes = routes;
            if (recyclerView != null)
            {
                SetAdapter();
            }
        }

        private void SetAdapter()
        {
            RecyclerAdapter = new RoutesRecyclerAdapter(routes, this);
            RecyclerAdapter.ItemClick += RecyclerAdapter.ItemPressed;
            RecyclerAdapter.ItemClick += RecyclerAdapter_ItemClick;
            recyclerView.SetAdapter(RecyclerAdapter);
            noRoutesLabel.Visibility = routes.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
            progressBar.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// The fetch is over: the progress goes.
        /// </summary>
        public void IsRefreshing()
        {
            Activity?.RunOnUiThread(() =>
            {
                if (progressBar != null)
                {
                    progressBar.Visibility = ViewStates.Gone;
                }
            });
        }

        public void ShowNoRoutesLabel(bool show)
        {
            Activity?.RunOnUiThread(() =>
            {
                if (noRoutesLabel != null)
                {
                    noRoutesLabel.Visibility = show ? ViewStates.Visible : ViewStates.Gone;
                }
            });
        }

        private void RecyclerAdapter_ItemClick(object sender, AdapterClickEventArgs e)
        {
            var route = RecyclerAdapter.Routes[e.Position];
            Log(Level.TRACE, $"RoutesFragment - route {route.RouteIdentity} {route.RouteName} selected");
            var frag = new SelectedRouteFragment(new SelectedRouteFragment.ConstructParams());
            frag.SetSelectedRoute(route);
            ShowFragment(frag, "selectedRouteFragment");
        }

        /// <summary>
        /// Overflow scanning goes on after its list: each code read joins the overflow.
        /// </summary>
        public void ContinueOverFlowScan()
        {
            ScanningManager.StartScan("Lue ylivuodon kollit", async (pair) => await Managers.OverflowMngr.Instance.AddScannedAsync(pair.Item1));
        }

        /// <summary>
        /// The fragment takes the place of the screen shown now, over the list, which is hidden;
        /// back brings them again, the screen with its view made anew and resumed.
        /// </summary>
        public void ShowFragment(AndroidX.Fragment.App.Fragment frag, string tag)
        {
            var ft = FragmentManager.BeginTransaction();
            ft.SetCustomAnimations(Resource.Animation.enter_from_right, Resource.Animation.exit_to_left,
                    Resource.Animation.enter_from_left, Resource.Animation.exit_to_right);
            if (IsVisible)
            {
                ft.Hide(this);
            }
            ft.Replace(Resource.Id.content_frame, frag, tag);
            ft.AddToBackStack(null);
            ft.Commit();
        }
    }
}
