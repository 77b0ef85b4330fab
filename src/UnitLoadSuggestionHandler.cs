/*
 * Decides, for each scanned parcel code, whether the user should be offered a new unit load, a
 * suggested existing one, or neither, and then drives the dialogs and the attach step that follow.
 * ShouldSuggestUnitLoad queries the backend and stores the parcel response in Resp and Json;
 * DoSuggestUnitLoad, CreateUnitLoad, SuggestUnitLoadAttaching and CheckMatchesSuggestions later
 * read that stored response, so it has to run first. SuggestUnitLoadAttaching turns on attach mode
 * and saves the parcel code. Attach then links the next scanned unit load code to that parcel.
 * Every exit path of the attach flow releases the caller's SemaphoreSlim so the scanning loop can
 * continue, and RestoreViews puts back the scanner title that SetInputTexts saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CalvaTo.JsonModels;
using CalvaTo.Managers;
using CalvaTo.utils;

namespace CalvaTo
{
    public class UnitLoadSuggestionHandler
    {
        public bool SuggestUnitLoadWhenApplicable { get; set; }
        public bool SuggestRouteWhenApplicable { get; set; }
        public bool SuggestTerminalWhenApplicable { get; set; }
        public BarcodeScanningUserInputs Inputs { get; }
        public TerminalActivity TrmAct { get; set; }
        public PackageReceivingFragment PackageReceivingFragment { get; }
        public HttpResponseMessage Resp { get; private set; }
        public ResponseModelGetParcel Json { get; private set; }
        public List<UnitLoad> SuitableUnitLoads { get; private set; }
        public string Tag { get; internal set; }
        public string BarCode { get; private set; }
        public int TagId { get; internal set; }
        public bool UnitLoadAttachModeOn { get; set; }
        public string BarcodeToAttach { get; private set; }
        public string PreviousTitleText { get; private set; }
        public TerminalActivity.ColorTitle PreviousColourTitleText { get; private set; }
        /// <summary>
        /// Minimum number of expected parcels, inclusive, before a new unit load may be suggested:
        /// with 18, exactly 18 expected parcels qualifies and 17 does not.
        /// </summary>
        public int SuggestUnitLoadLimit { get; set; } = 18;

        private bool dummyBypassSuggestUnitLoad = false;
        private bool dummyGetParcel = false;
        /// <summary>
        /// Set by ShouldSuggestUnitLoad and cleared after a matching attach. While true,
        /// CheckMatchesSuggestions accepts any unit load code.
        /// </summary>
        public bool SuggestUnitLoadForPkgOrUnknown { get; private set; }

        public UnitLoadSuggestionHandler(BarcodeScanningUserInputs inputs, TerminalActivity trmAct, PackageReceivingFragment packageReceivingFragment)
        {
            Inputs = inputs;
            TrmAct = trmAct;
            PackageReceivingFragment = packageReceivingFragment;
            // The flags start false, and AdjustScanningByTerminal then overwrites the three
            // terminal-driven ones from the current working terminal.
            SuggestUnitLoadWhenApplicable = false;
            SuggestRouteWhenApplicable = false;
            SuggestTerminalWhenApplicable = false;
            SuggestUnitLoadForPkgOrUnknown = false;
            AdjustScanningByTerminal();
        }

        /// <summary>
        /// Copies the working terminal's unit load settings into the suggestion flags. Comparing
        /// with == true maps both a missing terminal and a null setting to false.
        /// </summary>
        public void AdjustScanningByTerminal()
        {
            JsonPlace workingTerminal = PlacesMngr.Instance.WorkingTerminal;
            SuggestUnitLoadWhenApplicable = workingTerminal?.SuggestNewUnitLoad == true;
            SuggestRouteWhenApplicable = workingTerminal?.RouteSpecificUnitLoad == true;
            SuggestTerminalWhenApplicable = workingTerminal?.TerminalSpecificUnitLoad == true;
        }

        internal async Task<
                    (
                        bool ShouldSuggestUnitLoad, 
                        bool RequestedDeliveryDT, 
                        bool SuggestUnitLoadForPkgOrUnknown, 
                        bool NotWasStored, 
                        bool SuggestRouteWhenApplicable, 
                        bool SuggestTerminalWhenApplicable, 
                        string RequestedDeliveryDT_val, 
                        ValueTuple<List<AdditionalService>> services
                    )
                > ShouldSuggestUnitLoad(string barCode)
        {
            bool requestedDeliveryDT = false;
            string requestedDeliveryDT_val = null;

            // A scanned unit load code skips all parcel logic. Only the third tuple element
            // carries data, telling whether the backend found that unit load.
            if (Utils.IsUnitloadBarcode(barCode))
            {
                (_, BackendManager.ResponseModelGetUnitLoad unitLoadResp, _) = await BackendManager.GetUnitLoad(barCode);
                return (false, false, unitLoadResp.foundUnitLoad, false, false, false, null, new ValueTuple<List<AdditionalService>>(null));
            }

            BarCode = barCode;
            ResponseModelPackageStatus.JsonPackagePlanOrderInfo pkg = null;

            // Package status is fetched only to obtain the additional services. If it fails, the
            // error is logged and pkg stays null, so the services element of every return below is
            // null and the parcel query still proceeds.
            try
            {
                BarcodeInfoMngr barcodeInfoMngr = BarcodeInfoMngr.GetBarcodeInfoMngr();
                ResponseModelPackageStatus respModelStatus = null;
                if (!dummyGetParcel)
                    respModelStatus = await barcodeInfoMngr.FetchInfo(barCode);
                else
                    respModelStatus = barcodeInfoMngr.DeserializeStubData();

                (BarcodeInfo barcodeInfo,_,pkg) = barcodeInfoMngr.RespToInfo(respModelStatus);

                barcodeInfoMngr = null;
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }

            HttpResponseMessage resp;
            ResponseModelGetParcel respJson;
            if (!dummyGetParcel)
                (_, respJson, resp) = await BackendManager.GetParcel(barCode, Inputs.SelectedPlaceId);
            else
                (_, respJson, resp) = await TerminalManagerStub.GetParcelStubDataAsync(barCode, Inputs.SelectedPlaceId);


            // This branch applies only when the terminal enables at least one kind of suggestion
            // (or the bypass flag is set). Otherwise the method falls through to the plain result
            // at the end.
            if (SuggestUnitLoadWhenApplicable || SuggestRouteWhenApplicable || SuggestTerminalWhenApplicable || dummyBypassSuggestUnitLoad)
            {
                // A requested delivery time is reported only for parcels not yet stored. A stored
                // parcel with a time set yields false and null.
                if (respJson.requestedDeliveryDT != null && !respJson.wasStored)
                {
                    requestedDeliveryDT = true;
                    requestedDeliveryDT_val = respJson.requestedDeliveryDT;
                }
                // The response is kept on the instance because the later dialog, create and attach
                // steps read Json and Resp rather than taking them as parameters.
                Resp = resp;
                Json = respJson;
                bool type11 = Json.createDeliveryPlaceSpecificUnitLoad ?? false;
                // True only when the package type code is one of the two listed values. A missing
                // packageType makes both comparisons false.
                bool typecode = respJson.packageType?.typeCode == "10" || respJson.packageType?.typeCode == "11" ? true : false;
                bool foundParcel = respJson.foundParcel;

                // For other package types no suggestion is made. A found parcel marks
                // SuggestUnitLoadForPkgOrUnknown; otherwise the property keeps whatever value it
                // had. The fifth element carries !foundParcel.
                if (!typecode)
                {
                    if (foundParcel)
                        SuggestUnitLoadForPkgOrUnknown = true;

                    return (
                        false,
                        false,
                        false,
                        false,
                        !foundParcel,
                        requestedDeliveryDT,
                        requestedDeliveryDT_val,
                        new ValueTuple<List<AdditionalService>>(pkg?.AdditionalServices?.ToList())
                    );
                }

                // A null expectedParcels list makes both checks false. For example, 20 expected
                // parcels against the default limit of 18 gives true for the first check.
                bool greaterThanExpectedParcelsLimit = respJson.expectedParcels != null ? respJson.expectedParcels.Count >= SuggestUnitLoadLimit : false;
                bool hasExpectedParcels_w_UnitLoadIDent = respJson.expectedParcels != null ? respJson.expectedParcels.Any(ex => ex.unitLoadIdent != null) : false;
                bool alreadyHasSuitableUnitLoads = (SuggestRouteWhenApplicable || SuggestTerminalWhenApplicable || dummyBypassSuggestUnitLoad) && respJson.suitableUnitLoads != null && respJson.suitableUnitLoads.Count > 0;
                // All five conditions must hold. Type 11 flag true, new unit load suggestion on,
                // 20 expected parcels, parcel found and no expected parcel already carrying a
                // unitLoadIdent gives true; one expected parcel with an ident makes it false.
                bool canSuggestUnitLoad = type11 && SuggestUnitLoadWhenApplicable && greaterThanExpectedParcelsLimit && foundParcel && !hasExpectedParcels_w_UnitLoadIDent;
                bool configurationCorrectForPkgOrUnknown = typecode || !foundParcel;

                // typecode is true at this point, so the result depends only on there being no
                // usable suggested unit loads and on the route or terminal setting being on.
                SuggestUnitLoadForPkgOrUnknown = configurationCorrectForPkgOrUnknown && !alreadyHasSuitableUnitLoads && (SuggestRouteWhenApplicable || SuggestTerminalWhenApplicable);

                return (
                    SuggestUnitLoadWhenApplicable,
                    canSuggestUnitLoad, 
                    foundParcel,
                    alreadyHasSuitableUnitLoads, 
                    SuggestUnitLoadForPkgOrUnknown, 
                    requestedDeliveryDT, 
                    requestedDeliveryDT_val,
                    new ValueTuple<List<AdditionalService>>(pkg?.AdditionalServices?.ToList())
                );
            }

            // Reached only when all suggestion flags are off, so the first element returned is
            // false here.
            if (respJson.requestedDeliveryDT != null && !respJson.wasStored)
            {
                requestedDeliveryDT = true;
                requestedDeliveryDT_val = respJson.requestedDeliveryDT;
            }
            return (
                        SuggestUnitLoadWhenApplicable, 
                        false,
                        false,
                        false, 
                        false, 
                        requestedDeliveryDT,
                        requestedDeliveryDT_val,
                        new ValueTuple<List<AdditionalService>>(pkg?.AdditionalServices?.ToList())
                    );
        }

        /// <summary>
        /// Shows the parcel's planned route and delivery terminal in the scanner title. It returns
        /// whether package info was found, the requested delivery time if one applies, and the
        /// first package's additional services.
        /// </summary>
        internal async Task<(bool SuggestDelivDateTxt, bool RequestedDeliveryDT, string RequestedDeliveryDT_val, 
                             List<AdditionalService> Services)> AdditionalServicesForScanReceivedPackageWithPkgInfo_Handling(string barCode)
        {
            bool wasStored = false;
            ResponseModelPackageStatus pkgInfoResp = null;
            bool requestedDeliveryDT = false;
            string requestedDeliveryDT_val = null;

            (pkgInfoResp, BarcodeInfo barcodeInfo) = await BarcodeInfoMngr.Instance.FetchAndConvert2Info(barCode);

            // Package info being converted successfully is what counts as stored here, and only
            // then is the parcel queried for a requested delivery time.
            if (barcodeInfo != null)
                wasStored = true;


            // Null-conditional lookups let missing route or terminal data print as empty text
            // instead of failing.
            string titleTxt = barCode + "\n\n" +
                              $"{barcodeInfo?.PlannedDelivRoute?.Name}:\n" +
                              $"  {barcodeInfo?.PlannedDelivRoute?.Value}" + "\n\n" +
                              $"{barcodeInfo?.DeliveryTerminalName?.Name}:\n" +
                              $"  {barcodeInfo?.DeliveryTerminalName?.Value}";

            SetInputTexts("Kollin tiedot", titleTxt);

            if (wasStored)
            {
                (HttpStatusCode statusCode, ResponseModelGetParcel respJsonGetParcel, HttpResponseMessage resp) = 
                    await BackendManager.GetParcel(barCode, Inputs.SelectedPlaceId);
                if (respJsonGetParcel.requestedDeliveryDT != null && !respJsonGetParcel.wasStored)
                {
                    requestedDeliveryDT = true;
                    requestedDeliveryDT_val = respJsonGetParcel.requestedDeliveryDT;
                }
            }

            return (wasStored, requestedDeliveryDT, requestedDeliveryDT_val, pkgInfoResp?.Packages?.FirstOrDefault()?.AdditionalServices?.ToList());
        }


        //
        // Call from AcceptActivity and other events
        // Trial show unit load (server checkers of parcel id and info if is able to calculate suitable unit load(s))
        //
        internal void DoSuggestUnitLoad(Android.App.Activity act, string barCode, Action<bool> continueAction)
        {
            // Reads the deliveryPlace of the Json stored by ShouldSuggestUnitLoad, so that method
            // must have completed its suggestion branch before this is called.
            string question = $"Lähetys toimituspaikkaan {Json.deliveryPlace?.name} " +
                              $"{Json.deliveryPlace?.streetaddress} " +
                              $"{Json.deliveryPlace?.postCode} " +
                              $"{Json.deliveryPlace?.branch}. Muodostetaanko kuljetusyksikkö?";

            (TrmAct as Android.App.Activity).RunOnUiThread(() =>
            {
                YesNoDialog dlg = new YesNoDialog(
                                        "",
                                        question,
                                        (s, ea) =>
                                        {
                                            continueAction(true);
                                        },
                                        (s, ea) =>
                                        {
                                            continueAction(false);
                                        },
                                        TrmAct as Android.App.Activity
                                     );
                dlg.Show();
            });
        }

        /// <summary>
        /// Passes the stored parcel response, code and continuation through static properties on
        /// the dialog fragment before showing it, so they must be set before ShowFragmentOnTarget.
        /// </summary>
        internal void CreateUnitLoad(string barCode, Action continueAction)
        {
            Fragments.CreatePlatformDialogFragment fragment = new Fragments.CreatePlatformDialogFragment();

            Fragments.CreatePlatformDialogFragment.Json = Json;
            Fragments.CreatePlatformDialogFragment.Resp = Resp;
            Fragments.CreatePlatformDialogFragment.BarCode = BarCode;
            Fragments.CreatePlatformDialogFragment.ContinueAction = continueAction;

            TrmAct.ShowFragmentOnTarget(Resource.Id.unit_load_suggest,
                                        fragment,
                                        "CreatePlatformDialogFragment");
        }

        /// <summary>
        /// Enters attach mode for the given parcel. The next unit load code passed to Attach is
        /// linked to BarcodeToAttach.
        /// </summary>
        internal void SuggestUnitLoadAttaching(SemaphoreSlim semaphoreSlim, TerminalActivity terminalActivity, string barCode, bool routeSpecific = true)
        {
            BarcodeToAttach = barCode;

            StringBuilder builder = new StringBuilder();
            string s1 = DescribeDestinationPlace(Json);
            builder.AppendLine(s1);
            builder.AppendLine();
            // Only the first suitable unit load is described, even when the response lists
            // several.
            if (Json?.suitableUnitLoads != null)
            {
                string ulTxt = 
                    BuildUnitLoadTxt(
                        Json?.suitableUnitLoads?.FirstOrDefault());

                builder.AppendLine(ulTxt);
                builder.AppendLine();
            }

            string infoTxt = builder.ToString();
            string titleText = "Skannaa kuljetusyksikön koodi kiinnittääksesi kolli kuljetusyksikköön";
            SetInputTexts(titleText, infoTxt);

            UnitLoadAttachModeOn = true;
            // Release only when the count is below 1, so the release never raises the count above
            // what the loop is waiting for.
            if (semaphoreSlim.CurrentCount < 1)
                semaphoreSlim.Release(); // get back to scanning loop
        }

        /// <summary>
        /// Saves the title that ScanningManager replaced, so RestoreViews can put it back after
        /// attach mode ends.
        /// </summary>
        public void SetInputTexts(string titleText, string infoTxt)
        {
            (string previousTitleText, TerminalActivity.ColorTitle previousColourTitleText) = 
                ScanningManager.SetInputTexts(titleText, infoTxt, true);
            PreviousTitleText = previousTitleText;
            PreviousColourTitleText = previousColourTitleText;
        }

        private bool MobVisInUse()
        {
            return false;
        }

        private bool Cam2MLKitInUse()
        {
            return true;
        }

        /// <summary>
        /// Each early return and each failed or declined path releases the semaphore, so the
        /// scanning loop never stays blocked after an attach attempt.
        /// </summary>
        internal async Task Attach(string unitloadBarCode, SemaphoreSlim semaphoreSlim)
        {
            // Scanning the parcel's own code again is treated as no action.
            if (BarcodeToAttach == unitloadBarCode)
            {
                if (semaphoreSlim.CurrentCount < 1)
                    semaphoreSlim.Release();
                return; // no change
            }

            // Codes without this prefix are rejected as unit load codes. The semaphore is released
            // only after the user dismisses the error.
            if (!unitloadBarCode.StartsWith("LPKY"))
            {
                TrmAct.ShowErrorNContinue("Skannattu koodi ei ole kuljetusyksikön koodi", unitloadBarCode, 
                                            TerminalActivity.ScanSequence.None,
                                             () =>
                                             {
                                                 if (semaphoreSlim.CurrentCount < 1)
                                                     semaphoreSlim.Release();
                                             },
                                             Resource.String.yes);
                return;
            }

            if (CheckMatchesSuggestions(unitloadBarCode))
            {
                await DoAttachAsync(unitloadBarCode, semaphoreSlim);
                SuggestUnitLoadForPkgOrUnknown = false;
            }
            else
            {
                // ConfigureAwait(false) lets the code after the await run off the UI thread.
                // DoAttachAsync therefore moves its final UI work back with RunOnUiThread.
                bool result = await AsyncYesNoDialog.ShowAsync(TrmAct, "", 
                                                               "Skannattu kuljetusyksikkö ei täsmää ehdotettuun. Haluatko silti suorittaa kiinnityksen?", Resource.String.yes).ConfigureAwait(false);

                if (result)
                {
                    await DoAttachAsync(unitloadBarCode, semaphoreSlim);
                }
                else
                {
                    if (semaphoreSlim.CurrentCount < 1)
                        semaphoreSlim.Release();
                }
            }

        }

        /// <summary>
        /// A ResultType equal to its default value is treated as success; any other value plays the
        /// higher beep and shows the failure message. Either way, scanning resumes on the UI
        /// thread.
        /// </summary>
        private async Task DoAttachAsync(string unitLoadBarCode, SemaphoreSlim semaphoreSlim)
        {
            var attachResult = await TerminalManager.Instance().AttachParcelAsync(BarcodeToAttach, unitLoadBarCode);

            if (attachResult.ResultType == default)
            {
                Utils.PlayBeep(Utils.BeepType.Freq500, true);
                string txt = TrmAct.GetString(Resource.String.kollin_yksikk_n_kiinnitys_onnistui);
                TrmAct.ShowScannerMessage(txt,
                                          ScanningManager.InfoMessageType.Success);
                Utils.ShowNonCrashingToast(TrmAct, txt);
            }
            else
            {
                Utils.PlayBeep(Utils.BeepType.Freq1000, true);
                string txt = TrmAct.GetString(Resource.String.kollin_yksikk_n_kiinnitys_ep_onnistui);
                TrmAct.ShowScannerMessage(txt,
                                          ScanningManager.InfoMessageType.Error);
                Utils.ShowNonCrashingToast(TrmAct, txt);
            }
            (TrmAct as Android.App.Activity).RunOnUiThread(() => ContinueScanning(semaphoreSlim));
        }

        /// <summary>
        /// Any unit load is accepted when the parcel was marked for the package or unknown case, or
        /// when the backend returned no suggestion list. Otherwise the code must equal one
        /// suggested unitLoadIdent.
        /// </summary>
        private bool CheckMatchesSuggestions(string unitLoadBarCode)
        {
            if (SuggestUnitLoadForPkgOrUnknown)
                return true;

            if (Json.suitableUnitLoads == null)
                return true;

            return Json.suitableUnitLoads.Any(ul => ul.unitLoadIdent == unitLoadBarCode);
        }

        /// <summary>
        /// Ends attach mode and restores the scanner title before releasing the semaphore, so the
        /// next scan is handled as an ordinary scan.
        /// </summary>
        private void ContinueScanning(SemaphoreSlim semaphoreSlim, bool clearBarcodes = false)
        {
            RestoreViews();

            if (clearBarcodes)
                TrmAct.BarCodesClear();

            UnitLoadAttachModeOn = false;
            if (semaphoreSlim.CurrentCount < 1)
                semaphoreSlim.Release();
        }

        /// <summary>
        /// With a hardware scanner, the saved colour title takes precedence over the plain saved
        /// title. Each is cleared once used, so a second call falls back to the default prompt.
        /// </summary>
        internal void RestoreViews()
        {
            if (TrmAct.HwScannerAvailable)
            {
                if (PreviousColourTitleText != null)
                {
                    TrmAct.HwScannerFragment.SetTitleText(PreviousColourTitleText);
                    PreviousColourTitleText = null;
                }
                else if (PreviousTitleText != null)
                {
                    TrmAct.HwScannerFragment.SetTitleText(PreviousTitleText);
                    PreviousTitleText = null;
                }
                else
                {
                    TrmAct.HwScannerFragment.SetTitleText("Lue kollilappu");
                }
            }
            else if (Cam2MLKitInUse())
            {
                MLKit.MLKitScannFragment frag = MLKit.MLKitScannFragment.Current;
                TextView mData = frag.mData;
                TextView mTitle = frag.mTitle;
                mTitle.Text = "Lue kollilappu";
                mData.Text = "";

                mData.Visibility = ViewStates.Gone;
                mTitle.Visibility = ViewStates.Visible;
                frag.OverrideTitleHide = true;
            }
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so the delivery terminal wins over the constant
        /// route, which wins over the delivery place. A unit load with both a route and a terminal
        /// shows the terminal name.
        /// </summary>
        private static string BuildUnitLoadTxt(UnitLoad ul)
        {
            string destinInfo = "";
            if (ul?.deliveryPlace != null)
                destinInfo = ul?.deliveryPlace?.name;
            if (ul?.constantRoute != null)
                destinInfo = ul?.constantRoute?.name;
            if (ul?.deliveryTerminal != null)
                destinInfo = ul?.deliveryTerminal?.name;

            string res = $"Sopiva kuljetusyksikkö\n" +
                        $"{ul?.unitLoadIdent}\n" +
                        $"{ul?.packageType?.name}\n" +
                        $"{destinInfo}";

            return res;
        }

        /// <summary>
        /// Returns true when a pending attach was cancelled, meaning the cancel was handled here;
        /// returns false when attach mode was not on or no handler exists.
        /// </summary>
        public static bool HandleUnitLoadSuggestionCancel(TerminalActivity terminalActivity)
        {
            if (terminalActivity.UnitLoadSuggestionHandler != null && terminalActivity.UnitLoadSuggestionHandler.UnitLoadAttachModeOn)
            {
                terminalActivity.UnitLoadSuggestionHandler.UnitLoadAttachModeOn = false;
                terminalActivity.UnitLoadSuggestionHandler.RestoreViews();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns text only when both the constant route name and its first terminal name are
        /// present. Any missing piece, or a null response, gives an empty string.
        /// </summary>
        internal static string DescribeDestinationPlace(ResponseModelGetParcel json)
        {
            if (json != null)
            {
                if (json.constantRoute?.name != null && json != null)
                {
                    if (json.constantRoute?.firstTerminal?.name != null)
                    {
                        return $"Kollin suunniteltu jakelureitti {json?.constantRoute?.name} ja jakeluterminaali {json?.constantRoute?.firstTerminal?.name}";
                    }
                }
            }
            return "";
        }
    }
}
