/*
 * Lets the user pick a delivery terminal and a platform type from lists held by the
 * TrmUnitLoadMngr singleton. Each time the fragment starts, a background task refreshes those
 * lists. The button checks both choices, asks the backend for a new unit load on a worker thread
 * and, on OK, hands the first unit load returned to TerminalManager for printing. The choices live
 * in properties and are written back to the fields in OnStart, so they outlast a stop and restart
 * of the fragment.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Managers;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// Creates a unit load for a delivery terminal and a platform type, then prints its label.
    /// </summary>
    internal class CreateUnitLoadForTerminalFragment : Fragment
    {
        /// <summary>
        /// Set in OnViewCreated by a cast, so this fragment can only be hosted by TerminalActivity;
        /// any other activity makes the cast throw.
        /// </summary>
        TerminalActivity terminalActivity;

        public EditText TrmTerminalEt { get; set; }
        public EditText TrmPlatformEt { get; set; }
        public Button PrintUnitload { get; set; }
        public ProgressBar ProgressBarCreatePlatformRoutes { get; set; }

        public JsonPackageType SelectedPackageType { get; set; }
        public JsonPlace SelectedTerminal { get; set; }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.trm_create_platform_from_route_layout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            terminalActivity = (TerminalActivity)Activity;
            // The layout is shared with the sitting fragment, so the terminal field reuses the
            // view with the route id.
            TrmTerminalEt = view.FindViewById<EditText>(Resource.Id.TrmRouteEt);
            TrmPlatformEt = view.FindViewById<EditText>(Resource.Id.TrmPlatformEt);
            PrintUnitload = view.FindViewById<Button>(Resource.Id.PrintUnitload);
            ProgressBarCreatePlatformRoutes = view.FindViewById<ProgressBar>(Resource.Id.ProgressBarCreatePlatformRoutes);
            // The shared layout's return button has no use here and is hidden.
            view.FindViewById<Button>(Resource.Id.tl_btn_return).Visibility = ViewStates.Gone;

            TrmTerminalEt.Hint = "Terminaali";
            TrmTerminalEt.Touch += TrmTerminalEt_Touch;
            TrmPlatformEt.Touch += TrmPlatformEt_Touch;
            PrintUnitload.Text = "Luo kuljetusyksikkö";
            PrintUnitload.Click += PrintUnitload_Click;
            base.OnViewCreated(view, savedInstanceState);
        }

        private void TrmTerminalEt_Touch(object sender, View.TouchEventArgs e)
        {
            // Acts only on the Up event, so one tap opens one list instead of one for each motion
            // event of the touch.
            if (e.Event?.Action != MotionEventActions.Up) return;
            var listToSelect = TrmUnitLoadMngr.Instance.SortedPlaces;
            // The list stays null until the fetch started in OnStart has filled it; until then a
            // tap does nothing.
            if (listToSelect == null) return;
            var selFragment = new ListViewSelectFragment<JsonPlace>("Valitse terminaali");
            // The handler keeps the whole place object for the request and shows only its name in
            // the field.
            terminalActivity.GetListSelection(this, selFragment, listToSelect, (t) =>
            {
                SelectedTerminal = t;
                TrmTerminalEt.Text = t.Name;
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
            if (SelectedTerminal == null)
            {
                Utils.ShowAlert("Syötä/valitse terminaali", Activity);
                return;
            }
            if (SelectedPackageType == null)
            {
                Utils.ShowAlert("Syötä/valitse alustatyyppi", Activity);
                return;
            }
            // The type name and terminal are taken before the task starts, so a new choice made
            // while the request runs does not change the label being printed.
            var unitLoadType = SelectedPackageType.Name;
            var terminal = SelectedTerminal;
            var barCodeInfo = new BarCodeInfo()
            {
                PackageType = SelectedPackageType,
                SelectedTerminal = terminal
            };
            Task.Run(async () =>
            {
                try
                {
                    // The call returns a tuple; only the status, the unit loads and the response
                    // text are used here.
                    var (status, unitLoads, places, resp) = await BackendManager.NewUnitLoad(barCodeInfo);
                    if (status == HttpStatusCode.OK)
                    {
                        // Only the first unit load returned is printed, with the type name and
                        // terminal taken at click time.
                        TerminalManager.Instance().PrintUnitLoadForTerminal(terminalActivity, unitLoads.FirstOrDefault(), unitLoadType, terminal);
                    }
                    else
                    {
                        // Any status other than OK shows the status and the response text to the
                        // user.
                        Utils.ShowAlert($"{status} {resp}", terminalActivity);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by the request or the printing go to the shared web
                    // request handler instead of ending the task unobserved.
                    Utils.HandleWebReqExp(ex, true);
                }
            });
        }

        public override void OnStart()
        {
            ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Invisible;
            // The fetch is not awaited, so OnStart goes on at once, and the lists become usable
            // only when the fetch is done.
            Task.Run(async () =>
            {
                try
                {
                    await TrmUnitLoadMngr.Instance.FetchData();
                }
                catch (Exception e)
                {
                    Utils.Log(e);
                }
            });
            // Writes the kept choices back into the fields after the view has been recreated.
            TrmPlatformEt.Text = SelectedPackageType != null ? SelectedPackageType.Name : "";
            TrmTerminalEt.Text = SelectedTerminal != null ? SelectedTerminal.Name : "";
            base.OnStart();
        }
    }
}
