/*
 * Lets a terminal user create a unit load for a constant route and a package type, both chosen
 * from picker lists, and then print a route label for it. OnStart loads the picker data in the
 * background and shows progress while it loads. The create button checks both fields, fills a
 * BarCodeInfo with the two selections and sends the request on a thread-pool task. The printer or
 * an alert then gets the result through a callback.
 */
using CalvaTo.Managers;
using Newtonsoft.Json;
using AndroidX.Fragment.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalvaTo.JsonModels;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using CalvaTo.utils;

namespace CalvaTo.Fragments
{
    internal class CreateUnitLoadForRouteFragment : Fragment
    {
        /// <summary>
        /// Set in OnViewCreated; the touch handlers use it to open the picker lists.
        /// </summary>
        TerminalActivity terminalActivity;
        
        public EditText TrmRouteEt { get; set; }
        public EditText TrmPlatformEt { get; set; }
        public Button PrintUnitload { get; set; }
        public Button BtnReturn { get; set; }
        public ScrollView ScrollView1 { get; set; }
        public LinearLayout RouteChainsContainer { get; set; }
        public ProgressBar ProgressBarCreatePlatformRoutes { get; set; }

        private JsonPackageType selectedPackageType;
        public JsonPackageType SelectedPackageType { get => selectedPackageType; set => selectedPackageType = value; }

        private JsonConstantRoute selectedConstantRoute;
        /// <summary>
        /// Set only by the route picker, and kept on the fragment so OnStart can refill the field
        /// after the view is recreated.
        /// </summary>
        public JsonConstantRoute SelectedConstantRoute { get => selectedConstantRoute; set => selectedConstantRoute = value; }


        public override void OnCreate(Bundle savedInstanceState)
        {
            // Process-wide static events; OnDestroy removes these handlers so the static events do
            // not keep this fragment alive or log once more for each instance.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            base.OnCreate(savedInstanceState);
        }
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Android.Util.Log.Debug("TaskScheduler_UnobservedTaskException", "unhandled");
        }

