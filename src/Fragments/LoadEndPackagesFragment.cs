/*
 * Lists the identities of packages that still need a load scan at the static LoadVisit, and opens
 * package details when one is tapped. Assigning LoadVisit recomputes JsonPackages through
 * RouteScanNeed and refreshes the list of the most recently constructed instance. OnResume
 * recomputes again and runs LoadEndAction once nothing is left. JsonPackages must be set before
 * OnCreateView, which builds the adapter from it.
 */
using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Adapters;
using CalvaTo.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Views;
using Android.Widget;
using AndroidX.Core.View;
using AndroidX.Fragment.App;
using CalvaTo;
using CalvaTo.Managers;

namespace CalvaTo.Fragments
{
    internal class LoadEndPackagesFragment : Fragment
    {
        private IDatabaseManager dbManager;
        private RecyclerView recyclerView;
        private LinearLayoutManager layoutManager;
        private static JsonVisit loadVisit;


        public static JsonVisitPair JsonVP { get; set; }
        public PkgLstAdapter PkgLstAdapter { get; set; }
        /// <summary>
        /// Set by the constructor, so it refers to the latest instance created.
        /// </summary>
        public static LoadEndPackagesFragment? Current { get; set; }

        public LoadEndPackagesFragment()
        {
            Current = this;
        }

        public static JsonVisit LoadVisit { 
            get => loadVisit;
            set 
            { 
                loadVisit = value;
                // Every assignment, even of the same visit, recomputes the still-needed packages.
                SetPkgs();
            }
        }

        private static void SetPkgs()
        {
            JsonPackages = RouteScanNeed.Instance.GetStillNeededScans(LoadVisit, UnitsScanFragment.ScanMode.Load);

            // Before any instance exists, only the static list is updated.
            if (Current is not null)
            {
                Current.PkgLstAdapter.Items = JsonPackages.Select(jp => jp.PackageIdentity).ToList();
                Current.PkgLstAdapter.NotifyDataSetChanged();
            }
        }

        public static List<JsonPlannedPackage> JsonPackages { get; set; }
        public static Action? LoadEndAction { get; internal set; }

        public override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            dbManager = DatabaseManager.GetDatabaseManager();
        }

        public override View? OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_routestop_loadendpackages, container, false);
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerViewInfoMain);

            layoutManager = new LinearLayoutManager(this.Activity);
            recyclerView.SetLayoutManager(layoutManager);

            PkgLstAdapter = new PkgLstAdapter(JsonPackages.Select(jp => jp.PackageIdentity).ToList(), this.Activity,
                (pkgIdent) => 
                {
                    // JsonPackages is read at tap time, so the lookup uses the latest
                    // recomputation. An identity that is no longer in the list is handed to the
                    // details fragment by identity alone.
                    var pkg = JsonPackages.FirstOrDefault(pkg => pkg.PackageIdentity == pkgIdent);

                    var piFragment = new PackageInfoFragment(this, loadVisit);
                    piFragment.LoadEndPacksUse = true;
                    if (pkg != null)
                    {
                        piFragment.SetSelectedPackage(pkg, UnitsScanFragment.ScanMode.Load);
                    }
                    else 
                    { 
                        piFragment.SetSelectedPackageIdent(pkgIdent, UnitsScanFragment.ScanMode.Load);
                    }
                    
                    // The details fragment is shown by the fragment tagged "routesFragment" in
                    // this fragment's manager, cast to RoutesFragment.
                    var routesFrg = (RoutesFragment)this.FragmentManager.FindFragmentByTag("routesFragment");
                    routesFrg.ShowFragment(piFragment, "packageInfoFragment");

                }); 

            recyclerView.SetAdapter(PkgLstAdapter);

            return view;
        }

        public override void OnResume()
        {
            // Recomputing before the count check means each resume tests the current still-needed
            // scans; with none left, LoadEndAction runs.
            SetPkgs();
            base.OnResume();
            if (JsonPackages.Count == 0) 
            { 
                LoadEndAction();
            }
        }

    }
}
