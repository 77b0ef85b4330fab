/*
 * Shows a group of parcels of one cargo and lets the driver record one exception for the whole
 * group. SetSelectedProduct must run before the view is made, because OnCreateView reads the group
 * and its Packages for the title, the count line, one row per parcel and the exception choices.
 * The done button checks the choice, runs the base checks, puts the exception on the visit and
 * closes the screen. TryGetPreviousExceptionInfo looks for an earlier exception on any of the
 * group's parcels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// A group of parcels of one cargo at the stop: its parcels and their scan state, and one
    /// exception for all of them.
    /// </summary>
    public class ProductGroupInfoFragment : ExceptionFragmentBase
    {
        public ProductGroupInfoFragment() : base(null)
        {
        }

        /// <summary>
        /// The group is a parcel whose Packages are the group's parcels.
        /// </summary>
        public void SetSelectedProduct(JsonPlannedPackage product, UnitsScanFragment.ScanMode scanMode)
        {
            mSelectedPackage = product;
            mScanningMode = scanMode;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_package_info, container, false);
            // A group with no Packages list counts as empty, so the line reads "Kolleja: 0,
            // skannattu: 0" and no rows are added.
            var pkgs = mSelectedPackage.Packages ?? new List<JsonPlannedPackage>();
            view.FindViewById<TextView>(Resource.Id.packageInfoTitle).Text = mSelectedPackage.CargoName;
            view.FindViewById<TextView>(Resource.Id.packageInfoDetails).Text =
                $"Kolleja: {pkgs.Count}, skannattu: {pkgs.Count(p => p.IsScanned(mScanningMode))}";
            var list = view.FindViewById<LinearLayout>(Resource.Id.packageInfoPackages);
            foreach (var p in pkgs)
            {
                list.AddView(new TextView(Activity) { Text = p.PackageIdentity + (p.IsScanned(mScanningMode) ? " ✓" : "") });
            }
            mExceptionContext = ExceptionContext.FOR_PARCEL | (mScanningMode == UnitsScanFragment.ScanMode.Load ? ExceptionContext.FOR_PICK : ExceptionContext.FOR_DROP);
            // A code counts as already on the group when any one of its parcels has an exception
            // of that code.
            InitExceptionComponents(view, code => pkgs.Any(p => p.Exceptions?.Any(e => e.Code == code) ?? false));
            HandleExceptionsVisibility();
            mButtonDone.Visibility = UnitsScanFragment.ShowExceps ? ViewStates.Visible : ViewStates.Gone;
            // SetSelected reads the first parcel's group exception, so it runs only when there is one.
            if (pkgs.FirstOrDefault()?.Exceptions?.Any(x => x.CargoName == null) == true)
            {
                SetSelected(mSelectedPackage, GetTaskBasedOnFragment());
            }
            return view;
        }

        protected override async Task ButtonDone_ClickAsync(object sender, EventArgs e)
        {
            mButtonDone.Enabled = false;
            EnableDoneBtnWithDelay();
            // A missing choice and code "0000" both count as no exception chosen; bringing the
            // button back is left to EnableDoneBtnWithDelay.
            if (mSelectedSubException == null || mSelectedSubException.Code == "0000")
            {
                SimpleAlertDialog("Valitse poikkeama.");
                return;
            }
            if (await ExceptionChecks())
            {
                return;
            }
            PutExceptionToVisit(mSelectedSubException);
            Toast.MakeText(Activity, "Poikkeama tallennettu", ToastLength.Short).Show();
            FragmentManager.PopBackStack();
        }

        protected override void ClearSpecificExceptionData()
        {
        }

        protected override Tuple<bool, string> TryGetPreviousExceptionInfo(string code)
        {
            // The first visit exception of the code whose parcel is in the group wins, in the
            // visit's order: with parcels A and B and same-code exceptions for B then A, B's info
            // is returned. No visit or no exceptions gives false and null.
            var idents = (mSelectedPackage.Packages ?? new List<JsonPlannedPackage>()).Select(p => p.PackageIdentity).ToList();
            var ex = Visit?.Exceptions?.FirstOrDefault(e => e.Code == code && idents.Contains(e.PackageIdent));
            return new Tuple<bool, string>(ex != null, ex?.Info);
        }
    }
}
