/*
 * Implements two wizard pages: one that lists a visit's planned packages for recording exceptions,
 * and one that summarises a free-scanning session and submits it. ExceptionsPhase builds its list
 * once per instantiation, refreshes the visit and its packages each time it is selected, and saves
 * the exceptions into the visit when left. FreeDeliverySummaryPhase counts the scanned packages
 * and unit loads into summary text when selected. It caches delivery-type, placement, signature
 * and unreported flags there. Its ready button checks those flags, sends the stored exceptions one
 * by one and then posts the scanned codes, closing the wizard on success.
 */
namespace CalvaTo.Fragments;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using CalvaTo.Adapters;
using CalvaTo.DataModels;
using CalvaTo.NLog;
using CalvaTo.utils;
using Android = Android;

/// Additions to the WizardFragment class
public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
{
  // Exception / Deviation
  internal partial class ExceptionsPhase : Phase
  {

    public TextView? TextViewTitle { get; set; }
    public RecyclerView? RecycleViewPackages { get; set; }
    public Button? ExcepReady { get; set; }

    /// <summary>
    /// Detaches the inflated layout before removing LL. With the title view gone from LL, the next
    /// OnInstantiateItem no longer hits its early return and inflates a fresh layout, adapter and
    /// click handler.
    /// </summary>
    public override void DestroyItem(ViewGroup container, Java.Lang.Object view)
    {
      LL.RemoveView(ExcepsLayout);
      container.RemoveView(LL);
    }

    public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
    {
      // The title view is the marker that the layout is already attached. Skipping here avoids a
      // second copy of the layout and a duplicate Click handler on the ready button.
      if (LL.FindViewById(Resource.Id.TextView_Excep_Title) != null) return; // no reinitialization

      ExcepsLayout = inflater.Inflate(Resource.Layout.excep_main, null);
      ExcepsLayout.Visibility = ViewStates.Visible;
      LL.AddView(ExcepsLayout);

      TextViewTitle = ExcepsLayout.FindViewById<TextView>(Resource.Id.TextView_Excep_Title);
      RecycleViewPackages = ExcepsLayout.FindViewById<RecyclerView>(Resource.Id.recyclerViewPackages);
      RecycleViewPackages.AddItemDecoration(
        new DividerItemDecoration(WizardFragment.Current.Activity, DividerItemDecoration.Vertical));

      ExcepReady = ExcepsLayout.FindViewById<Button>(Resource.Id.buttonExcepReady);

      // The adapter wraps PPackages as it stands at this point. OnSelected later swaps in a
      // reloaded list through Items.
      ExepGenPkgAdapter = new GenericAdapter<JsonPlannedPackage, JPPExepViewHolder>(
          PPackages,
          (viewHolder, item) =>
          {
            // Each row binds against the phase's current Visit and VisitMngr, so rebinding after
            // OnSelected reflects the reloaded visit.
            viewHolder.Bind(item, WizardFragment.Current.Activity, Visit, VisitMngr);
          },
          (parent, viewType) =>
          {
            return new JPPExepViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.list_item_distribution_plan_config, parent, false));
          }
      );

      // Set layout manager, item decoration and adapter
      LinearLayoutManager layoutManager = new LinearLayoutManager(WizardFragment.Current.Activity);
      RecycleViewPackages.SetLayoutManager(layoutManager);
      RecycleViewPackages.SetAdapter(ExepGenPkgAdapter);

      ExepGenPkgAdapter.NotifyDataSetChanged();

      // Go next in wizard
      ExcepReady.Click += (s, e) =>
      {
        WizardFragment.Current.Next();
      };
    }

    /// <summary>
    /// Relies on OnInstantiateItem having created ExepGenPkgAdapter, because the adapter is
    /// dereferenced without a check.
    /// </summary>
    public override void OnSelected()
    {
      // Reload Visit
      Visit = DatabaseManager.GetDatabaseManager().GetLatestVisitData(Visit);

      VisitsAndPackages = SelectedRouteFragment.Current.GetLoadVisitPairsAndPackages(Visit);

      // Sets a static flag on UnitsScanFragment, so it stays set for every instance until
      // something resets it.
      UnitsScanFragment.ShowExceps = true;

      // Packages are only reloaded in "pick" mode. In any other mode the adapter is given whatever
      // PPackages already held.
      if (VisitMngr.Mode == "pick")
        PPackages = this.GetLoadPackages(Visit, VisitsAndPackages);

      ExepGenPkgAdapter.Items = PPackages;
      ExepGenPkgAdapter.NotifyDataSetChanged();
    }
    public override void OnExited()
    {
      // Order matters: exceptions are merged into the visit before SavePVisit writes it, otherwise
      // they would not be in the saved visit.
      VisitMngr.UpdateExceptionsFromRSN(Visit); // Ensure exceptions are added to Visit JSON, if not already
      VisitMngr.SavePVisit(); // Ensure exceptions are saved if going back

      base.OnExited();
    }

  }


  internal partial class FreeDeliverySummaryPhase : Phase
  {
    private bool SendingBarcodesToBackend = false;
    private Action<bool, List<string>, List<string>, List<string>, RoutesActivity.UnitLoadInfo>? PostRetryCallback;

    public Button BtnYes { get; private set; }
    public Button BtnNo { get; private set; }
    public Button BtnReady { get; private set; }
    public TextView TextViewSummary { get; private set; }
    public TextView TextViewSummary2ndTxt { get; private set; }

    public WizardFragment.FreeScannVisitMngr FreeVisitMngr { get; }
    public RoutesActivity.ScannedPackageStatus ScannedPackageStatus { get; set; }

    /// <summary>
    /// scannedPackageStatus defaults to the enum's zero value when omitted. It decides whether the
    /// delivery checks and the terminal line apply.
    /// </summary>
    public FreeDeliverySummaryPhase(WizardFragment.FreeScannVisitMngr visitMngr, string name, Context context, bool addNxtPrev = false, RoutesActivity.ScannedPackageStatus scannedPackageStatus = default)
      : base(name, context, addNxtPrev)
    {
      this.FreeVisitMngr = visitMngr;
      this.ScannedPackageStatus = scannedPackageStatus;
    }


    public View SummaryLayout { get; private set; }

    /// <summary>
    /// UnloadDelivTypeSet, UnloadDelivPlaceSet, SignatureGiven and UnreportedPkgsCount are filled
    /// in by SetUpSummaryData. BtnReady_Click therefore sees the state from the last time the page
    /// was selected.
    /// </summary>
    public bool UnloadDelivTypeSet { get; private set; }
    public int UnreportedPkgsCount { get; protected set; }
    public bool UnloadDelivPlaceSet { get; private set; }
    public bool SignatureGiven { get; protected set; }
    public bool OnRoute { get; internal set; }

    public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
    {

      // The base call runs before the guard so that LL is populated. The yes button is this
      // phase's marker that its summary layout is already present.
      base.OnInstantiateItem(inflater, container);
      if (LL.FindViewById<Button>(Resource.Id.yes_button_Finalize) != null) return; // no reinitialization

      // Hides the base phase's next button when one was added, leaving BtnReady as the way to
      // finish this page.
      View? nextButton = LL.FindViewWithTag("NextButtonTag");
      if (nextButton != null)
        nextButton.Visibility = ViewStates.Invisible;

      // Summary Page layout
      SummaryLayout = inflater.Inflate(Resource.Layout.on_route_summary_free_scann, null);
      LL.AddView(SummaryLayout);

      this.BtnYes = SummaryLayout.FindViewById<Button>(Resource.Id.yes_button_Finalize);
      this.BtnNo = SummaryLayout.FindViewById<Button>(Resource.Id.no_button_Finalize);
      this.BtnReady = SummaryLayout.FindViewById<Button>(Resource.Id.buttonReady);
      this.TextViewSummary = SummaryLayout.FindViewById<TextView>(Resource.Id.textView_Summary);
      this.TextViewSummary2ndTxt = SummaryLayout.FindViewById<TextView>(Resource.Id.textView_Summary2ndTxt);
      BtnReady.Click += BtnReady_Click;
    }

    /// <summary>
    /// Guard order: the empty or exceptions-only check runs first, then the delivery checks, which
    /// are skipped when unloading to a terminal. Unreported packages are checked after that. Every
    /// failed check shows an alert and returns before anything is sent.
    /// </summary>
    protected virtual async void BtnReady_Click(object? sender, EventArgs e)
    {
      (bool shouldCancel, bool onlyExceps) = this.HandleNoPkgs();
      if (shouldCancel) return;

      //Pickup unload isn't unloading to Sorting center
      if (ScannedPackageStatus != RoutesActivity.ScannedPackageStatus.UnloadToTerminal)
      {

        // These first two checks read FreeVisitMngr directly. The checks after them use the flags
        // cached by SetUpSummaryData, so both the live values and the displayed summary must
        // agree.
        if (FreeVisitMngr.UnloadDeliveryTypeObj == null)
        {
          Utils.ShowAlert("Toimitustapa puuttuu");
          return;
        }

        if (FreeVisitMngr.UnloadDeliveryTypeObj.needPlacement && string.IsNullOrWhiteSpace(FreeVisitMngr.UnloadDeliveryPlaceType))
        {
          Utils.ShowAlert("Jättöpaikka puuttuu");
          return;
        }


        if (!UnloadDelivTypeSet)
        {
          Utils.ShowAlert("Toimitustapa puuttuu", RoutesActivity.Current);
          return;
        }

        if (FreeVisitMngr.UnloadDeliveryTypeObj.needPlacement && !UnloadDelivPlaceSet)
        {
          Utils.ShowAlert("Jättöpaikka puuttuu", RoutesActivity.Current);
          return;
        }

        if (FreeVisitMngr.UnloadDeliveryTypeObj.needSignature && !SignatureGiven)
        {
          Utils.ShowAlert("Allekirjoitus puuttuu", RoutesActivity.Current);
          return;
        }
      }

      if (UnreportedPkgsCount != 0)
      {
        Utils.ShowAlert("Tuntemattomia kolleja, ilmoita tai hylkää tuntemattomat kollit");
        // Moves the pager to page index 1 so that the unknown packages can be reported or rejected
        // there.
        WizardFragment.Current.Viewpager.SetCurrentItem(1, true);
        return;
      }


      // Send exceptions
      List<(Dictionary<string, object>? result, ExceptionRequest Excep)> exepSendResults = [];

      // Exceptions are awaited one at a time, and each result is paired with its request so
      // ProcessResultDicts can build a combined message.
      foreach (var excep in FreeVisitMngr.FreeExceptions)
      {
        var exSndRes = await excep.SendException();
        exepSendResults.Add((exSndRes, excep));
      }

      string? exepSendResultsText = Utils.ProcessResultDicts(exepSendResults);

      // With only exceptions to send and a non-null result text, the user is asked whether to
      // close. The yes handler closes the wizard and the no handler does nothing. If that text is
      // null, the method returns without closing.
      if (exepSendResultsText != null && onlyExceps)
      {

        YesNoDialog yesNoD = new YesNoDialog("",
          string.Concat($"{exepSendResultsText}", ", Suljetaanko vapaa skannaus?"),
          (senderAlert, args) =>
          {
            WizardFragment.Current.Closing = true;
            RoutesActivity.CurrentRoutesAct.OnBackPressed();
          },
          (senderAlert, args) => { },
          RoutesActivity.Current);

        yesNoD.Show();
        return;
      }
      else if (onlyExceps)
      {
        return;
      }

      // The signature may be null. The null-conditional accesses then pass null signer, content
      // type and data to PostCodesActions.
      JsonCustomerAcknowledgement? signature = this.FreeVisitMngr.GetSignature();

      (bool postedSuccesfully, _, _, _, _, _) = await this.PostCodesActions(
        this.ScannedPackageStatus, //parameter scannedPackageStatus
        signature?.SignerName, //parameter signerName
        signature?.Signature?.ContentType?.ContentType, //parameter signatureContentType
        signature?.Signature?.Base64, //parameter signatureBase64
        false, //parameter degradedMode
        (b1, lst1, lst2, lst3, ulInfo) =>
        {
        }, //parameter serverFailCallback
        (b1, lst1, lst2, lst3, ulInfo) =>
        {
        }, //serverSuccessCallback,
        true, //parameter platformInitiatedMessage
        true, //parameter normalOperationMode
        deliveryMethodIdent: this.FreeVisitMngr.UnloadDeliveryTypeObj?.ident, //unloadDeliveryType
        deliveryPlacementIdent: this.FreeVisitMngr.UnloadDeliveryPlaceTypeObj?.ident, //unloadDeliveryPlace
        deliveryDescription: this.FreeVisitMngr.UnloadDeliveryPlaceTypeInfo //unloadDeliveryPlaceInfo
        );

      if (postedSuccesfully)
      {
        WizardFragment.Current.Closing = true;
        RoutesActivity.CurrentRoutesAct.OnBackPressed();
      }
    }

    /// <summary>
    /// Returns (true, false) after closing the wizard when there are no packages, unit loads or
    /// exceptions at all. Otherwise it returns (false, onlyExceps). Example: 0 scans and 2
    /// exceptions fail the first test, and onlyExceps becomes true.
    /// </summary>
    private (bool shouldCancel, bool onlyExceps) HandleNoPkgs()
    {
      this.GetPackages(out var orderedPkgs, out var unkwnPkgs, out var unreportedPkgs);
      this.GetULs(out var foundULs, out var ULsWithoutOrder, out var unreportedULs);

      int pkgExceptionsCount = FreeVisitMngr.FreeExceptions?.Count ?? 0;

      // The returned sequences are deferred queries. Each Count() re-filters
      // PFreeScanningPackages, so these counts reflect the list at call time.
      if (orderedPkgs.Count() == 0 && unkwnPkgs.Count() == 0 && unreportedPkgs.Count() == 0
          && foundULs.Count() == 0 && ULsWithoutOrder.Count() == 0 && unreportedULs.Count() == 0 && pkgExceptionsCount == 0)
      {
        Utils.ShowAlert("Ei lähetettäviä kolleja tai kuljetusyksiköitä tai poikkeamia");
        WizardFragment.Current.Closing = true;
        RoutesActivity.CurrentRoutesAct.OnBackPressed();
        return (true, false);
      }

      bool onlyExceps = orderedPkgs.Count() == 0 && unkwnPkgs.Count() == 0 && unreportedPkgs.Count() == 0
          && foundULs.Count() == 0 && ULsWithoutOrder.Count() == 0 && unreportedULs.Count() == 0;

      return (false, onlyExceps);
    }


    public override void OnSelected()
    {
      base.OnSelected();


      this.SetUpSummaryData();

    }

    /// <summary>
    /// Builds the text from the current scan list and exceptions and stores the flags that
    /// BtnReady_Click checks. Example: 3 ordered, 1 unknown and 0 unreported scans give two count
    /// lines, and the unreported line is dropped because a null string concatenates as empty.
    /// </summary>
    protected virtual void SetUpSummaryData()
    {
      this.GetPackages(out var orderedPkgs, out var unkwnPkgs, out var unreportedPkgs);
      this.GetULs(out var foundULs, out var ULsWithoutOrder, out var unreportedULs);

      this.UnreportedPkgsCount = unreportedPkgs.Count();

      string pkgSummaryText = string.Empty;

      // Type and place are judged set by their display strings here, while BtnReady_Click also
      // checks UnloadDeliveryTypeObj.
      this.UnloadDelivTypeSet = this.FreeVisitMngr.UnloadDeliveryType != null;
      this.UnloadDelivPlaceSet = this.FreeVisitMngr.UnloadDeliveryPlaceType != null;

      string unloadDeliveryTypeText = ScannedPackageStatus == RoutesActivity.ScannedPackageStatus.UnloadToTerminal
          ? ""
          : (this.UnloadDelivTypeSet ? "Toimitustapa:\n" + this.FreeVisitMngr.UnloadDeliveryType : "Toimitustapa puuttuu");

      // The placement line appears only when not unloading to a terminal and the chosen delivery
      // type needs placement.
      string unloadDeliveryPlaceText = ScannedPackageStatus == RoutesActivity.ScannedPackageStatus.UnloadToTerminal
          ? ""
          : (this.FreeVisitMngr.UnloadDeliveryTypeObj == null || !this.FreeVisitMngr.UnloadDeliveryTypeObj.needPlacement
              ? ""
              : (this.UnloadDelivPlaceSet ? "Jättöpaikka:\n" + this.FreeVisitMngr.UnloadDeliveryPlaceType + "\n\n" : "Jättöpaikka puuttuu\n\n"));

      string? unreportedRowText = null;

      if (this.UnreportedPkgsCount != 0)
      {
        unreportedRowText = $"Ilmoittamattomia kolleja: {this.UnreportedPkgsCount}\n\n";
      }

      pkgSummaryText = $"Kollit (tilaus löytyy): {orderedPkgs.Count()}\n\n" +
          $"Kollit (ilman tilausta): {unkwnPkgs.Count()}\n\n" +
          unreportedRowText;

      string uLSummaryText = "";
      string unreportedULText = "";

      if (foundULs.Count() != 0 || ULsWithoutOrder.Count() != 0 || unreportedULs.Count() != 0)
      {
        if (unreportedULs.Count() != 0)
        {
          unreportedULText = $"Ilmoittamattomia kuljetusyksikköjä: {unreportedULs.Count()}\n\n";
        }

        uLSummaryText = $"KY: {foundULs.Count()}\n\n" +
            $"KY (tuntematon): {ULsWithoutOrder.Count()}\n\n" +
            unreportedULText;
      }

      JsonCustomerAcknowledgement signature = this.FreeVisitMngr.GetSignature();

      // A signature whose signer name is "Key" is not counted as given.
      this.SignatureGiven = signature != null && !signature.SignerName.Equals("Key");

      string signatureText = "";

      if (this.SignatureGiven)
      {
        signatureText = $"Allekirjoitus annettu\n\n";
      }
      else
      {
        signatureText = "";
      }

      List<ExceptionRequest> exceptions = this.FreeVisitMngr.FreeExceptions;

      if (exceptions.Count != 0)
      {
        pkgSummaryText += $"Poikkeamia: {exceptions.Count}\n\n";
      }

      pkgSummaryText += unloadDeliveryTypeText + "\n\n" + unloadDeliveryPlaceText + uLSummaryText + signatureText;

      this.TextViewSummary.Text = pkgSummaryText;
      this.TextViewSummary2ndTxt.Visibility = ViewStates.Gone;


      // For terminal unloading and the two loading statuses, the second line shows the selected
      // place in black, or a red warning when none is selected.
      if (this.ScannedPackageStatus == RoutesActivity.ScannedPackageStatus.UnloadToTerminal || this.ScannedPackageStatus == RoutesActivity.ScannedPackageStatus.GroundLoading || this.ScannedPackageStatus == RoutesActivity.ScannedPackageStatus.DeliveryLoading)
      {
        TextViewSummary2ndTxt.Visibility = ViewStates.Visible;

        if (this.FreeVisitMngr.PSelectedPlace != null)
        {
          TextViewSummary2ndTxt.SetTextColor(Android.Graphics.Color.Black);
          TextViewSummary2ndTxt.Text = this.FreeVisitMngr.PSelectedPlace.Name;
        }
        else
        {
          TextViewSummary2ndTxt.SetTextColor(Android.Graphics.Color.Red);
          TextViewSummary2ndTxt.Text = "Terminaalia ei ole valittu!";
        }

      }
    }


    protected void GetULs(out IEnumerable<Package> foundULs, out IEnumerable<Package> ULsWithoutOrder, out IEnumerable<Package> unreportedULs)
    {

      // A scan counts as a found unit load whenever its fetched info reports one, whatever its
      // identity prefix.
      foundULs = this.FreeVisitMngr.PFreeScanningPackages.Where(p => p.InfoFetched && (p.ULFetchedInfo?.foundUnitLoad ?? false));

      // Requires the "LPKY" prefix and an explicit false. A scan with null ULFetchedInfo gives
      // null == false, which is false, so it is excluded.
      ULsWithoutOrder = this.FreeVisitMngr.PFreeScanningPackages.Where(p => p.PackageIdentity.StartsWith("LPKY") && p.InfoFetched && p.ULFetchedInfo?.foundUnitLoad == false);

      // Same filter as unreportedPkgs in GetPackages, so every unfetched scan appears in both
      // unreported counts.
      unreportedULs = this.FreeVisitMngr.PFreeScanningPackages.Where(p => p.InfoFetched == false);
    }

    protected void GetPackages(out IEnumerable<Package> orderedPkgs, out IEnumerable<Package> unkwnPkgs, out IEnumerable<Package> unreportedPkgs)
    {

      // Fetched scans are split into ordered and unknown by WasEdited, which is set when the
      // fetched info tells of an order.
      orderedPkgs = this.FreeVisitMngr.PFreeScanningPackages.Where(p => p.InfoFetched && p.WasEdited);

      unkwnPkgs = this.FreeVisitMngr.PFreeScanningPackages.Where(p => p.InfoFetched && p.WasEdited == false);

      unreportedPkgs = this.FreeVisitMngr.PFreeScanningPackages.Where(p => p.InfoFetched == false);
    }

  }


}
