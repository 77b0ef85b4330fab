/*
 * Activates one unit load, identified by the static AklUnitLoad barcode, with a package type the
 * user picks. OnViewCreated wires the views. Touching the package-type field opens a list built
 * from TrmUnitLoadMngr.GetPkgTypes, and the pick goes into the static SelectedPackageType, which
 * OnResume writes back into the field. The activate button sends the barcode and type code to
 * BackendManager.ActivateUnitLoad on a background task. On OK or NoContent it shows an alert and
 * returns to the main fragment on the UI thread. Both statics outlive any instance, so callers set
 * them, for example through TrySetTrolleyTypeForAkl, before the fragment is shown.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Managers;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CalvaTo.Fragments
{
    internal class ActivateAKLFragment : Fragment
    {
        public TextView TrmActivateTitle { get; private set; }
        public EditText TrmPlatformEt { get; set; }
        public Button BtnActivate { get; set; }
        public Button BtnCancel { get; set; }
        public ScrollView ScrollView1 { get; set; }
        public LinearLayout RouteChainsContainer { get; set; }
        public ProgressBar ProgressBarCreatePlatformRoutes { get; set; }

        /// <summary>
        /// Static barcode of the unit load to activate. It is read both by SetTitle and by the
        /// activate request, so it must be set before the view is created.
        /// </summary>
        public static string AklUnitLoad { get; set; }

        TerminalActivity terminalActivity;
        /// <summary>
        /// Static backing store shared by every instance. It is written by the list-selection
        /// callback and by TrySetTrolleyTypeForAkl, and read in OnResume and BtnActivateClick.
        /// </summary>
        private static JsonPackageType selectedPackageType;
        public static JsonPackageType SelectedPackageType
        {
            get { return selectedPackageType; }
            set
            {
                selectedPackageType = value;
            }
        }

        public static BackendManager.ResponseModelGetUnitLoad RespModel { get; internal set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // These subscriptions go to process-wide events and are added each time OnCreate runs.
            // Nothing here removes them. Both handlers only write a fixed debug log line.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Android.Util.Log.Debug("TaskScheduler_UnobservedTaskException", "unhandled");
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Android.Util.Log.Debug("CurrentDomain_UnhandledException", "unhandled");
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.layout_trm_activateakl, container, false);
            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Assumes the host is a TerminalActivity; the cast throws for any other activity.
            terminalActivity = (TerminalActivity)Activity;
            TrmActivateTitle = view.FindViewById<TextView>(Resource.Id.trm_activate_title);
            TrmPlatformEt = view.FindViewById<EditText>(Resource.Id.trm_createunitload_edittext_packagetype);
            BtnActivate = view.FindViewById<Button>(Resource.Id.btn_activate);
            BtnCancel = view.FindViewById<Button>(Resource.Id.btn_cancel);
            ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.ScrollView1);
            RouteChainsContainer = view.FindViewById<LinearLayout>(Resource.Id.route_chains_container);
            ProgressBarCreatePlatformRoutes = view.FindViewById<ProgressBar>(Resource.Id.progressBarCreatePlatformRoutes);
            // Uses Touch rather than Click; the handler itself filters the gesture down to the
            // finger-up event.
            TrmPlatformEt.Touch += EditTextSelectedPackageType_OnTouch;
            BtnActivate.Click += BtnActivateClick;
            BtnCancel.Click += BtnCancel_Click;
            
            // Must run after TrmActivateTitle has been found above, because SetTitle writes into
            // it.
            SetTitle();

            base.OnViewCreated(view, savedInstanceState);
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            TerminalActivity.Current.ReturnToMainFragment();
        }

        private void SetTitle()
        {
            var tmpStr = this.Activity.Resources.GetString(Resource.String.trm_activateakl_title);
            // Substitutes the barcode into the localized title resource, using "_" when
            // AklUnitLoad is null.
            this.TrmActivateTitle.Text = string.Format(tmpStr, AklUnitLoad ?? "_");
        }

        void BtnReturn_Click(object sender, System.EventArgs e)
        {
            this.Activity.OnBackPressed();
            Dispose();
        }

        void BtnActivateClick(object sender, System.EventArgs e)
        {
            // Validation looks only at the field text, not at SelectedPackageType. The code below
            // then reads SelectedPackageType.TypeCode directly.
            if (string.IsNullOrWhiteSpace(TrmPlatformEt.Text))
            {
                Utils.ShowAlert("Syötä/valitse alustatyyppi", this.Activity);
                return;
            }
            var packageTypeCode = SelectedPackageType.TypeCode;
            // The callback runs on the thread-pool task, so navigation is marshalled with
            // RunOnUiThread. A non-success result leaves the user on this screen. If an exception
            // occurs, HandleWebReqExp receives it and the callback is never called.
            MakeActivateUnitloadRequest(AklUnitLoad, packageTypeCode, (res) =>
            {
                if (res.Item1)// success
                {
                    Utils.ShowAlert("Kuljetusyksikkö aktivoitu", TerminalActivity.Current);
                    TerminalActivity.Current.RunOnUiThread(() =>
                    {
                        TerminalActivity.Current.ReturnToMainFragment();
                    });
                }
            });
        }
        private void EditTextSelectedPackageType_OnTouch(object sender, View.TouchEventArgs e)
        {
            // Acting only on Up makes one tap open one list instead of reacting to both down and
            // up. A null Event is treated as not Up.
            if (e.Event?.Action != MotionEventActions.Up) return;
            var packageTypes = TrmUnitLoadMngr.GetPkgTypes();

            // Without loaded package types, touching the field does nothing.
            if (packageTypes == null)
            {
                return;
            }
            var fragment = new ListViewSelectFragment<JsonPackageType>(terminalActivity.GetString(Resource.String.trm_fragment_selectpackagetype_title), false);
            terminalActivity.GetListSelection(this, fragment, packageTypes, (pt) =>
            {
                SelectedPackageType = pt;
                TrmPlatformEt.Text = SelectedPackageType.Name;
            });
        }

        private void AddUnitLoadToRecents(BarCodeInfo barCodeInfo)
        {
            terminalActivity.terminalManager.AddNewUnitLoadV2(barCodeInfo);
        }

        void MakeActivateUnitloadRequest(string unitLoadBarCode, string packageType, Action<(bool, HttpStatusCode, HttpResponseMessage)> handleResult)
        {
            Task.Run(async () =>
            {
                try
                {
                    var (code, resp) = await BackendManager.ActivateUnitLoad(unitLoadBarCode, packageType);
                    // Both 200 OK and 204 NoContent count as a successful activation.
                    var success = (code == HttpStatusCode.OK || code == HttpStatusCode.NoContent);

                    handleResult((success, code, resp));
                }
                catch (Exception e)
                {
                    Utils.HandleWebReqExp(e);
                }
            });
        }

        async Task FetchPackageTypesAsync()
        {
            await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync((b) => { ShowProgress(b); }, false);
        }
        
        private void ShowProgress(bool state)
        {
            // The null-conditional skips the update when the fragment is no longer attached to an
            // activity.
            Activity?.RunOnUiThread(() =>
            {
                if (state)
                {
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Visible;
                    ProgressBarCreatePlatformRoutes.Animate();
                }
                else
                {
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Invisible;
                }
            });
        }

        public override void OnStart()
        {
            // Ensures the progress bar starts hidden each time the fragment becomes visible.
            ShowProgress(false);
            base.OnStart();
        }

        public override void OnResume()
        {
            // Re-syncs the field from the static selection on every resume, for example when
            // coming back from the list-selection fragment. An empty string is used when nothing
            // is selected.
            TrmPlatformEt.Text = SelectedPackageType != null ? SelectedPackageType.Name : "";
            base.OnResume();
        }

        public static void TrySetTrolleyTypeForAkl()
        {
            var packageTypes = TrmUnitLoadMngr.GetPkgTypes();
            // Picks the first type whose Name equals "rullakko", ignoring case. The result is null
            // when no list is loaded or no type matches.
            SelectedPackageType = (packageTypes == null) ? null : packageTypes.FirstOrDefault(pt =>
                                                                pt.Name.Equals("rullakko", StringComparison.InvariantCultureIgnoreCase));
        }

        public override void OnDetach()
        {
            base.OnDetach();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
