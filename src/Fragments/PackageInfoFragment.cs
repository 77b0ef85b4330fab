using System;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// A parcel of the stop: its code, cargo and scan state, and its exception for the task of the
    /// screen it was opened from (when exceptions are shown there).
    /// </summary>
    public class PackageInfoFragment : ExceptionFragmentBase
    {
        public static PackageInfoFragment Current { get; private set; }

        public PackageInfoFragment(object previousCaller, JsonVisit visit) : base(null)
        {
            PreviousCaller = previousCaller;
            Visit = visit;
            // Set at once, so the screen's own guard sees it before the posted transaction runs.
            Current = this;
        }

        public PackageInfoFragment() : base()
        {
        }

        /// <summary>
        /// The screen or list row the parcel was tapped on; it decides the exception's task.
        /// </summary>
        public object PreviousCaller { get; }
        public bool Stopped { get; private set; }
        public bool LoadEndPacksUse { get; set; }

        public void SetSelectedPackage(JsonPlannedPackage package, UnitsScanFragment.ScanMode scanMode)
        {
            mSelectedPackage = package;
            mIdent = package.PackageIdentity;
            mScanningMode = scanMode;
        }

        /// <summary>
        /// A code the stop has no planned parcel of.
        /// </summary>
        public void SetSelectedPackageIdent(string ident, UnitsScanFragment.ScanMode scanMode)
        {
            SetSelectedPackage(new JsonPlannedPackage { PackageIdentity = ident }, scanMode);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Current = this;
            Stopped = false;
            var view = inflater.Inflate(Resource.Layout.fragment_package_info, container, false);
            view.FindViewById<TextView>(Resource.Id.packageInfoTitle).Text = mIdent;
            bool scanned = mSelectedPackage?.IsScanned(mScanningMode) ?? false;
            view.FindViewById<TextView>(Resource.Id.packageInfoDetails).Text =
                $"{mSelectedPackage?.CargoName ?? "Tuntematon"}\n" +
                (mScanningMode == UnitsScanFragment.ScanMode.Load ? "Lastaus: " : "Purku: ") + (scanned ? "skannattu" : "skannaamatta");
            mExceptionContext = ExceptionContext.FOR_PARCEL | (mScanningMode == UnitsScanFragment.ScanMode.Load ? ExceptionContext.FOR_PICK : ExceptionContext.FOR_DROP);
            InitExceptionComponents(view, code => mSelectedPackage?.Exceptions?.Any(e => e.Code == code) ?? false);
            HandleExceptionsVisibility();
            mButtonDone.Visibility = UnitsScanFragment.ShowExceps ? ViewStates.Visible : ViewStates.Gone;
            SetPreviousException(e => e.PackageIdent == mIdent);
            return view;
        }

        /// <summary>
        /// Back closes the screen (RoutesActivity.OnBackPressed leaves it to the screen).
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            RoutesActivity.CurrentRoutesAct.RegisterFragmentBackBtnHandler((this, CloseOnBack));
        }

        public override void OnStop()
        {
            Stopped = true;
            RoutesActivity.CurrentRoutesAct.RemoveFragmentBackBtnHandler((this, CloseOnBack));
            base.OnStop();
        }

        private Task<bool> CloseOnBack()
        {
            FragmentManager.PopBackStack();
            return Task.FromResult(true);
        }

        protected override async Task ButtonDone_ClickAsync(object sender, EventArgs e)
        {
            mButtonDone.Enabled = false;
            EnableDoneBtnWithDelay();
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

        /// <summary>
        /// The info of the parcel's exception of the code, when it has one.
        /// </summary>
        protected override Tuple<bool, string> TryGetPreviousExceptionInfo(string code)
        {
            var ex = Visit?.Exceptions?.FirstOrDefault(e => e.Code == code && e.PackageIdent == mIdent);
            return new Tuple<bool, string>(ex != null, ex?.Info);
        }
    }
}