        private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            Android.Util.Log.Debug("CurrentDomain_UnhandledException", "unhandled");
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.trm_create_platform_from_route_layout, container, false);

        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            terminalActivity = (TerminalActivity)Activity;
            TrmRouteEt = view.FindViewById<EditText>(Resource.Id.TrmRouteEt);
            TrmPlatformEt = view.FindViewById<EditText>(Resource.Id.TrmPlatformEt);
            PrintUnitload = view.FindViewById<Button>(Resource.Id.PrintUnitload);
            BtnReturn = view.FindViewById<Button>(Resource.Id.tl_btn_return);

            ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.isoreitti_scroll_view);
            RouteChainsContainer = view.FindViewById<LinearLayout>(Resource.Id.route_chains_container);
            ProgressBarCreatePlatformRoutes = view.FindViewById<ProgressBar>(Resource.Id.ProgressBarCreatePlatformRoutes);

            // Both fields open picker lists on tap instead of taking typed values.
            TrmPlatformEt.Touch += EditTextSelectedPackageType_OnTouch;
            TrmRouteEt.Touch += TrmRouteEt_Touch;

            // The return button is hidden here and is not wired to a click handler.
            BtnReturn.Visibility = ViewStates.Gone;
            PrintUnitload.Text = "Luo kuljetusyksikkö";
            PrintUnitload.Click += BtnCreateFromCode;

            base.OnViewCreated(view, savedInstanceState);
        }

        private void TrmRouteEt_Touch(object? sender, View.TouchEventArgs e)
        {
            // Reacts only to the Up event so one tap opens the picker once. A null list means the
            // routes are not loaded yet, and then nothing happens.
            if (e.Event?.Action != MotionEventActions.Up) return;
            var listToSelect = TrmUnitLoadMngr.GetConstantRoutes();
            if (listToSelect == null) return;
            var selFragment = new ListViewSelectFragment<JsonConstantRoute>(terminalActivity.GetString(Resource.String.textTrmWorkUnitLoadPlatformType));
            terminalActivity.GetListSelection(this, selFragment, listToSelect, (cr) =>
            {
                SelectedConstantRoute = cr;
                TrmRouteEt.Text = SelectedConstantRoute.name;
            });
        }

        private void BtnReturn_Click(object sender, EventArgs e)
        {
            Activity.OnBackPressed();
            Dispose();
        }

        private void BtnCreateFromCode(object? sender, EventArgs e)
        {
            // The check is on the field text; the BarCodeInfo below is built from the selected
            // objects that the pickers store along with the text.
            if (string.IsNullOrWhiteSpace(TrmRouteEt.Text))
            {
                Utils.ShowAlert("Syötä/valitse reitti", Activity);
                return;
            }
            if (string.IsNullOrWhiteSpace(TrmPlatformEt.Text))
            {
                Utils.ShowAlert("Syötä/valitse alustatyyppi", Activity);
                return;
            }
            // The texts are copied now, so the label uses the values shown at click time even if
            // the fields change before the background request returns.
            var unitLoadType = TrmPlatformEt.Text;
            var route = TrmRouteEt.Text;
            var barCodeInfo = new BarCodeInfo()
            {
                PackageType = SelectedPackageType,
                SelectedConstantRoute = SelectedConstantRoute
            };
            MakeNewUnitloadRequest(barCodeInfo, 
                (tpl) =>
                {
                    // This callback runs on the thread-pool thread of MakeNewUnitloadRequest. On
                    // failure the alert shows the status together with the response message.
                    if (tpl.succes)
                    {
                        TerminalManager.Instance().PrintUnitLoadForRoute(Activity, unitLoadType, route, tpl.createdUnitLoad);
                    }
                    else
                    {
                        Utils.ShowAlert($"{tpl.status} {tpl.errorMsg}", Activity);
                    }
                });
        }
        
        private void EditTextSelectedPackageType_OnTouch(object? sender, View.TouchEventArgs e)
        {
            if (e.Event?.Action != MotionEventActions.Up) return;
            var listToSelect = TrmUnitLoadMngr.GetPkgTypes();
            if (listToSelect == null) return;
            var selFragment = new ListViewSelectFragment<JsonPackageType>(terminalActivity.GetString(Resource.String.textTrmWorkUnitLoadPlatformType));
            terminalActivity.GetListSelection(this, selFragment, listToSelect, (pt) => 
            { 
                SelectedPackageType = pt;
                TrmPlatformEt.Text = SelectedPackageType.Name; 
            }); 
        }

        private void AddUnitLoadToRecents(BarCodeInfo barCodeInfo)
        {
            terminalActivity.terminalManager.AddNewUnitLoadV2(barCodeInfo);
        }

        private void MakeNewUnitloadRequest(BarCodeInfo barCodeInfo, Action<(bool succes, HttpStatusCode status, HttpResponseMessage errorMsg, BackendManager.JsonUnitload createdUnitLoad)> handleResult)
        {
            // Only 200 OK counts as success; the first returned unit load is passed on, or null
            // when the list is empty. If an exception is thrown, it goes to HandleWebReqExp and
            // handleResult is never called.
            Task.Run(async () =>
            {
                try
                {
                    var (status, successMsgs, placesOfDelivery, errorMsg) = await BackendManager.NewUnitLoad(barCodeInfo);
                    bool success = status == HttpStatusCode.OK;
                    BackendManager.JsonUnitload createedUnitLoad = successMsgs.FirstOrDefault();
                    handleResult.Invoke((success, status, errorMsg, createedUnitLoad));
                }
                catch (Exception e)
                {
                    Utils.HandleWebReqExp(e, true);
                }
            });
        }
        private void SearchBarcode(string barCode, Action<BarCodeInfo> handleResult)
        {
            // GetParcel is awaited outside the try, and the catch rethrows, so any exception
            // faults this task. The task is not awaited, so such a fault can only reach the
            // UnobservedTaskException handler.
            Task.Run(async () =>
            {
                var (status, resp, errorMsg) = await BackendManager.GetParcel(barCode);
                try
                {
                    var barCodeInfo = new BarCodeInfo() { OrderFound = true };
                    if (status == HttpStatusCode.OK)
                    {
                        barCodeInfo.Barcode = barCode;
                        barCodeInfo.OrderFound = resp.foundParcel;

                        if (resp.foundParcel)
                        {
                            barCodeInfo.PackageType = SelectedPackageType;
                            barCodeInfo.RespMsg = resp;
                            // Unlike the other fragment, deliveryPlace is read without a null
                            // check, so a found parcel without a delivery place throws here.
                            barCodeInfo.Id = resp.deliveryPlace.id;
                            barCodeInfo.PlaceOfDeliveryName = resp.deliveryPlace.name;
                            barCodeInfo.StreetAddress = resp.deliveryPlace.streetaddress;
                            barCodeInfo.ZIP_Code = resp.deliveryPlace.postCode;
                            barCodeInfo.Post = resp.deliveryPlace.branch;
                        }
                    }
                    else
                    {
                        barCodeInfo.OrderFound = false;
                        barCodeInfo.Status = status;
                        barCodeInfo.ErrorMsg = errorMsg;
                    }

                    handleResult(barCodeInfo);
                }
                catch (System.Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Passes the manager's busy flag to ShowProgress, so the spinner follows the fetch.
        /// </summary>
        private async Task FetchConstantRoutesAsync()
        {
            await TrmUnitLoadMngr.Instance.FetchRoutesAsync(
                (b) => 
                { 
                    ShowProgress(b); 
                }, 
                false);
        }
        private async Task FetchPackageTypesAsync()
        {
            await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync(
                (b) =>
                {
                    ShowProgress(b);
                },
                false);
        }
        /// <summary>
        /// Activity?. turns this into a no-op once the fragment is detached, because progress
        /// callbacks from background fetches can arrive after that.
        /// </summary>
        private void ShowProgress(bool state)
        {
            Activity?.RunOnUiThread(() =>
            {
                if (state)
                {
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Visible;
                    ProgressBarCreatePlatformRoutes.Animate();
                }
                else
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Invisible;
            });
        }
        public override void OnStart()
        {
            ShowProgress(false);
            // Routes and package types are fetched without blocking startup; the progress callback
            // shows the spinner and errors are only logged. Until the fetch finishes, the pickers
            // return early.
            Task.Run(async () =>
            {
                try
                {
                    await TrmUnitLoadMngr.Instance.FetchData((b) => { ShowProgress(b); });
                }
                catch (Exception e)
                {
                    Utils.Log(e);
                }
                
            });

            // Restores both fields from the kept selections, because a recreated view starts
            // empty.
            TrmPlatformEt.Text = SelectedPackageType != null ? SelectedPackageType.Name : "";
            TrmRouteEt.Text = SelectedConstantRoute != null ? SelectedConstantRoute.name : "";


            base.OnStart();
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        public override void OnDetach()
        {
            base.OnDetach();
        }

        public override void OnDestroy()
        {
            // Paired with the subscriptions in OnCreate.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            base.OnDestroy();
        }

    }
}
