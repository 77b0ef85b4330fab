/*
 * Records a free exception against one or more barcodes that are typed or scanned. These barcodes
 * do not come from a planned visit. OnCreate seeds placeholder visit data and starts loading the
 * terminal list in the background. OnCreateView wires the radio buttons, which switch between the
 * parcel and route-visit exception lists, and the barcode field, terminal spinner and delivery
 * wizard button. Scanned codes pass through BarCodeScanned and HandleFreeExceptionScanAsync into
 * Barcodes, and typed codes are parsed by CheckBarCodes. Done runs CheckInputs and then
 * SendFreeException, which builds the request from Barcodes, the selected terminal, the static
 * SignList and the wizard result, and calls ClearDatas after a successful send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Android.App;
using Fragment = AndroidX.Fragment.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using CalvaTo.Adapters;
using CalvaTo.Managers;
using CalvaTo.NLog;
using CalvaTo.utils;

namespace CalvaTo.Fragments;

public class FreeExceptionFragment : ExceptionFragmentBase, IScannResultUser, IExceptionDataUser
{
    private AppCompatLogger applogger = new AppCompatLogger();
    /// <summary>
    /// Set in OnCreateView and read by the static ClearDatas; it stays null until a view has been
    /// created, in which case ClearDatas only resets SignList.
    /// </summary>
    public static FreeExceptionFragment Current = null;
    protected EditText editTextBarcode;
    protected EditText editTextAdditionalInfo;
    /// <summary>
    /// Static, so every instance shares one list. Once loaded, index 0 holds a header entry with Id
    /// 0, which HasSelectedExceptionRequiredInput treats as no terminal chosen.
    /// </summary>
    protected static List<JsonPlace> terminals = null;
    protected Spinner spinnerTerminals;
    /// <summary>
    /// Passed to ScanningManager.StartScan and true only while the active activity is a
    /// TerminalActivity.
    /// </summary>
    public static bool TerminalUsage => Utils.GetActiveActivity() is TerminalActivity;
    public RadioButton ForPackage { get; set; }
    public RadioButton ForUnitload { get; set; }
    protected Button deliveryPlaceAndMethod;
    protected TerminalsAdapter terminalsArrayAdapter = null;
    protected Button buttonStartScanning;
    /// <summary>
    /// Index into terminals, restored by RefreshTerminalSpinner and reset to the header (0) by
    /// ClearSpecificExceptionData whenever the exception selection changes.
    /// </summary>
    protected int selectedTerminalPosition = 0;
    private ProgressBar progressBar;
    private List<JsonVisit> visits = new List<JsonVisit>();
    private Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsAndPackages = new Dictionary<JsonVisit, List<JsonPlannedPackage>>();
    /// <summary>
    /// Barcodes whose confirmation dialog is still open; scanning restarts only when this list
    /// becomes empty again.
    /// </summary>
    private List<string> mBarcodesQuestionsList = new List<string>();
    /// <summary>
    /// Text length captured in BeforeTextChanged and compared in AfterTextChanged to detect bulk
    /// insertions.
    /// </summary>
    private int barcodeTxtLenBeforeChange = 0;
    private Toast invalidBarCodeTypeToast = null;
    private UnitsScanFragment.ScanMode _scanMode;
    public ScannResultManager mScanResHndlr;

    public override void OnStart()
    {
        base.OnStart();
    }
 
    /// <summary>
    /// Static reset used after a successful send: it gives SignList a new empty list and, when a
    /// fragment is current, empties its barcodes, images and both text fields. It also unlocks the
    /// exception spinner that a captured signature locked.
    /// </summary>
    public static void ClearDatas()
    {
        SignList = new List<(string, string, string, string)>();
        if (Current != null)
        {
            if (Current.Barcodes != null)
            {
                Current.Barcodes.Clear();
            }

            if (Current.CapturedImages != null)
            {
                Current.CapturedImages.Clear();
            }

            Current.editTextBarcode.Text = "";
            Current.editTextAdditionalInfo.Text = "";
            Current.EnableExceptionsSpinner();
        }
    }

    /// <summary>
    /// The setter passes the incoming dictionary through DuplicateCleaner.CleanDuplicates before
    /// storing it; the field initializer and OnCreate write the field directly and skip that
    /// cleaning.
    /// </summary>
    public Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages
    {
        get { return visitsAndPackages; }
        set
        {
            value = DuplicateCleaner.CleanDuplicates(value);
            visitsAndPackages = value;
        }
    }

    public WizardFragment.FreeScannVisitMngr DeliveryPlaceAndMethodResult { get; private set; }

    /// <summary>
    /// Resets exception-specific state first, so the terminal position returns to the header on
    /// every selection. If mSelectionReset is set, the spinner is forced back to 0 and the flag is
    /// cleared, while the selected exception is still taken from this event's position.
    /// </summary>
    protected override void ExceptionsSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
    {
        ClearSpecificExceptionData();

        if (mSelectionReset != false)
        {
            mExceptionsSpinner.SetSelection(0);
            mSelectionReset = false;
        }

        // For example, choosing position 2 makes mExceptions[2] the active exception and shows its
        // Intro, or an empty string when Intro is null.
        mSelectedSubException = mExceptions.ElementAt(e.Position);

        if (mExceptionIntroTextView != null)
        {
            if (mSelectedSubException.Intro != null)
            {
                mExceptionIntroTextView.Text = mSelectedSubException.Intro;
            }
            else
            {
                mExceptionIntroTextView.Text = "";
            }
        }
    }

    /// <summary>
    /// The placeholder visit and package are in place before base.OnCreate runs. GetTerminalsAsync
    /// is started without awaiting, so the terminal list can arrive after the view exists; OnResume
    /// rebinds the spinner when it is already loaded.
    /// </summary>
    public override void OnCreate(Bundle savedInstanceState)
    {
        List<JsonPlannedPackage> packages = new List<JsonPlannedPackage>();
        packages.Add(new JsonPlannedPackage());
        visitsAndPackages.Add(new JsonVisit(), packages);
        Visit = new JsonVisit();

        GetTerminalsAsync();

        mExceptionContext = ExceptionContext.FOR_PARCEL;
        BarcodeToFileHashMap = new Dictionary<string, int>();
        base.OnCreate(savedInstanceState);
    }

    /// <summary>
    /// Reads the "success" entry and casts it to ResponseModelGetPlaces. A missing key, a failed
    /// cast or a request error is caught and logged, and terminals keeps its previous value, which
    /// is null on first use.
    /// </summary>
    private async void GetTerminalsAsync()
    {
        try
        {
            ExceptionPlacesRequest request = new ExceptionPlacesRequest();
            Dictionary<string, object> responses = await request.RequestExceptionPlaces();
            var successResponse = (ResponseModelGetPlaces)responses["success"];
            terminals = successResponse.Places;

            // The Id 0 header at index 0 means spinner position 0 represents no terminal selected.
            JsonPlace placeHeader = new JsonPlace();
            placeHeader.Id = 0;
            placeHeader.Name = "Valitse terminaali";
            terminals.Insert(0, placeHeader);
            RefreshTerminalSpinner();
        }
        catch (Exception e)
        {
            Utils.Log(e);
        }
    }

    /// <summary>
    /// Sets Current, builds a fresh ScannResultManager and adds ExceptionsSpinner_ItemSelected2 as
    /// an extra ItemSelected handler. That handler controls the visibility of the terminal spinner
    /// and the delivery button, both of which start hidden here.
    /// </summary>
    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        Current = this;
        View view = inflater.Inflate(Resource.Layout.fragment_free_exception, container, false);
        InitScanning();

        Spinner exceptSpinner = view.FindViewById<Spinner>(Resource.Id.spinnerExceptions);
        exceptSpinner.ItemSelected += ExceptionsSpinner_ItemSelected2;

        // An existing signature locks the exception choice so it cannot change after signing;
        // OnViewStateRestored repeats this check.
        if (autographDataAsBase64String != null)
        {
            DisableExceptionsSpinner();
        }

        ForPackage = view.FindViewById<RadioButton>(Resource.Id.ForPackage);
        ForUnitload = view.FindViewById<RadioButton>(Resource.Id.ForUnitload);
        // The package option starts checked to match the FOR_PARCEL context set in OnCreate.
        ForPackage.Checked = true;
        ForPackage.Click += Radio_Click;
        ForUnitload.Click += Radio_Click;

        editTextBarcode = view.FindViewById<EditText>(Resource.Id.editTextBarcode);
        editTextAdditionalInfo = view.FindViewById<EditText>(Resource.Id.editTextAdditionalInfo);
        spinnerTerminals = view.FindViewById<Spinner>(Resource.Id.spinnerTerminals);

        spinnerTerminals.Visibility = ViewStates.Gone;
        deliveryPlaceAndMethod = view.FindViewById<Button>(Resource.Id.deliveryPlaceAndMethod);
        deliveryPlaceAndMethod.Visibility = ViewStates.Gone;
        deliveryPlaceAndMethod.Click += DeliveryPlaceAndMethod_Click;
        buttonStartScanning = view.FindViewById<Button>(Resource.Id.buttonStartScanning);
        buttonStartScanning.Click += (s, e) => { ButtonStartScanning_Click(s, e); };
        progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
        progressBar.Visibility = ViewStates.Gone;
        // TryGetPreviousExceptionInfo returns (false, null) for any code here, so the adapter
        // receives no previous-exception information.
        InitExceptionComponents(view, code => TryGetPreviousExceptionInfo(null).Item1, mExceptionContext);
        // This override ignores the comparison and selects the first entry.
        SetPreviousException(e => true);

        editTextBarcode.BeforeTextChanged += EditTextBarcode_BeforeTextChanged;
        editTextBarcode.AfterTextChanged += EditTextBarcode_AfterTextChanged;
        return view;
    }

    /// <summary>
    /// Treats growth of more than 3 characters in one change as a pasted or scanner-inserted code
    /// and appends a ", " separator. Example: 10 characters before and 22 after gives 12 &gt; 3, so
    /// the separator is added. The resulting re-entry grows by 2, so the separator is not added
    /// again, and typing one character grows by 1, which adds nothing.
    /// </summary>
    private void EditTextBarcode_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
    {
        if ((editTextBarcode.Text?.Length ?? 0) - barcodeTxtLenBeforeChange > 3)
        {
            editTextBarcode.Text += ", ";
            // Moves the cursor past the new separator so the next code is appended at the end.
            editTextBarcode.SetSelection(editTextBarcode.Text?.Length ?? 0);
        }
    }

    private void EditTextBarcode_BeforeTextChanged(object sender, Android.Text.TextChangedEventArgs e)
    {
        barcodeTxtLenBeforeChange = editTextBarcode.Text?.Length ?? 0;
    }

    /// <summary>
    /// Passes the current result into the wizard so earlier choices can be reused; the callback
    /// then replaces DeliveryPlaceAndMethodResult.
    /// </summary>
    private void DeliveryPlaceAndMethod_Click(object sender, EventArgs e)
    {
        WizardFragment.OpenWizardForFreeException(HandleDeliveryPlaceAndMethodResult, DeliveryPlaceAndMethodResult);
    }

    private void HandleDeliveryPlaceAndMethodResult(WizardFragment.FreeScannVisitMngr mngr)
    {
        DeliveryPlaceAndMethodResult = mngr;
    }

    protected override void SetPreviousException(Func<JsonException, bool> comparison)
    {
        mExceptionsSpinner.SetSelection(0);
        if (mExceptions.Count > 0)
        {
            mSelectedSubException = mExceptions[0];
        }
    }

    /// <summary>
    /// Package selects FOR_PARCEL and unit load selects FOR_ROUTE_VISIT. The exception list is
    /// reloaded for that context and a new adapter is attached, so the spinner shows the new list.
    /// </summary>
    private void Radio_Click(object sender, EventArgs e)
    {
        if (ForPackage.Checked)
        {
            mExceptionContext = ExceptionContext.FOR_PARCEL;
            mExceptions = Utils.GetExceptions(mExceptionContext);
        }
        else if (ForUnitload.Checked)
        {
            mExceptionContext = ExceptionContext.FOR_ROUTE_VISIT;
            mExceptions = Utils.GetExceptions(mExceptionContext);
        }
        mArrayAdapter = new ExceptionsAdapter(Activity, mExceptions,
            code => { return TryGetPreviousExceptionInfo(null).Item1; });
        mExceptionsSpinner.Adapter = mArrayAdapter;
    }

    private void CheckIfTextChangeAllowed()
    {
        if (mSelectedSubException.Code.Equals("0000"))
        {
            if (editTextBarcode.Text != "")
            {
                SimpleAlertDialog("Valitse poikkeama ensin.");
                editTextBarcode.Text = "";
            }
        }
    }

    private void CheckIfEditTextToBeUsedNow(View.FocusChangeEventArgs e)
    {
        if (e.HasFocus)
        {
            if (mSelectedSubException.Code.Equals("0000"))
            {
                SimpleAlertDialog("Valitse poikkeama ensin.");
            }
        }
    }

    /// <summary>
    /// Does nothing until terminals is loaded. Rebuilding the adapter re-applies
    /// selectedTerminalPosition, so a chosen terminal survives adapter recreation in OnResume;
    /// errors are logged, not thrown.
    /// </summary>
    private void RefreshTerminalSpinner()
    {
        if (terminals == null)
        {
            return;
        }

        try
        {
            Activity activity = Utils.GetActiveActivity();
            terminalsArrayAdapter = new TerminalsAdapter(activity, terminals);
            spinnerTerminals.Adapter = terminalsArrayAdapter;
            spinnerTerminals.SetSelection(selectedTerminalPosition);
            spinnerTerminals.ItemSelected += SpinnerTerminals_ItemSelected;
        }
        catch (Exception e)
        {
            Utils.Log(e);
        }
    }

    /// <summary>
    /// Returns early while terminals is null, so before the list loads neither the terminal spinner
    /// nor the delivery button changes visibility.
    /// </summary>
    protected void ExceptionsSpinner_ItemSelected2(object sender, AdapterView.ItemSelectedEventArgs e)
    {
        if (terminals == null)
        {
            return;
        }

        SubException selectedException = mExceptions[e.Position];

        if (selectedException.RequiresTerminal)
        {
            spinnerTerminals.Visibility = ViewStates.Visible;
        }
        else
        {
            spinnerTerminals.Visibility = ViewStates.Gone;
        }

        // Code "2009" or either spelling of this title shows the delivery wizard button. Any other
        // exception clears the wizard result, so old delivery data is not sent with it.
        if (selectedException.Code == "2009" || selectedException.Title == "Kolli toimitettu mutta ei voitu lukea" ||
            selectedException.Title == "Kolli toimitettu, mutta ei voitu lukea")
        {
            deliveryPlaceAndMethod.Visibility = ViewStates.Visible;
        }
        else
        {
            DeliveryPlaceAndMethodResult = null;
            deliveryPlaceAndMethod.Visibility = ViewStates.Gone;
        }
    }

    protected void SpinnerTerminals_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
    {
        selectedTerminalPosition = e.Position;
    }

    /// <summary>
    /// Rebuilds Barcodes as a new EFBList carrying the four extend callbacks and drops blank
    /// entries. It writes the codes back into the field joined with ", ", so codes collected while
    /// the fragment was paused, such as during scanning, appear in the text.
    /// </summary>
    public override void OnResume()
    {
        base.OnResume();

        if (terminals != null)
        {
            RefreshTerminalSpinner();
        }

        if (Barcodes != null && Barcodes.Count > 0)
        {
            List<string> barcodes = Barcodes.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            Barcodes = new IExceptionDataUser.EFBList<string>(
                CapturedBarcodeAddExtend,
                CapturedBarcodeAddRangeExtend,
                CapturedBarcodeRemoveExtend,
                CapturedBarcodeClearExtend);
            Barcodes.AddRange(barcodes);
            editTextBarcode.Text = string.Join(", ", Barcodes);
        }
    }

    protected override async Task ButtonDone_ClickAsync(object sender, EventArgs e)
    {
        // Done is disabled at once and re-enabled by EnableDoneBtnWithDelay, which blocks repeated
        // taps; a failed validation returns without sending.
        mButtonDone.Enabled = false;
        EnableDoneBtnWithDelay();

        if (!CheckInputs())
        {
            return;
        }

        // An exception that needs no terminal is sent without one if the terminal list has not
        // loaded.
        await SendFreeException(
            Barcodes,
            mSelectedSubException,
            editTextAdditionalInfo.Text,
            CapturedImages,
            terminals?[selectedTerminalPosition],
            nameClarification,
            contentType,
            autographDataAsBase64String,
            SelectedRouteIdent);
    }

    /// <summary>
    /// Checks run in order: delivery data (only when its button is visible), then barcode parsing
    /// (which rewrites Barcodes from the text), then a non-empty list, then a real exception rather
    /// than the "0000" placeholder, then the exception's own requirements. The first failure shows
    /// an alert and returns false.
    /// </summary>
    public bool CheckInputs()
    {
        if (deliveryPlaceAndMethod.Visibility == ViewStates.Visible)
        {
            (bool success, bool? sigExist) = CheckDeliveryPlaceAndTypeGiven();
            if (!success)
            {
                SimpleAlertDialog("Tätä poikkeamaa ei voi lähettää ellei toimitustapaa ja/tai jättöpaikkaa ole syötetty");
                return false;
            }

            if (sigExist == false)
            {
                SimpleAlertDialog("Toimitustavan vaatimaa allekirjoitusta ei löydy");
                return false;
            }
        }

        if (!CheckBarCodes())
        {
            return false;
        }

        if (Barcodes == null || Barcodes.Count == 0)
        {
            SimpleAlertDialog("Syötä kollikoodi.");
            return false;
        }

        if (mSelectedSubException == null || mSelectedSubException.Code.Equals("0000"))
        {
            SimpleAlertDialog("Valitse poikkeama.");
            return false;
        }

        return HasSelectedExceptionRequiredInput();
    }

    /// <summary>
    /// Returns (success, signature present). Example traces: no wizard result gives (false, null);
    /// a type needing placement without a place gives (false, null); a type needing a signature
    /// without one gives (true, false), and with one gives (true, true); anything else gives (true,
    /// null).
    /// </summary>
    private (bool, bool?) CheckDeliveryPlaceAndTypeGiven()
    {
        if (DeliveryPlaceAndMethodResult == null)
        {
            return (false, null);
        }

        if (DeliveryPlaceAndMethodResult.UnloadDeliveryTypeObj == null)
        {
            return (false, null);
        }

        if (DeliveryPlaceAndMethodResult.UnloadDeliveryTypeObj.needPlacement &&
            DeliveryPlaceAndMethodResult.UnloadDeliveryPlaceTypeObj == null)
        {
            return (false, null);
        }

        if (DeliveryPlaceAndMethodResult.UnloadDeliveryTypeObj.needSignature)
        {
            if (DeliveryPlaceAndMethodResult.GetSignature() == null)
            {
                return (true, false);
            }

            return (true, true);
        }

        return (true, null);
    }

    protected bool HasSelectedExceptionRequiredInput()
    {
        // Position 0 is the Id 0 header, so an exception that needs a terminal fails until a real
        // terminal is picked.
        if (mSelectedSubException.RequiresTerminal && terminals[selectedTerminalPosition].Id == 0)
        {
            SimpleAlertDialog("Valitse terminaali.");
            return false;
        }

        if (mSelectedSubException.RequiresFreeText && editTextAdditionalInfo.Text == "")
        {
            SimpleAlertDialog("Kirjoita vapaa teksti.");
            return false;
        }

        if (mSelectedSubException.RequiresPhoto)
        {
            // Example: 3 barcodes and 2 captured images mean an image is missing, and the dialog
            // is shown unless OldImgSet is true.
            bool missingImages = Barcodes.Count > (CapturedImages?.Count ?? 0);
            if (missingImages && !OldImgSet)
            {
                AlertDialog.Builder ad = new AlertDialog.Builder(Activity);
                ad.SetCancelable(false);
                ad.SetMessage("Ota valokuva kollista.");
                // The OK action records the first code without a mapped image as
                // CurrentImageBarcode and starts image capture. The method still returns false, so
                // the user must press Done again after the photo.
                ad.SetPositiveButton(Activity.Resources.GetString(Resource.String.ButtonOk), (s, e) =>
                {
                    CurrentImageBarcode = GetFirstCodeMissingImg();
                    mExceptionManager.CaptureImage(Barcodes[0], 4);
                });
                ad.Show();
                return false;
            }
        }

        // A signature is demanded only when the exception both requires one and generates a
        // delivery acknowledgement.
        if (mSelectedSubException.RequiresSignature && mSelectedSubException.GeneratesDeliveryAcknowledgement)
        {
            if (autographDataAsBase64String == null)
            {
                AlertDialog.Builder ad = new AlertDialog.Builder(Activity);
                ad.SetCancelable(false);
                ad.SetMessage("Tarvitaan allekirjoitus.");
                ad.SetPositiveButton(Activity.Resources.GetString(Resource.String.ButtonOk), (s, e) =>
                {
                    // The last comma-separated entry in the field, trimmed, becomes the code the
                    // signature is tied to.
                    string str = editTextBarcode.Text.Split(',').LastOrDefault();
                    BarCodeForSignature = str.Trim();
                    mExceptionManager.OpenSignatureActivity(SignatureActivity.SignatureMode.FreeScannAndExep, Barcodes);
                });
                ad.Show();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds Barcodes from the text field by splitting on commas, dropping empty parts,
    /// trimming, removing duplicates and blanks, and then writes the normalized list back. Example:
    /// " A1 ,A1,, B2" becomes "A1, B2".
    /// </summary>
    private bool CheckBarCodes()
    {
        Barcodes.Clear();
        string[] barArr = editTextBarcode.Text.Split(",", StringSplitOptions.RemoveEmptyEntries);
        Barcodes.AddRange(barArr.Select(x => x.Trim()).Distinct().Where(x => !string.IsNullOrWhiteSpace(x)));

        editTextBarcode.Text = string.Join(", ", Barcodes.ToArray());
        // A unit-load exception takes exactly one code, and that code must start with "LPKY".
        if (ForUnitload.Checked)
        {
            if (Barcodes.Count != 1)
            {
                SimpleAlertDialog("Kuljetusyksikön vapaassa poikkeamassa täytyy olla vain yksi koodi.");
                return false;
            }

            if (!Barcodes.First().StartsWith("LPKY"))
            {
                SimpleAlertDialog("Kuljetusyksikön vapaassa poikkeamassa koodin täytyy alkaa \"LPKY\":llä.");
                return false;
            }
        }

        string failedBarcode = null;
        foreach (string barcode in Barcodes)
        {
            // Valid lengths are 6 to 35 inclusive. The first code out of range stops the loop and
            // is reported after it, while an "LPKY" code in package mode is reported immediately.
            if (barcode.Length is < 6 or > 35)
            {
                failedBarcode = barcode;
                break;
            }

            if (ForPackage.Checked)
            {
                if (barcode.StartsWith("LPKY"))
                {
                    SimpleAlertDialog($"Kollikoodi \"{barcode}\" on kuljetusyksikkö koodi, joka ei ole sallittu kirjattaessa vapaata poikkeamaa kollille. Ole hyvä ja poista koodi listauksesta.");
                    return false;
                }
            }
        }

        if (failedBarcode is not null)
        {
            SimpleAlertDialog($"Kollikoodi \"{failedBarcode}\" on virheellinen.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the first code, in Barcodes order, that has no entry in BarcodeToFileHashMap, or
    /// null when every code has one or the list is empty.
    /// </summary>
    private string GetFirstCodeMissingImg()
    {
        foreach (string barcode in Barcodes)
        {
            if (!BarcodeToFileHashMap.ContainsKey(barcode))
            {
                return barcode;
            }
        }

        return null;
    }

    /// <summary>
    /// The progress bar covers the request. The "success" entry decides the outcome: on success the
    /// form is left through TerminalActivity.ReturnToMainFragment or a back-stack pop, depending on
    /// the host; otherwise an alert asks the user to retry.
    /// </summary>
    public async Task SendFreeException(List<string> barcodes, SubException subException, string additionalInfo,
        List<Java.IO.File> capturedImages, JsonPlace selectedTerminal, string nameClarification, string contentType,
        string autographDataAsBase64String, string routeIdent)
    {
        progressBar.Visibility = ViewStates.Visible;
        Dictionary<string, object> successResponses =
            await SendFreeExceptionAsync(
                barcodes,
                subException,
                additionalInfo,
                capturedImages,
                selectedTerminal,
                nameClarification,
                contentType,
                autographDataAsBase64String,
                routeIdent);
        progressBar.Visibility = ViewStates.Gone;
        object response;
        if (successResponses.TryGetValue("success", out response))
        {
            Android.Widget.Toast.MakeText(Activity, "Tiedot lähetettiin", ToastLength.Long).Show();
            if (response is ExceptionResponse)
            {
                EnoughType enoughType = ((ExceptionResponse)response).Enough;
                // False when Enough or Instruction is null or the instruction is empty, so only a
                // non-empty server instruction is shown.
                if (enoughType?.Instruction?.Count() > 0)
                {
                    SimpleAlertDialog(enoughType.Instruction);
                }
            }
            if (GetActivity() is TerminalActivity)
            {
                SignList = null;
                ((TerminalActivity)Activity).ReturnToMainFragment();
            }
            else
            {
                SignList = null;
                FragmentManager.PopBackStack();
            }
            // The form is emptied only after a successful send; a failed one keeps it to retry.
            ClearDatas();
        }
        else
        {
            SimpleAlertDialog("Ei onnistunut. Yritä uudelleen.");
        }
    }

    /// <summary>
    /// Returns the terminal choice to the header whenever the exception changes.
    /// </summary>
    protected override void ClearSpecificExceptionData()
    {
        selectedTerminalPosition = 0;
    }

    /// <summary>
    /// Reports no previous exception for any code.
    /// </summary>
    protected override Tuple<bool, string> TryGetPreviousExceptionInfo(string code)
    {
        return new Tuple<bool, string>(false, null);
    }

    /// <summary>
    /// After the view state is restored, a captured signature locks the exception spinner again, as
    /// in OnCreateView.
    /// </summary>
    public override void OnViewStateRestored(Bundle savedInstanceState)
    {
        base.OnViewStateRestored(savedInstanceState);
        if (this.autographDataAsBase64String != null)
        {
            DisableExceptionsSpinner();
        }
    }

    /// <summary>
    /// Reports the SilentlyAdd scheme to callers that consult IScannResultUser.
    /// </summary>
    public IScannResultUser.UnplannedLoadPkgScheme GetUnplannedLoadScheme()
    {
        return IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd;
    }

    public void AddUnplannedPackage(string barcode)
    {
    }

    public UnitsScanFragment.ScanMode ScanMode
    {
        get { return _scanMode; }
        set { _scanMode = value; }
    }

    /// <summary>
    /// When set, GetActivity uses it instead of ScanningManager.LastActivity.
    /// </summary>
    public static System.Func<Activity> ActivityInUse { get; set; } = null;

    /// <summary>
    /// Static, so it is shared across instances. Each tuple is (barcode, signer name, content type,
    /// base64 signature), filled by SignatureAdded and SendFreeExceptionAsync. It is set to null
    /// after a successful send and replaced by an empty list in ClearDatas, which runs right after.
    /// </summary>
    public static List<(string, string, string, string)> SignList { get; set; }

    /// <summary>
    /// Runs on every view creation, so each view gets a new ScannResultManager bound to this
    /// fragment.
    /// </summary>
    private void InitScanning()
    {
        ScanMode = UnitsScanFragment.ScanMode.FreeException;
        mScanResHndlr = new ScannResultManager(this);
    }

    public Activity GetActivity()
    {
        if (ActivityInUse != null)
        {
            return ActivityInUse();
        }
        else
        {
            return ScanningManager.LastActivity;
        }
    }

    public void Refresh()
    {
    }

    public void EndScanning()
    {
    }

    public void MarkMobileVisionScanningAsFinishedFromCurrentThread()
    {
    }

    private void HandleMobileVisionScanResult(MobileVisionScanResultEventArgs args)
    {
        HandleScanResult(args.Barcode);
        mScanResHndlr.HandleScanResult(args.Barcode, args.Type, true, null, null);
    }

    private void HandleScanResult(string barCode)
    {
    }

    /// <summary>
    /// Goes through the click handler, so the field is re-read into Barcodes and the exception
    /// check runs before scanning resumes.
    /// </summary>
    public void ResumeScanning(bool? justResume = default)
    {
        ButtonStartScanning_Click(null, null, justResume);
    }

    /// <summary>
    /// Every scan result is handed to mScanResHndlr with its barcode type; a null justResume is
    /// passed as false.
    /// </summary>
    private void StartScanning(bool? justResume = default)
    {
        SetMode();
        ScanningManager.StartScan("Lue kollilappu", pair =>
        {
            HandleScanResult(pair.Item1);
            mScanResHndlr.HandleScanResult(pair.Item1, pair.Item2, true, null, null);
        }, TerminalUsage, true, null, justResume ?? false);
    }

    /// <summary>
    /// Refuses to scan while the "0000" placeholder is selected. Otherwise it stores the exception
    /// in SubExcept, which BarCodeScanned and HandleFreeExceptionScanAsync read later. Only
    /// Java.Lang.Exception is caught and logged here.
    /// </summary>
    private void ButtonStartScanning_Click(object sender, EventArgs e, bool? justResume = default)
    {
        UpdateBarcodes();
        Utils.HideSoftKeyboard(mButtonDone, Activity);
        if (mSelectedSubException.Code.Equals("0000"))
        {
            SimpleAlertDialog("Valitse poikkeama ensin.");
        }
        else
        {
            try
            {
                SubExcept = mSelectedSubException;
                StartScanning(justResume);
            }
            catch (Java.Lang.Exception exec)
            {
                applogger.Log(Level.ERROR, $"LoadCargoFragment.Scanning - StartScanning(): Exception: {(exec).ToString()}");
            }
        }
    }

    /// <summary>
    /// Creates the list with its extend callbacks on first use. It then copies the raw comma split
    /// without trimming or dropping empty parts, unlike CheckBarCodes: "A1, B2" yields "A1" and "
    /// B2", and an empty field yields one empty entry.
    /// </summary>
    private void UpdateBarcodes()
    {
        if (Barcodes == null)
        {
            Barcodes = new IExceptionDataUser.EFBList<string>(
                CapturedBarcodeAddExtend,
                CapturedBarcodeAddRangeExtend,
                CapturedBarcodeRemoveExtend,
                CapturedBarcodeClearExtend);
        }

        Barcodes.Clear();
        string[] barArr = editTextBarcode.Text.Split(",");
        Barcodes.AddRange(barArr);
    }

    private void SetMode()
    {
        // Switches the scan mode only when the active activity is the current, non-null
        // TerminalActivity.
        if (GetActivity() == TerminalActivity.Current && TerminalActivity.Current != null)
        {
            TerminalActivity.Current.ScanMode = TerminalActivity.EScanMode.FreeException;
        }
    }

    public void ShowFragment(AndroidX.Fragment.App.Fragment frag, string tag)
    {
        var transaction = FragmentManager.BeginTransaction();
        transaction.SetCustomAnimations(2130771997, 2130771998, 2130771996, 2130771999);
        // The target container depends on whether the host is a TerminalActivity; the transaction
        // joins the back stack so Back returns here.
        if (GetActivity() is TerminalActivity)
        {
            transaction.Replace(2131231399, frag, tag);
        }
        else
        {
            transaction.Replace(2131231300, frag, tag);
        }
        transaction.AddToBackStack(null);
        transaction.Commit();
    }

    public List<JsonVisit> RouteVisits { get; set; }

    public JsonVisit LoadVisit { get; set; }

    public JsonVisit UnloadVisit { get; set; }

    public string BarCodeForSignature { get; private set; }

    public string SelectedRouteIdent { get; internal set; }

    public void ScannAgainActions()
    {
    }

    public void InformUnknownPackageActions(string barcode)
    {
    }

    public void OnRouteOnPlaceActions(string barcode)
    {
    }

    public void OnRouteDifferentPlaceActions()
    {
    }

    /// <summary>
    /// Queues the code, stops scanning and asks for confirmation on the UI thread. Either button
    /// removes the code from the queue, but only the positive one adds it. Scanning restarts once
    /// the queue empties: with two codes pending, answering the first leaves one and does not
    /// restart, and answering the second restarts.
    /// </summary>
    public void BarCodeScanned(string barcode)
    {
        Activity act = GetActivity();
        mBarcodesQuestionsList.Add(barcode);
        ScanningManager.EndScanning(this, true);
        act.RunOnUiThread(() =>
        {
            AlertDialog.Builder ad = new AlertDialog.Builder(act);
            ad.SetCancelable(false);
            ad.SetMessage(string.Format(act.GetString(2131755135), SubExcept.Title, barcode));
            ad.SetPositiveButton(act.Resources.GetString(2131755442), async (s, e) =>
            {
                await HandleFreeExceptionScanAsync(barcode);
                mBarcodesQuestionsList.Remove(barcode);
                if (mBarcodesQuestionsList.Count == 0)
                {
                    StartScanning();
                }
            });
            ad.SetNegativeButton(act.Resources.GetString(2131755267), (s, e) =>
            {
                mBarcodesQuestionsList.Remove(barcode);
                if (mBarcodesQuestionsList.Count == 0)
                {
                    StartScanning();
                }
            });
            ad.Show();
        });
    }

    /// <summary>
    /// Codes already present are ignored. The method contains no await, so it finishes before the
    /// dialog callback removes the code from the queue.
    /// </summary>
    private async Task HandleFreeExceptionScanAsync(string barcode)
    {
        if (Barcodes == null)
        {
            Barcodes = new IExceptionDataUser.EFBList<string>(
                CapturedBarcodeAddExtend,
                CapturedBarcodeAddRangeExtend,
                CapturedBarcodeRemoveExtend,
                CapturedBarcodeClearExtend);
        }

        if (Barcodes.Contains(barcode))
        {
            return;
        }

        Barcodes.Add(barcode);
        Activity act = GetActivity();

        // The signature prompt is checked before the photo prompt and returns afterwards, so a
        // scan needing both shows only the signature prompt.
        if (SubExcept.RequiresSignature && SubExcept.GeneratesDeliveryAcknowledgement)
        {
            AlertDialog.Builder ad = new AlertDialog.Builder(act);
            ad.SetCancelable(false);
            ad.SetMessage("Tarvitaan allekirjoitus.");
            ad.SetPositiveButton(act.Resources.GetString(Resource.String.ButtonOk), (s, e) =>
            {
                BarCodeForSignature = barcode;
                mExceptionManager.OpenSignatureActivity(SignatureActivity.SignatureMode.FreeScannAndExep, Barcodes);
            });
            ad.Show();
            return;
        }

        if (SubExcept.RequiresPhoto)
        {
            AlertDialog.Builder ad = new AlertDialog.Builder(act);
            ad.SetCancelable(false);
            ad.SetMessage("Ota valokuva kollista.");
            ad.SetPositiveButton(act.Resources.GetString(Resource.String.ButtonOk), (s, e) =>
            {
                CurrentImageBarcode = barcode;
                mExceptionManager.CaptureImage(barcode, 4);
            });
            ad.Show();
        }
    }

    /// <summary>
    /// Takes the delivery idents from the wizard result when one exists. For each acknowledgement
    /// that has a signature, it adds one SignList entry per barcode, so 2 signed acknowledgements
    /// and 3 barcodes add 6 entries. It returns the raw response dictionary for the caller to
    /// inspect for "success".
    /// </summary>
    public async Task<Dictionary<string, object>> SendFreeExceptionAsync(List<string> barcodes, SubException subException,
        string additionalInfo, List<Java.IO.File> capturedImages,
        JsonPlace selectedTerminal, string nameClarification, string contentType, string autographDataAsBase64String,
        string routeIdent)
    {
        string? deliveryTypeIdent = null;
        string? deliveryPlaceIdent = null;
        string? deliveryPlaceInfo = null;
        if (DeliveryPlaceAndMethodResult != null)
        {
            deliveryTypeIdent = DeliveryPlaceAndMethodResult.UnloadDeliveryTypeObj?.ident;
            deliveryPlaceIdent = DeliveryPlaceAndMethodResult.UnloadDeliveryPlaceTypeObj?.ident ?? null;
            deliveryPlaceInfo = DeliveryPlaceAndMethodResult?.UnloadDeliveryPlaceTypeInfo ?? null;
            foreach (var ackn in DeliveryPlaceAndMethodResult.PVisit.CustomerAcknowledgements)
            {
                if (ackn.Signature is not null)
                {
                    foreach (var bc in barcodes)
                    {
                        SignList.Add((bc, ackn.SignerName, ackn.Signature.ContentType.ContentType,
                            ackn.Signature.Base64));
                    }
                }
            }
        }
        ExceptionRequest request = new ExceptionRequest(barcodes, subException, additionalInfo, capturedImages,
            selectedTerminal, SignList, routeIdent, OnRoute, deliveryTypeIdent, deliveryPlaceIdent, deliveryPlaceInfo);
        Dictionary<string, object> responses = await request.SendException();
        object response;
        responses.TryGetValue("success", out response);
        applogger.Log(Level.DEBUG, "SendFreeException() - SUCCESS! To send exception.");
        return responses;
    }

    /// <summary>
    /// Passed into ExceptionRequest with each send.
    /// </summary>
    public bool OnRoute { get; set; }

    /// <summary>
    /// When RemovedIdents is set, merges the field's codes with Barcodes, removes duplicates, and
    /// then drops each removed code together with its SignList entry and any captured image whose
    /// hash matches its BarcodeToFileHashMap value. A hash of 0 means no image was mapped. Finally
    /// it records the new signature for BarCodeForSignature and locks the exception spinner.
    /// </summary>
    void IExceptionDataUser.SignatureAdded()
    {
        if (RemovedIdents != null)
        {
            List<string> strings = editTextBarcode.Text.Split(",").Select(s => s.Trim()).ToList();
            strings.AddRange(Barcodes);
            strings = strings.Distinct().ToList();
            foreach (string ri in RemovedIdents)
            {
                strings.Remove(ri);
                var sigValue = SignList.FirstOrDefault(i => i.Item1 == ri);
                SignList.Remove(sigValue);
                int fileHash = BarcodeToFileHashMap.GetValueOrDefault(ri);
                if (fileHash != default)
                {
                    var imgToremove = CapturedImages.Select((v, i) => new { v, i }).FirstOrDefault(p => p.v.GetHashCode() == fileHash);
                    if (imgToremove != null)
                    {
                        CapturedImages.Remove(imgToremove.v);
                    }
                }
            }
            editTextBarcode.Text = string.Join(", ", strings);
            // Barcodes becomes the remaining codes, so a removed code can't keep the signature.
            Barcodes.Clear();
            Barcodes.AddRange(strings);
            // If the signed code was removed, the first remaining code takes its place, or null
            // when none remain.
            if (!Barcodes.Contains(BarCodeForSignature))
            {
                BarCodeForSignature = Barcodes.FirstOrDefault();
            }
        }
        SignList.Add((BarCodeForSignature, nameClarification, contentType, autographDataAsBase64String));
        DisableExceptionsSpinner();
    }

    /// <summary>
    /// Locks the exception choice and swaps the remove button for its disabled counterpart;
    /// EnableExceptionsSpinner reverses both steps.
    /// </summary>
    private void DisableExceptionsSpinner()
    {
        mExceptionsSpinner.Enabled = false;
        mButtonRemoveException.Visibility = ViewStates.Gone;
        mButtonRemoveExceptionDisab.Visibility = ViewStates.Visible;
    }

    private void EnableExceptionsSpinner()
    {
        mExceptionsSpinner.Enabled = true;
        mButtonRemoveException.Visibility = ViewStates.Visible;
        mButtonRemoveExceptionDisab.Visibility = ViewStates.Gone;
    }
}
