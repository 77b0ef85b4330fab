/*
 * Runs the barcode scanning screen for one route visit, in load, unload or free-exception mode.
 * SetPackages must run before the view is created, because OnCreateView builds the list adapter
 * from the stored packages, mode and visit. Each scan goes into HandleScanResult, which matches
 * the code against the planned packages. It then marks the package, asks about its unit load in a
 * yes/no dialog, or offers to add it as an unplanned package. Flags are set in memory, database
 * writes are posted to the database manager's handler, and RouteScanNeed is told of every package
 * marked. The done button hands the visit back to the selected route fragment, and while unloading
 * it asks for confirmation before the place is reported as visited.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.NLog;
using CalvaTo.utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaTo
{
    public class UnitsScanFragment : FragmentLogger
    {
        /// <summary>
        /// Values start at 1, so a field left at its default of 0 matches none of the named modes.
        /// Only Load and Unload have their own branches below. FreeException reaches the else
        /// paths.
        /// </summary>
        public enum ScanMode
        {
            Load = 1,
            Unload = 2,
            FreeException = 3
        }

        private Button mButtonDone;
        private Button mButtonScan;
        private Button mButtonMagazineUnits;

        /// <summary>
        /// EndScanning stops this timer only when it exists, so scanning can end even if no timer
        /// was ever created.
        /// </summary>
        private System.Timers.Timer autofocusTimer;

        /// <summary>
        /// Kept so that the next scan result, or EndScanning, can cancel a still-visible
        /// invalid-type message before anything new is shown.
        /// </summary>
        private Toast invalidBarCodeTypeToast;

        /// <summary>
        /// This is the same list object the caller passed to SetPackages, so packages added here
        /// also appear in the caller's list.
        /// </summary>
        private List<JsonPlannedPackage> mPackages;
        /// <summary>
        /// Holds the barcodes already added as unplanned packages. OnCreateView recreates it, so
        /// duplicates are blocked only within one view lifetime.
        /// </summary>
        private List<string> mBarCodeBuffer;
        private JsonVisit mVisit;
        /// <summary>
        /// The pick-side visit paired with mVisit. It is null when SetPackages gets no load visit,
        /// and in that case the visit's own unplanned packages are merged in.
        /// </summary>
        private JsonVisit mLoadVisit;
        private RecyclerView.LayoutManager layoutManager;
        private RecyclerView recyclerView;
        private UnitsScanRecycleAdapter recyclerAdapter;
        private ScanMode mScanningMode;
        /// <summary>
        /// Passed on to AskToConfirmUnload when the done button is pressed.
        /// </summary>
        private int returnPosition;
        private bool showMagazineUnits = true;
        private JsonRoute route;
        private IDatabaseManager dbManager;
        /// <summary>
        /// Prevents the static signature handler from being attached twice, since both OnCreateView
        /// and OnResume subscribe.
        /// </summary>
        private bool eventsSubscribed;

        /// <summary>
        /// Static and nullable. Null means SetPackages found no matching visit pair or got no load
        /// visit. Both null and false keep the magazine-units button hidden.
        /// </summary>
        public static bool? AllowMagazineUnitInput { get; private set; } = null;
        /// <summary>
        /// Static, so constructing a fragment with this argument overwrites the value for every
        /// instance. The parameterless constructor leaves it unchanged.
        /// </summary>
        public static bool ShowExceps { get; set; }
        public JsonVisit Visit => mVisit;

        public UnitsScanFragment(bool showExceps = true) : base()
        {
            ShowExceps = showExceps;
        }

        public ScanMode ScanningMode => mScanningMode;

        public UnitsScanFragment() : base()
        {
        }

        /// <summary>
        /// Set in OnCreate, so it refers to the most recently created fragment.
        /// </summary>
        public static UnitsScanFragment? Current { get; set; }
        internal UnitsScanRecycleAdapter RecyclerAdapter => recyclerAdapter;

        public override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The fetch is started but not awaited, so OnCreate carries on at once and any result
            // or failure stays inside the task.
            TrmUnitLoadMngr.Instance.FetchPackageTypesAsync().ConfigureAwait(false);

            dbManager = DatabaseManager.GetDatabaseManager();
            Current = this;
        }

        /// <summary>
        /// Sets the view.
        /// </summary>
        /// <param name="inflater">Inflater.</param>
        /// <param name="container">Container.</param>
        /// <param name="savedInstanceState">Saved instance state (not used).</param>
        public override View? OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle? savedInstanceState)
        {
            // Reads mPackages, mScanningMode and mVisit, so SetPackages must already have run. A
            // null mVisit would fail when the title is set from PlaceName.
            View? view = inflater!.Inflate(Resource.Layout.unitsscan, container, false);
            mButtonDone = view!.FindViewById<Button>(Resource.Id.buttonDone);
            mButtonScan = view.FindViewById<Button>(Resource.Id.buttonScan);
            mButtonMagazineUnits = view.FindViewById<Button>(Resource.Id.buttonMagazineUnits);

            // Attach event handlers
            mButtonDone.Click += ButtonDone_Click;
            mButtonScan.Click += ButtonScan_Click;
            // Hidden when the flag is null or false. The click handler is still attached, so
            // OnResume can show the button again in Load mode.
            if (AllowMagazineUnitInput == null || !(bool)AllowMagazineUnitInput)
            {
                mButtonMagazineUnits.Visibility = ViewStates.Gone;
            }
            mButtonMagazineUnits.Click += MButtonMagazineUnits_Click;


            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView);
            layoutManager = new LinearLayoutManager(Activity);

            recyclerView.SetLayoutManager(layoutManager);

            recyclerAdapter = new UnitsScanRecycleAdapter(mPackages, mScanningMode, Activity);
            recyclerView.SetAdapter(recyclerAdapter);
            ((RoutesActivity)Activity).SupportActionBar.Title = mVisit.PlaceName;

            recyclerAdapter.ItemClick += RecyclerAdapter_ItemClick;

            // A new buffer for each created view, so the duplicate check in AddUnplannedPackage
            // starts empty after the view is recreated.
            mBarCodeBuffer = new List<string>();

            // Filter text
            var textFilter = view.FindViewById<TextView>(Resource.Id.textFilter);
            // This view is not used for filtering here.
            // ShowCustomerAcknowledgementsReceivedNotification finds the same id and uses it to
            // show the signature count.
            textFilter.Visibility = ViewStates.Gone;

            SubscribeEvents();

            SetToolbarSignatureIconVisibility();

            return view;
        }

        private void MButtonMagazineUnits_Click(object sender, EventArgs e)
        {
            RoutesFragment routesFragment = (RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment");
            // The magazine units are restored before the static properties are set, so
            // MagazineUnitsFragment reads the restored data. The pick visit goes to LoadVisit and
            // the current visit to UnloadVisit.
            dbManager.RestoreVisitMagazineUnits(mVisit, mLoadVisit, route);
            MagazineUnitsFragment.JsonRoute = route;
            MagazineUnitsFragment.JsonVisit = mVisit;
            MagazineUnitsFragment fragment = new MagazineUnitsFragment();
            MagazineUnitsFragment.LoadVisit = mLoadVisit;
            MagazineUnitsFragment.UnloadVisit = mVisit;
            routesFragment.ShowFragment(fragment, "MagazineUnitsFragment");
        }

        private void SubscribeEvents()
        {
            // The flag is set even when already true, so repeated calls leave exactly one handler
            // attached.
            if (!eventsSubscribed)
            {
                SignatureActivity.OnOKButtonPressed += SignatureActivity_OnOKButtonPressed;
            }

            eventsSubscribed = true;
        }

        private void UnsubscribeEvents()
        {
            if (eventsSubscribed)
            {
                SignatureActivity.OnOKButtonPressed -= SignatureActivity_OnOKButtonPressed;
            }

            eventsSubscribed = false;
        }

        /// <summary>
        /// Adds one acknowledgement stamped with the current time from Utils.GetDateNow. It then
        /// saves the visit's acknowledgements through the database handler and refreshes the count
        /// shown in the text view.
        /// </summary>
        private void SignatureActivity_OnOKButtonPressed((string SignerName, string ContentType, string SignatureBase64, List<string> selectedLoadVisitIds) args)
        {
            mVisit.CustomerAcknowledgements.Add(
                new JsonCustomerAcknowledgement
                {
                    SignTime = Utils.GetDateNow(),
                    SignerName = args.SignerName,
                    Signature = new JsonSignature
                    {
                        ContentType = new JsonContentType
                        {
                            ContentType = args.ContentType
                        },
                        Base64 = args.SignatureBase64
                    }
                });

            // Posted to the database manager's handler, so the save does not run inside the
            // signature callback itself.
            dbManager.Handler.Post(() =>
            {
                dbManager.SaveCustomerAcknowledgements(mVisit);
            });

            ShowCustomerAcknowledgementsReceivedNotification();
        }

        /// <summary>
        /// Fragment resume event.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            SubscribeEvents();

            SetToolbarSignatureIconVisibility();

            // Browsing mode overrides the scan mode. Only the done button remains, relabelled as
            // close, and the signature icon is hidden even in Unload.
            if (SelectedRouteFragment.BrowsingMode)
            {
                mButtonScan.Visibility = ViewStates.Gone;
                mButtonMagazineUnits.Visibility = ViewStates.Gone;
                mButtonDone.Text = Activity.GetString(Resource.String.closeButtonText);
                mButtonDone.Visibility = ViewStates.Visible;
                HideSignatureIc();
            }
            else if (mScanningMode == ScanMode.Load)
            {
                // Load mode shows neither scan nor done. The magazine-units button appears only
                // when AllowMagazineUnitInput is exactly true.
                mButtonScan.Visibility = ViewStates.Gone;
                mButtonMagazineUnits.Visibility = AllowMagazineUnitInput == true ? ViewStates.Visible : ViewStates.Gone;
                mButtonDone.Visibility = ViewStates.Gone;
                mButtonScan.Enabled = false;
                mButtonDone.Enabled = false;
            }
            else
            {
                // Both Unload and FreeException reach this branch, so both show scan and done.
                mButtonScan.Visibility = ViewStates.Visible;
                mButtonMagazineUnits.Visibility = ViewStates.Gone;
                mButtonDone.Visibility = ViewStates.Visible;

                // Hack. These buttons can get disabled if returning from error fragment
                // of the barcode reader.
                mButtonScan.Enabled = true;
                mButtonDone.Enabled = true;
            }

            // Called on every resume so that the count stays current after returning from the
            // signature screen.
            ShowCustomerAcknowledgementsReceivedNotification();
        }

        private void SetToolbarSignatureIconVisibility()
        {
            RoutesActivity routesActivity = (RoutesActivity)Activity;

            // The signature icon is shown only while unloading. The menu item may be null before
            // the toolbar menu exists, hence the null-conditional call.
            if (mScanningMode == ScanMode.Unload)
            {
                routesActivity.ToolbarMenuItemOpenSignatureActivity?.SetVisible(true);
                return;
            }

            routesActivity.ToolbarMenuItemOpenSignatureActivity?.SetVisible(false);
        }

        private void HideSignatureIc()
        {
            RoutesActivity routesActivity = (RoutesActivity)Activity;

            routesActivity.ToolbarMenuItemOpenSignatureActivity?.SetVisible(false);
        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Pairs with the subscriptions in OnCreateView and OnResume, so a detached fragment no
            // longer receives signature results.
            UnsubscribeEvents();

            RoutesActivity routesActivity = (RoutesActivity)Activity;

            routesActivity.ToolbarMenuItemOpenSignatureActivity?.SetVisible(false);
        }

        private void RecyclerAdapter_ItemClick(object? sender, AdapterClickEventArgs e)
        {
            var productGroups = ((UnitsScanRecycleAdapter)sender!).ProductGroups;
            var selectedProduct = new JsonPlannedPackage();

            // Rows past the last product group form the orphan row. With 3 groups, positions 0 to
            // 2 map to the groups and position 3 to the orphan unit-load packages.
            if (e.Position > productGroups.Count - 1)
            {
                // Orphan unit load pkgs
                var orphans = ((UnitsScanRecycleAdapter)sender!).OrphanUnitLoadPkgs;
                selectedProduct.Packages = orphans;
                selectedProduct.CargoName = Activity.GetString(Resource.String.unreadUnitLoads);
            }
            else
            {
                var element = productGroups.ElementAt(e.Position);

                selectedProduct.Packages = element.Value;
                // The group key is a tuple, and its first item is the cargo name shown on the info
                // screen.
                selectedProduct.CargoName = element.Key.Item1;
            }

            var fragment = new ProductGroupInfoFragment();
            fragment.SetSelectedProduct(selectedProduct, mScanningMode);
            // In Load mode the info screen works with the pick visit; in the other modes it works
            // with the current visit.
            fragment.Visit = mScanningMode == ScanMode.Load ? mLoadVisit : mVisit;
            ((RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment")).ShowFragment(fragment, "productGroupInfoFragment");
        }

        public void OpenSignatureActivity()
        {
            Intent intent = new Intent(Activity, typeof(SignatureActivity));
            // SignMode is static, so it is set before the activity starts and reads it.
            SignatureActivity.SignMode = SignatureActivity.SignatureMode.None;
            Activity.StartActivity(intent);
        }

        private void ButtonScan_Click(object? sender, EventArgs e)
        {
        }

        private void EndScanning()
        {
            // Runs on the UI thread before a dialog opens, clearing any pending invalid-type
            // message.
            if (invalidBarCodeTypeToast != null) invalidBarCodeTypeToast.Cancel();
            
            if (autofocusTimer != null)
            {
                autofocusTimer.Stop();
            }
        }

        private void MarkMobileVisionScanningAsFinishedFromCurrentThread()
        {
        }

        private void HandleMobileVisionScanResult(MobileVisionScanResultEventArgs args)
        {
            // Only the barcode is copied into the ScanResult, so BarcodeType is not set when it
            // reaches unplanned handling.
            HandleScanResult(new ScanResult
            {
                Barcode = args.Barcode
            });

        }

        private void HandleScanResult(ScanResult result)
        {
            // Cancelling first means a stale rejection message never stays on screen beside the
            // result of a newer scan.
            if (invalidBarCodeTypeToast != null) invalidBarCodeTypeToast.Cancel();

            // Trimming happens before every comparison. A code of two characters or fewer after
            // trimming, such as " 12 ", is dropped without a beep.
            string code = result.Barcode!.Trim();

            if (code.Length <= 2)
            {
                return;
            }

            // Codes that contain this text are ignored before the beep, so they give no audible
            // feedback.
            if (code.Contains("Unknown encoding"))
            {
                return;
            }

            Utils.PlayBeep(Utils.BeepType.Freq500);

            // Takes the first package whose identity equals the code and packs it as (identity,
            // unit load identity, package). Null means the code is not planned.
            var barcodesAndPkg = mPackages.Where(p => p.PackageIdentity != null && p.PackageIdentity == code).Select(p => new Tuple<string, string, JsonPlannedPackage>(p.PackageIdentity, p.UnitLoadIdent, p)).FirstOrDefault();

            // This is one of the removed unit loads not on list but empty
            var removedPkg = mPackages.FirstOrDefault(p => p.UnitLoadIdent == null && p.PackageIdentity == code && p.CargoName == null && p.RemovedUnitLoad == false);

            // Handles a standalone package with no unit load identity and no cargo name. If
            // UnitLoadChecks returns packages, the unit-load dialog runs. Otherwise the package is
            // marked scanned and the final message is shown.
            if (removedPkg != null)
            {
                if (removedPkg.RemovedUnitLoad == true)
                {
                    ShowRemovedUnitLoad(code);
                    return;
                }
                List<JsonPlannedPackage> unitPacks = RouteScanNeed.Instance.UnitLoadChecks(removedPkg.PackageIdentity, mPackages, mScanningMode);
                if (unitPacks.Count > 0)
                {
                    UnitLoadHandling(unitPacks, barcodesAndPkg);
                    return;
                }
                else
                {
                    // The final message is a format string whose only argument is the scanned
                    // code.
                    string finalMsg = string.Format(Activity.GetString(Resource.String.finalMsg), code);
                    ShowToast(finalMsg);
                    RouteScanNeed.Instance.MarkScanned(removedPkg, mVisit, mScanningMode);
                    return;
                }
            }

            // Unknown barcode and UnitLoad
            if (barcodesAndPkg != null)
            {
                // The checks run in this order: removed unit load, already scanned in the current
                // mode, removed enclosing unit load, then the unit-load contents.
                if (barcodesAndPkg.Item3.RemovedUnitLoad == true)
                {
                    ShowRemovedUnitLoad(code);
                    return;
                }

                // Load checks Scanned and Unload checks UnloadScanned. In FreeException neither
                // condition matches, so a repeated scan is processed again.
                if ((mScanningMode == ScanMode.Load && barcodesAndPkg.Item3.Scanned == true) ||
                    (mScanningMode == ScanMode.Unload && barcodesAndPkg.Item3.UnloadScanned == true))
                {
                    ShowToast(Activity.GetString(Resource.String.packageAlreadyScanned));
                }
                else
                {
                    // The enclosing unit load is the package whose identity equals this package's
                    // UnitLoadIdent. If it is flagged removed, the package is still marked scanned
                    // after the notice.
                    var borderUnLoad = mPackages.FirstOrDefault(p => p.PackageIdentity == barcodesAndPkg.Item3.UnitLoadIdent);

                    if (borderUnLoad != null && borderUnLoad.RemovedUnitLoad == true)
                    {
                        ShowRemovedUnitLoad(borderUnLoad.PackageIdentity!);
                        SetPackageScanned(barcodesAndPkg);
                        return;
                    }

                    // UnitLoadChecks is given the unit load identity, not the package identity. A
                    // non-empty result opens the confirmation dialog for the whole load.
                    var unitPackages = RouteScanNeed.Instance.UnitLoadChecks(barcodesAndPkg.Item3.UnitLoadIdent, mPackages, mScanningMode);

                    if (unitPackages.Count > 0)
                    {
                        UnitLoadHandling(unitPackages, barcodesAndPkg);
                    }
                    else
                    {
                        SetPackageScanned(barcodesAndPkg);
                    }
                }
            }
            else
            {
                // No planned match was found. The barcode and its reported type decide between a
                // rejection message and a dialog that offers to add the package as unplanned.
                UnplannedPackageHandling(code, result.BarcodeType);
            }
        }

        private void ShowRemovedUnitLoad(string barcode)
        {
        }

        private void ShowToast(int resId)
        {
            ShowToast(Activity.GetString(resId));
        }

        private void ShowToast(string message)
        {
            ((Activity)Activity)?.RunOnUiThread(() =>
            {
                Toast.MakeText(Context, message, ToastLength.Short).Show();
            });
        }

        private void SetPackageScanned(Tuple<string, string, JsonPlannedPackage> barcodesAndPkg)
        {
            // Load saves with a false second argument and Unload with true. Both saves are posted
            // to the database handler after the flags are already set in memory.
            if (mScanningMode == ScanMode.Load)
            {
                barcodesAndPkg!.Item3.Scanned = true;
                barcodesAndPkg.Item3.Task = "pick";
                dbManager.Handler.Post(() =>
                {
                    // Do not save package immediately
                    dbManager.SetPackageScanned(barcodesAndPkg.Item3, false);
                });
            }

            if (mScanningMode == ScanMode.Unload)
            {
                barcodesAndPkg!.Item3.UnloadScanned = true;
                barcodesAndPkg.Item3.Task = "drop";
                dbManager.Handler.Post(() =>
                {
                    dbManager.SetPackageScanned(barcodesAndPkg.Item3, true);
                });
            }

            // MarkScanned runs in every mode, including FreeException, where neither flag was set
            // above.
            RouteScanNeed.Instance.MarkScanned(barcodesAndPkg!.Item3, mVisit, mScanningMode);

            ((Activity)Activity)?.RunOnUiThread(() =>
            {
                // Resets the packages and notifies the adapter, but does not rebuild the product
                // groups the way RefreshRecyclerAdapter does.
                recyclerAdapter.SetPackages(mPackages);
                recyclerAdapter.NotifyDataSetChanged();
                // Shows the cargo name when CargoNameSpecified is true, otherwise a fixed text.
                Toast.MakeText(Context, barcodesAndPkg.Item3.CargoNameSpecified == true ? barcodesAndPkg.Item3.CargoName : "match", ToastLength.Long).Show();
            });
        }

        private void UnplannedPackageHandling(string barcode, string type)
        {
            // IsInvalidType uses both the code and the reported type, and it takes priority: such
            // codes get only the long message and no dialog. IsValidType checks the code alone and
            // only chooses the message text.
            bool isInvalidType = BarCodeValidator.IsInvalidType(barcode, type);
            bool isValidType = BarCodeValidator.IsValidType(barcode);

            if (isInvalidType)
            {
                ((Activity)Activity).RunOnUiThread(() =>
                {
                    // Stored in the field so the next scan or EndScanning can cancel it.
                    invalidBarCodeTypeToast = Toast.MakeText(Context, Resource.String.invalidBarCodeType, ToastLength.Long);
                    invalidBarCodeTypeToast.Show();
                });

                return;
            }

            MarkMobileVisionScanningAsFinishedFromCurrentThread();
            ((Activity)Activity)?.RunOnUiThread(() =>
            {
                EndScanning();

                string noTitle = base.Resources.GetString(Resource.String.unknownUlHeader);
                string noMessage = base.Resources.GetString(Resource.String.unknownUlMsg);

                if (!isValidType)
                {
                    noMessage = base.Resources.GetString(Resource.String.unknownUlMsgInTsType);
                }

                // A fixed text followed by the scanned barcode is appended to the message.
                noMessage = noMessage + " Luettu viivakoodi oli " + barcode;

                YesNoDialog? dialog = null;
                switch (mScanningMode)
                {
                    case UnitsScanFragment.ScanMode.Load:
                        dialog = new YesNoDialog(noTitle, noMessage,
                                    (object? senderAlert, Android.Content.DialogClickEventArgs args) =>
                                    {
                                        AddUnplannedPackage(barcode);
                                        ButtonScan_Click(null, null);
                                    },
                                    (object? senderAlert, Android.Content.DialogClickEventArgs args) =>
                                    {
                                    },
                                    (Activity)Activity);
                        break;
                    case UnitsScanFragment.ScanMode.Unload:
                        // Unload replaces the whole message, so neither the appended barcode nor
                        // the type-specific text built above is shown in this mode.
                        noMessage = base.Resources.GetString(Resource.String.unknownUlMsgUnload);

                        dialog = new YesNoDialog(noTitle, noMessage,
                                        (object? senderAlert, Android.Content.DialogClickEventArgs args) =>
                                        {
                                            AddUnplannedPackage(barcode);
                                            ButtonScan_Click(null, null);
                                        },
                                        (object? senderAlert, Android.Content.DialogClickEventArgs args) =>
                                        {
                                        },
                                        (Activity)Activity);
                        break;
                }

                // FreeException matches no case, so the dialog stays null and nothing is shown.
                dialog?.Show();
            });
        }

        /// <summary>
        /// The dialog is started through RunOnUiThread, and SetPackageScanned then runs on the
        /// scanned package without waiting for the answer. Answering yes also marks every package
        /// in the unit load for the current mode and rebuilds the grouped list.
        /// </summary>
        private void UnitLoadHandling(List<JsonPlannedPackage> unitPacks, Tuple<string, string, JsonPlannedPackage>? barcodesAndPkg)
        {
            MarkMobileVisionScanningAsFinishedFromCurrentThread();
            ((Activity)Activity)?.RunOnUiThread(() =>
            {
                EndScanning();

                string tLuetiin = base.Resources.GetString(Resource.String.unitLoadHeader);
                string hasPkgs = base.Resources.GetString(Resource.String.hasPkgs);
                YesNoDialog dialog = new YesNoDialog(tLuetiin, hasPkgs, (object? senderAlert, Android.Content.DialogClickEventArgs args) =>
                {
                    unitPacks.ForEach(p =>
                    {
                        if (mScanningMode == ScanMode.Load)
                        {
                            p.Scanned = true;
                        }

                        if (mScanningMode == ScanMode.Unload)
                        {
                            p.UnloadScanned = true;
                        }
                    });
                    // The list overload of MarkScanned reports the whole unit load at once, after
                    // the per-package flags are set in memory.
                    RouteScanNeed.Instance.MarkScanned(unitPacks, mVisit, mScanningMode);
                    RefreshRecyclerAdapter();
                    ButtonScan_Click(null, null);
                },
                (object? senderAlert, Android.Content.DialogClickEventArgs args) =>
                {
                    ButtonScan_Click(null, null);
                },
                (Activity)Activity);

                dialog.Show();
            });

            SetPackageScanned(barcodesAndPkg!);
        }

        private void RefreshRecyclerAdapter()
        {
            // Rebuilds the product groups as well as resetting the packages, so newly added
            // packages appear in the correct group before the view redraws.
            recyclerAdapter.SetPackages(mPackages);
            recyclerAdapter.UpdateProductGroups();
            recyclerAdapter.NotifyDataSetChanged();
            recyclerView.Invalidate();
        }

        private void AddUnplannedPackage(string barcode)
        {
            // The same code is added at most once while this view exists. A second confirmation
            // for it returns here without changes.
            if (mBarCodeBuffer.Contains(barcode))
            {
                return;
            }

            mBarCodeBuffer.Add(barcode);
            var unplanned = new JsonPlannedPackage();
            unplanned.PackageIdentity = barcode;
            unplanned.Unplanned = true;

            JsonVisitPair? jvp = null;
            // Load mode stores the package on the visit pair that links this drop visit with the
            // pick visit, creating the pair's unplPkgs list if needed. The pair must exist, since
            // it is dereferenced without a check.
            if (mScanningMode == ScanMode.Load)
            {
                unplanned.Scanned = true;
                unplanned.CargoName = ((Activity)Activity).Resources.GetString(Resource.String.unknownUlHeader);
                unplanned.Task = "pick";
                unplanned.LoadVisitId = mLoadVisit.VisitId;
                jvp = route.VisitPairs.Where(vp => vp.dropVisitId == mVisit.VisitId && vp.pickVisitId == mLoadVisit.VisitId).FirstOrDefault();
                if (jvp!.unplPkgs == null)
                {
                    jvp.unplPkgs = new List<JsonPlannedPackage>();
                }
                jvp.unplPkgs.Add(unplanned);
                RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, jvp, mScanningMode);
                dbManager.Handler.Post(() =>
                {
                    dbManager.SaveNewUnplannedPackageOnVisitPair(unplanned, jvp!);
                });
            }
            else
            {
                // Unload and FreeException both take this branch. The package joins the visit's
                // own package list and is saved only when MarkAndAddUnplannedScanned returns true.
                unplanned.CargoName = ((Activity)Activity).Resources.GetString(Resource.String.unplannedPkgTypeU);
                unplanned.UnloadScanned = true;
                unplanned.Task = "drop";
                unplanned.DropVisitId = mVisit.VisitId;
                mVisit.Packages.Add(unplanned);
                if (RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, mVisit, mScanningMode))
                {
                    dbManager.Handler.Post(() =>
                    {
                        dbManager.SaveNewUnplannedPackageOnVisit(unplanned, mVisit);
                    });
                }
            }
            // Added to the displayed list in every mode before the groups are rebuilt.
            mPackages.Add(unplanned);

            RefreshRecyclerAdapter();
        }

        private void MoveUnplannedPackage(JsonPlannedPackage p, JsonVisit v, string barcode)
        {
            // Moves the package from visit v to the current visit as unload-scanned, creating the
            // current visit's list when it is missing. Only the adapter's packages are reset; the
            // groups are not rebuilt.
            p.UnloadScanned = true;
            v.Packages.Remove(p);
            if (mVisit.Packages == null)
            {
                mVisit.Packages = new List<JsonPlannedPackage>();
            }
            mVisit.Packages.Add(p);
            recyclerAdapter.SetPackages(mPackages);
            recyclerAdapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Sets the packages.
        /// </summary>
        /// <param name="pPackages">Packages.</param>
        public void SetPackages(List<JsonPlannedPackage> pPackages, JsonVisit pVisit, JsonVisit? pLoadVisit = null, ScanMode pMode = ScanMode.Load, int pPosition = 0, JsonRoute? pRoute = null)
        {
            // The lookup reads pLoadVisit.VisitId and the found pair. Without a route, a load
            // visit or a matching visit pair the value is null. The result is static and so
            // shared by every instance.
            AllowMagazineUnitInput = pLoadVisit == null ? null : pRoute?.VisitPairs?.Where(vp => vp.pickVisitId == pLoadVisit.VisitId && vp.dropVisitId == pVisit.VisitId).FirstOrDefault()?.AllowMagazineUnitInput;
            // The references are stored as given. mPackages is the caller's list, and the rest are
            // read later by OnCreateView, the scan handlers and the done button.
            mPackages = pPackages;
            mVisit = pVisit;
            mLoadVisit = pLoadVisit!;
            mScanningMode = pMode;
            returnPosition = pPosition;
            route = pRoute;
            // Without a load visit, the visit's own unplanned packages are merged into the
            // displayed list.
            if (mLoadVisit == null) SetUnplannedPackages();
        }

        private void SetUnplannedPackages()
        {
            if (mVisit.Packages != null)
            {
                // Unplanned != false keeps packages whose flag is true or null. A package whose
                // DBGuidId is already present is skipped, so repeated calls add nothing new.
                foreach (var pkg in mVisit.Packages.Where(p => p.Unplanned != false))
                {
                    // Avoid duplicate things
                    if (mPackages.FirstOrDefault(p => p.DBGuidId == pkg.DBGuidId) == null)
                    {
                        mPackages.Add(pkg);
                    }
                }
            }
        }

        private void ButtonDone_Click(object? sender, EventArgs e)
        {
            Button button = (Button)sender!;
            // Disabled at once to block a second tap. Only the cancel callback of
            // AskToConfirmUnload enables it again.
            button.Enabled = false;

            if (SelectedRouteFragment.BrowsingMode)
            {
                Activity.OnBackPressed();
                return;
            }

            InputMethodManager imm = (InputMethodManager)((Activity)Activity).GetSystemService(Context.InputMethodService)!;
            // Hides the soft keyboard before the screen is left.
            imm.HideSoftInputFromWindow(button.WindowToken, 0);

            SelectedRouteFragment? selectedRouteFrag = (SelectedRouteFragment?)FragmentManager!.FindFragmentByTag("selectedRouteFragment");
            // The visit's package list is replaced with the displayed list, which includes any
            // unplanned packages added during this scan.
            mVisit.Packages = mPackages;
            if (mScanningMode == ScanMode.Load)
            {
                // Load mode only hands the updated visit back and returns. The Unload block below
                // does not run for Load.
                selectedRouteFrag!.UpdateVisit(mVisit);
                FragmentManager.PopBackStack();
            }
            if (mScanningMode == ScanMode.Unload)
            {
                // When no planned scans are missing, confirmation is asked with both trailing
                // flags false. Otherwise the still-needed scans are passed in with a true flag.
                if (!RouteScanNeed.Instance.NeedsPlannedScannings(mVisit))
                {
                    SelectedRouteFragment.AskToConfirmUnload(selectedRouteFrag!.GetAct(), mVisit, selectedRouteFrag.SelectedRoute, returnPosition,
                        () =>
                        {
                            // For LASTAUSPURKU the unload is marked done. If the load is also
                            // done, the place-visited request is sent, and the visit is saved and
                            // removed only when that request returns true. Otherwise
                            // UpdateLoadUnloadVisit gets two callbacks: one just pops back, the
                            // other sends the request first.
                            if (mVisit.ActionEvent == ActionEvent.LASTAUSPURKU)
                            {
                                mVisit.IsUnloadDone = true;
                                if (mVisit.IsUnloadDone == true && mVisit.IsLoadDone == true)
                                {
                                    if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(mVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                    {
                                        selectedRouteFrag.SaveAndRemoveSelectedVisit(mVisit);
                                    }
                                    FragmentManager.PopBackStack();
                                }
                                else
                                {
                                    selectedRouteFrag.UpdateLoadUnloadVisit(mVisit, null, () =>
                                    {
                                        FragmentManager.PopBackStack();
                                    }, () =>
                                    {
                                        if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(mVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                        {
                                            selectedRouteFrag.SaveAndRemoveSelectedVisit(mVisit);
                                        }
                                        FragmentManager.PopBackStack();
                                    });
                                }
                            }
                            else
                            {
                                // Other action events pop the back stack first and then send the
                                // place-visited request.
                                FragmentManager.PopBackStack();
                                if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(mVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                {
                                    selectedRouteFrag.SaveAndRemoveSelectedVisit(mVisit);
                                }
                            }
                        }, () =>
                        {
                            button.Enabled = true;
                        },
                        false, false);
                }
                else
                {
                    var needScans = RouteScanNeed.Instance.GetStillNeededScans(mVisit, ScanMode.Unload);
                    SelectedRouteFragment.AskToConfirmUnload(selectedRouteFrag!.GetAct(), mVisit, selectedRouteFrag.SelectedRoute, returnPosition,
                        () =>
                        {
                            // Same completion path as the branch above, reached after confirming
                            // despite missing scans.
                            if (mVisit.ActionEvent == ActionEvent.LASTAUSPURKU)
                            {
                                mVisit.IsUnloadDone = true;
                                if (mVisit.IsUnloadDone == true && mVisit.IsLoadDone == true)
                                {
                                    if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(mVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                    {
                                        selectedRouteFrag.SaveAndRemoveSelectedVisit(mVisit);
                                    }
                                    FragmentManager.PopBackStack();
                                }
                                else
                                {
                                    selectedRouteFrag.UpdateLoadUnloadVisit(mVisit, null, () =>
                                    {
                                        FragmentManager.PopBackStack();
                                    }, () =>
                                    {
                                        if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(mVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                        {
                                            selectedRouteFrag.SaveAndRemoveSelectedVisit(mVisit);
                                        }
                                        FragmentManager.PopBackStack();
                                    });
                                }
                            }
                            else
                            {
                                FragmentManager.PopBackStack();
                                if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(mVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                {
                                    selectedRouteFrag.SaveAndRemoveSelectedVisit(mVisit);
                                }
                            }
                        }, () =>
                        {
                            button.Enabled = true;
                        },
                        false, true, needScans);
                }

            }
        }

        private void OnTimedEvent(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each tick stops and restarts the timer.
            autofocusTimer.Stop();
            autofocusTimer.Start();
        }

        private void ShowCustomerAcknowledgementsReceivedNotification()
        {
            Android.Widget.TextView? customerAcknowledgementNotificationTextView = Activity.FindViewById<Android.Widget.TextView?>(
                                                                                Resource.Id.textFilter);

            // One acknowledgement shows the singular text. With more, the count is prefixed, so 3
            // gives "3 " followed by the plural text. A null list or a count of 0 hides the view,
            // because the null-conditional comparisons are false.
            if (mVisit.CustomerAcknowledgements?.Count == 1)
            {
                customerAcknowledgementNotificationTextView!.Text =
                    Activity.GetString(Resource.String.customerAcknowledgementReceived);
                customerAcknowledgementNotificationTextView.Visibility = ViewStates.Visible;
            }
            else if (mVisit.CustomerAcknowledgements?.Count > 1)
            {
                customerAcknowledgementNotificationTextView!.Text =
                    $"{mVisit.CustomerAcknowledgements.Count} {Activity.GetString(Resource.String.customerAcknowledgementsReceived)}";

                customerAcknowledgementNotificationTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                customerAcknowledgementNotificationTextView!.Visibility = ViewStates.Gone;
            }
        }
    }
}
