/*
 * Lets the user pick a sitting and a platform type, then requests the label data of the sitting's
 * unit loads and prints every label received. It works like the terminal variant on the same
 * layout and the same TrmUnitLoadMngr lists. The difference is that the request and its outcome go
 * through TrmUnitLoadMngr, and its sitting data is forced to update on each start.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Managers;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// Creates the unit loads of a sitting, one for each of its delivery places, and prints their
    /// labels.
    /// </summary>
    internal class CreateUnitLoadsForSittingFragment : Fragment
    {
        /// <summary>
        /// Assigned by a cast in OnViewCreated, so the host must be TerminalActivity.
        /// </summary>
        TerminalActivity terminalActivity;

        public EditText TrmSittingEt { get; set; }
        public EditText TrmPlatformEt { get; set; }
        public Button PrintUnitload { get; set; }
        public ProgressBar ProgressBarCreatePlatformRoutes { get; set; }

        public JsonPackageType SelectedPackageType { get; set; }
        public JsonSitting SelectedSitting { get; set; }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.trm_create_platform_from_route_layout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            terminalActivity = (TerminalActivity)Activity;
            // The sitting field is the layout's route field, relabeled by its hint.
            TrmSittingEt = view.FindViewById<EditText>(Resource.Id.TrmRouteEt);
            TrmPlatformEt = view.FindViewById<EditText>(Resource.Id.TrmPlatformEt);
            PrintUnitload = view.FindViewById<Button>(Resource.Id.PrintUnitload);
            ProgressBarCreatePlatformRoutes = view.FindViewById<ProgressBar>(Resource.Id.ProgressBarCreatePlatformRoutes);
            view.FindViewById<Button>(Resource.Id.tl_btn_return).Visibility = ViewStates.Gone;

            TrmSittingEt.Hint = "Kattaus";
            TrmSittingEt.Touch += TrmSittingEt_Touch;
            TrmPlatformEt.Touch += TrmPlatformEt_Touch;
            PrintUnitload.Text = "Luo kuljetusyksiköt";
            PrintUnitload.Click += PrintUnitload_Click;
            base.OnViewCreated(view, savedInstanceState);
        }

        private void TrmSittingEt_Touch(object sender, View.TouchEventArgs e)
        {
            // Only the Up event of a touch opens the list.
            if (e.Event?.Action != MotionEventActions.Up) return;
            var listToSelect = TrmUnitLoadMngr.Instance.Sittings;
            // Sittings are null until the start-up fetch has finished; a tap before then is
            // ignored.
            if (listToSelect == null) return;
            var selFragment = new ListViewSelectFragment<JsonSitting>("Valitse kattaus");
            terminalActivity.GetListSelection(this, selFragment, listToSelect, (st) =>
            {
                SelectedSitting = st;
                TrmSittingEt.Text = st.Name;
            });
        }

        private void TrmPlatformEt_Touch(object sender, View.TouchEventArgs e)
        {
            if (e.Event?.Action != MotionEventActions.Up) return;
            var listToSelect = TrmUnitLoadMngr.GetPkgTypes();
            if (listToSelect == null) return;
            var selFragment = new ListViewSelectFragment<JsonPackageType>(terminalActivity.GetString(Resource.String.textTrmWorkUnitLoadPlatformType));
            terminalActivity.GetListSelection(this, selFragment, listToSelect, (pt) =>
            {
                SelectedPackageType = pt;
                TrmPlatformEt.Text = pt.Name;
            });
        }

        private void PrintUnitload_Click(object sender, EventArgs e)
        {
            if (SelectedSitting == null)
            {
                Utils.ShowAlert("Syötä/valitse kattaus", Activity);
                return;
            }
            if (SelectedPackageType == null)
            {
                Utils.ShowAlert("Syötä/valitse alustatyyppi", Activity);
                return;
            }
            // The request data holds the sitting, not a terminal. Which delivery places get a unit
            // load is decided from the sitting, not here.
            var barCodeInfo = new BarCodeInfo()
            {
                PackageType = SelectedPackageType,
                SelectedSitting = SelectedSitting
            };
            Task.Run(async () =>
            {
                // The manager returns both the prints and a flag; the prints are used only when
                // the flag is set.
                var (prints, succeeded) = await TrmUnitLoadMngr.Instance.FetchUnitLoadPrintsAsync(barCodeInfo);
                if (succeeded)
                {
                    // All prints received are passed to the printer together, not only the first
                    // as in the terminal variant.
                    TerminalManager.Instance().PrintUnitLoads(terminalActivity, prints);
                }
            });
        }

        public override void OnStart()
        {
            ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Invisible;
            // Sittings change during the day, so they are fetched again on every start.
            Task.Run(async () =>
            {
                try
                {
                    // The general data is fetched first and the sitting update follows it. If the
                    // first call throws, the sitting update is skipped and the exception is only
                    // logged.
                    await TrmUnitLoadMngr.Instance.FetchData();
                    await TrmUnitLoadMngr.Instance.ForceUpdateSittingData();
                }
                catch (Exception e)
                {
                    Utils.Log(e);
                }
            });
            // Restores the kept selections into the fields each time the fragment starts.
            TrmPlatformEt.Text = SelectedPackageType != null ? SelectedPackageType.Name : "";
            TrmSittingEt.Text = SelectedSitting != null ? SelectedSitting.Name : "";
            base.OnStart();
        }
    }
}
