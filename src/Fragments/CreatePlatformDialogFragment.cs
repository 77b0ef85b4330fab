/*
 * Dialog that creates a new unit load from a scanned parcel. Before showing it, callers set the
 * static BarCode, Json (the parcel lookup result) and ContinueAction. OnStart fetches package
 * types from terminalManager in the background and disables the field while loading. Clicking the
 * field opens a back-stack list selection whose handler stores the pick in the static
 * SelectedPackageType. The create button builds a BarCodeInfo and sends it to
 * BackendManager.NewUnitLoad. On success it records the unit load, prints its label and sets
 * DismissOnResume, so the next OnResume dismisses the dialog and runs ContinueAction. On failure
 * an error dialog leads to the same dismiss and continue. Fetch errors show a dialog and return to
 * the main fragment.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CalvaTo.Fragments
{
    class CreatePlatformDialogFragment : DialogFragment
    {
        /// <summary>
        /// Points at the most recently created instance, because OnCreate assigns it each time.
        /// </summary>
        public static CreatePlatformDialogFragment Current;

        ITerminalManager terminalManager;

        TerminalActivity terminalActivity;
        List<JsonPackageType> packageTypes;
        private static JsonPackageType selectedPackageType;
        public static JsonPackageType SelectedPackageType
        {
            get { return selectedPackageType; }
            set
            {
                selectedPackageType = value;
            }
        }

        public TextView TrmCreateunitloadTextviewPackagetypetitle { get; private set; }
        public EditText TrmCreateunitloadEdittextPackagetype { get; private set; }
        public Button BtnCreateUnitLoad { get; private set; }
        public ScrollView ScrollView1 { get; private set; }
        public LinearLayout RouteChainsContainer { get; private set; }
        public ProgressBar ProgressBarCreatePlatformRoutes { get; private set; }
        public TextView TextViewRouteChainsContainerEmptyList { get; private set; }

        public static string Code { get; set; }

        public static JsonModels.ResponseModelGetParcel Json { get; internal set; }
        public static HttpResponseMessage Resp { get; internal set; }
        public static string BarCode { get; internal set; }
        /// <summary>
        /// Set only in the create-success callback and read only in OnResume. This defers closing
        /// until the fragment resumes, for example after the label printing flow returns.
        /// </summary>
        public bool DismissOnResume { get; private set; } = false;
        public static Action ContinueAction { get; internal set; }

        public override void OnResume()
        {
            base.OnResume();
            if (DismissOnResume)
            {
                Task.Run(async () =>
                {
                    // Waits 500 ms before dismissing on the UI thread. ContinueAction must be
                    // non-null, because it is invoked unconditionally.
                    await Task.Delay(500);
                    this.Activity.RunOnUiThread(() =>
                    {
                        this.Dismiss();
                        ContinueAction();
                    });

                });

            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetStyle(DialogFragment.StyleNoFrame, 1);
            Current = this;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.layout_trm_createunitload, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {

            // Both fields come from the hosting activity, which must be a TerminalActivity.
            terminalManager = ((TerminalActivity)Activity).terminalManager;
            terminalActivity = (TerminalActivity)Activity;
            TrmCreateunitloadTextviewPackagetypetitle = view.FindViewById<TextView>(Resource.Id.trm_createunitload_textview_packagetypetitle);
            TrmCreateunitloadEdittextPackagetype = view.FindViewById<EditText>(Resource.Id.trm_createunitload_edittext_packagetype);
            BtnCreateUnitLoad = view.FindViewById<Button>(Resource.Id.btn_createUnitLoad);
            ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.ScrollView1);
            RouteChainsContainer = view.FindViewById<LinearLayout>(Resource.Id.route_chains_container);
            ProgressBarCreatePlatformRoutes = view.FindViewById<ProgressBar>(Resource.Id.progressBarCreatePlatformRoutes);
            TextViewRouteChainsContainerEmptyList = view.FindViewById<TextView>(Resource.Id.route_chains_container_empty_list);

            TrmCreateunitloadEdittextPackagetype.Click += EditTextSelectedPackageType_OnClick;
            // Shows a selection already held in the static field, for example from an earlier
            // instance.
            if (SelectedPackageType != null)
            {
                TrmCreateunitloadEdittextPackagetype.Text = SelectedPackageType.Name;
            }
            BtnCreateUnitLoad.Text = "Luo kuljetusyksikkö";
            BtnCreateUnitLoad.Click += BtnCreateUnitLoad_Click;
            

            base.OnViewCreated(view, savedInstanceState);
            
        }
        private void BtnCreateUnitLoad_Click(object sender, EventArgs e)
        {
            // Checks the backing field, which holds the same value as the property. Without a
            // type, an error notification is shown and no request is sent.
            if (selectedPackageType == null)
            {
                terminalActivity.ShowErrorNotification(GetString(Resource.String.error_notification_title), GetString(Resource.String.error_info_partner_not_selected), "Ok");
                return;
            }
            // The OrderFound initializer is overwritten just below by Json.foundParcel, so Json
            // must be set by the caller.
            var barcodeInfo = new BarCodeInfo
            {
                OrderFound = true,
            };

            barcodeInfo.Barcode = BarCode;
            barcodeInfo.OrderFound = Json.foundParcel;
            // Delivery-place data is copied only for a found parcel. A missing deliveryPlace
            // yields Id 0 and empty strings.
            if (Json.foundParcel)
            {

                barcodeInfo.PackageType = SelectedPackageType;
                barcodeInfo.RespMsg = Json;
                barcodeInfo.Id = Json.deliveryPlace?.id ?? 0;
                barcodeInfo.PlaceOfDeliveryName = Json.deliveryPlace?.name ?? "";
                barcodeInfo.StreetAddress = Json.deliveryPlace?.streetaddress ?? "";
                barcodeInfo.ZIP_Code = Json.deliveryPlace?.postCode ?? "";
                barcodeInfo.Post = Json.deliveryPlace?.branch ?? "";
            }


            // The callback runs on the background task, not on the UI thread.
            MakeNewUnitloadRequest(barcodeInfo, (res) =>
            {
                if (res.Item1)// success
                {
                    barcodeInfo.PackageType = SelectedPackageType;
                    // Item4 is the unitLoadIdent of the first unit load returned, or null if none
                    // came back.
                    barcodeInfo.UnitLoadCode = res.Item4;

                    ((TerminalActivity)Activity).terminalManager.AddNewUnitLoadV2(barcodeInfo);
                    ((TerminalActivity)Activity).terminalManager.PrintUnitLoadLabelFrom(Activity, barcodeInfo);
                    DismissOnResume = true;

                }
                else
                {
                    string str;
                    // 409 Conflict gets its own message. Every other status, including code 0 from
                    // the exception path, gets the general message.
                    if (res.Item2 == HttpStatusCode.Conflict)
                    {
                        str = $"Virhe tietojen lähetyksessä {res.Item2}. Kyseistä kollia ei voida liittää uuteen kuljetusyksikköön";
                    }
                    else
                    {
                        str = $"Virhe tietojen lähetyksessä {res.Item2}. Kuljetusyksikköä ei voida muodostaa";
                    }

                    // Closing the error dialog dismisses this dialog and continues the caller's
                    // flow, just as success does.
                    ErrorDialogClass.ShowErrorDialog(Activity, str, null, (s, ea) =>
                    {
                        Dismiss();
                        ContinueAction();
                    } );
                }
            });
        }

        void MakeNewUnitloadRequest(BarCodeInfo barCodeInfo, Action<(bool, HttpStatusCode, HttpResponseMessage, string)> handleResult)
        {
            Task.Run(async () =>
            {
                (bool, HttpStatusCode, HttpResponseMessage, string) result;
                try
                {
                    var (code, unitload, places, resp) = await BackendManager.NewUnitLoad(barCodeInfo);
                    // Only 200 OK counts as success here; NoContent is treated as a failure.
                    var success = (code == HttpStatusCode.OK);
                    
                    // The null-conditionals keep an empty or null unit-load list from throwing and
                    // give a null identifier instead.
                    result = (success, code, resp, unitload?.FirstOrDefault()?.unitLoadIdent);
                    
                }
                catch (Exception e)
                {
                    Utils.HandleWebReqExp(e);
                    // After an exception the callback is still invoked, with failure, status 0 and
                    // null values, so the error-dialog path runs.
                    result = (false, default(HttpStatusCode), null, null);
                }
                handleResult(result);
            });
        }


        private void EditTextSelectedPackageType_OnClick(object sender, EventArgs e)
        {
            // Until the fetch has loaded package types, clicking the field does nothing.
            if (packageTypes == null)
                return;

            var fragment = new ListViewSelectFragment<JsonPackageType>(GetString(Resource.String.trm_fragment_selectpackagetype_title), false);
            // Uses the back-stack variant, tagged with this class name, so returning from the list
            // comes back to this dialog.
            terminalActivity.GetListSelectionBackStack(this, fragment, packageTypes, SelectionHandler(), nameof(CreatePlatformDialogFragment));
        }

        /// <summary>
        /// Static so the handler does not depend on any instance surviving. It only stores the
        /// pick; OnStart and OnViewCreated copy it into the field.
        /// </summary>
        public static ListViewSelectFragment<JsonPackageType>.ReturnHandlerWithItem SelectionHandler()
        {
            return (pt) =>
            {
                SelectedPackageType = pt;
            };
        }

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
                {
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Invisible;
                }
            });
        }

        public override void OnStart()
        {
            ShowProgress(false);

            // Fire-and-forget; any exception escaping the fetch is discarded here.
            Task.Run(async () => { try { await FetchPackageTypesAsync(); } catch (Exception) { } });
            // Refreshes the field from the static selection each time the dialog starts, for
            // example after the list selection.
            TrmCreateunitloadEdittextPackagetype.Text = SelectedPackageType != null ? SelectedPackageType.Name : "";

            base.OnStart();
        }

        async Task FetchPackageTypesAsync()
        {
            // Records whether a failure happened during the backend call itself, so the handler
            // receives that flag.
            bool communicatingWithBackendService = false;
            try
            {
                Activity.RunOnUiThread(() =>
                {
                    // If types are already loaded, the progress bar stays hidden and the field
                    // stays usable. Otherwise it shows progress and blocks clicks until loading
                    // finishes.
                    if (packageTypes != null)
                    {
                        ShowProgress(false);
                    }
                    else
                    {
                        ShowProgress(true);
                        TrmCreateunitloadEdittextPackagetype.Enabled = false;
                    }
                });

                communicatingWithBackendService = true;
                var res = await terminalManager.GetPackageTypesAsync();

                communicatingWithBackendService = false;

                if (res.ResultType != TerminalManagerResult.ResultTypeEnum.Success) // this is never expected, exceptions will happen instead
                    return;

                // A null model keeps any previously loaded list.
                var model = ((ResponseModelGetPackageTypes)res.BackendResponseDataModel);
                if (model != null)
                {
                    packageTypes = model.PackageTypes;
                }


                // Re-enables the field and hides progress only on the successful path.
                Activity.RunOnUiThread(() =>
                {
                    TrmCreateunitloadEdittextPackagetype.Enabled = true;
                    ShowProgress(false);
                });

            }
            catch (DictionaryExp dexp)
            {
                // Problem details come as a dictionary. A "title" entry, with an optional "detail"
                // entry, becomes the user-facing message.
                var dic = dexp.Problem;
                if (dic.ContainsKey("title"))
                {
                    string messageTitle = "";
                    string message = "";
                    dic.TryGetValue("title", out messageTitle);
                    dic.TryGetValue("detail", out message);
                    HandleFetchPackageTypesExceptions(false, communicatingWithBackendService, messageTitle, message);
                }
                else
                    HandleFetchPackageTypesExceptions(false, communicatingWithBackendService);
            }
            catch (HttpRequestException)
            {
                HandleFetchPackageTypesExceptions(true, communicatingWithBackendService);
            }
            catch (Exception)
            {
                HandleFetchPackageTypesExceptions(false, communicatingWithBackendService);
            }
        }

        /// <summary>
        /// Every path ends by returning to the main fragment. Message example: title "X" with
        /// detail "Y" gives "X Y"; with a blank detail it gives "X". A blank title falls back to
        /// the connection-problem or generic error.
        /// </summary>
        private void HandleFetchPackageTypesExceptions(bool isHttpRequestException, bool backendRelatedException, string messageTitle = null, string message = null)
        {
            Activity.RunOnUiThread(() =>
            {
                ShowProgress(false);
                if (!string.IsNullOrWhiteSpace(messageTitle) )
                {
                    string str = string.IsNullOrWhiteSpace(message) ? messageTitle ?? "" : messageTitle + " "+ message;
                    ErrorDialogClass.ShowErrorDialog(Activity, str, null);
                }
                else if (isHttpRequestException)
                    ErrorDialogClass.ShowErrorDialog(Activity, Error.ErrorTerminal_BackendActionFailedDueToConnectionProblem, null, false);
                else
                    ErrorDialogClass.ShowErrorDialog(Activity, Error.ErrorTerminal_ActionFailed, null, false);

                (Activity as TerminalActivity).ReturnToMainFragment();
            });
        }

        public override void OnDestroy()
        {
            // Records this name in the activity when the dialog is destroyed.
            terminalActivity.PreviousFragmentName = "PackageReceivingFragment";
            base.OnDestroy();
        }
    }
}
