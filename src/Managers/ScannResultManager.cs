/*
 * Turns each raw barcode from a scanner into a scan outcome for the current load, unload or
 * free-exception session. HandleScanResult filters and normalizes the code, then sends it down one
 * of three paths: a unit-load header that covers several packages, a single planned package, or an
 * unplanned code. The planned paths set the in-memory flags and Task, queue a database write on
 * the database manager's handler, and report to RouteScanNeed. Unplanned codes lead to dialogs, a
 * network query or a silent add, depending on mode and scheme. Dialog paths stop scanning and
 * depend on a later ResumeScanning call on the user object.
 */
using Android.App;
using Android.Media;
using Android.Views;
using CalvaTo.DataModels;
using CalvaTo.Fragments;
using static CalvaTo.Fragments.WizardFragment;
using CalvaTo.NLog;
using CalvaTo.utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CalvaTo.UnitsScanFragment;

namespace CalvaTo.Managers
    {
    // ALWAYS MAINTAIN STATE IN DATABASE BY USING UpdateAsync WHEN SETTING A VISIT AS SCANNED
    // STATE IN DATABASE IS NOT GUARANTEED IF WE RELY ONLY ON THE FACT THAT ALL VISITS IN MEMORY ARE LINKED TO DATABASE VISITS.
    public class ScannResultManager
        {
        private readonly AppCompatLogger applogger = new AppCompatLogger();
        /// <summary>
        /// HandleScanResult consults this first, so a code this helper reports as already handled
        /// is dropped before any other step.
        /// </summary>
        private readonly CodeAlreadyHandledUtil codeAlreadyHandledUtil = new CodeAlreadyHandledUtil(3000);
        public object showUnplannedDlgLockObj { get; set; } = new object();
        /// <summary>
        /// Kept so the next HandleScanResult call can cancel a still-visible invalid-type toast
        /// raised by OldImpl.
        /// </summary>
        Android.Widget.Toast invalidBarCodeTypeToast;

        /// <summary>
        /// A flat snapshot of every visit's packages, built once in the constructor. All barcode
        /// lookups run against this list rather than the per-visit map.
        /// </summary>
        List<JsonPlannedPackage> mPackages;
        private List<string> mBarCodeBuffer;

        Android.App.Activity Activity;
        private IScannResultUser mRHUser;
        private IDatabaseManager dbManager;

        /// <summary>
        /// Set on the UI thread just before the unplanned-unload dialog is shown and cleared by
        /// each of its three handlers. While it is set, UnloadNoNetworkOptions does nothing.
        /// </summary>
        bool _unlplannedDlgShown;
        private object toastLock = new object();
        /// <summary>
        /// Pairs of message text and the DateTime ticks when that message was shown. ShowToast uses
        /// them to suppress repeats.
        /// </summary>
        private List<(string, long)> toastList = new List<(string, long)>();

        public ScannResultManager(IScannResultUser user)
            {
            mRHUser = user;
            dbManager = DatabaseManager.GetDatabaseManager();
            // Each visit maps to a package collection, and SelectMany concatenates them. A package
            // listed under two visits therefore appears twice here.
            mPackages = mRHUser.VisitsAndPackages.SelectMany(vnp => vnp.Value).ToList();
            mBarCodeBuffer = new List<string>();
            Activity = mRHUser.GetActivity();


            }

        // Might be null
        JsonVisit DecideVisit(JsonPlannedPackage plannedPkg)
            {
            // Matches by PackageIdentity rather than by reference, and the first visit whose
            // packages contain that identity wins. When nothing matches, FirstOrDefault yields a
            // default pair whose Key is returned.
            return mRHUser.VisitsAndPackages.FirstOrDefault(kvp => kvp.Value.Any(pkg => pkg.PackageIdentity == plannedPkg.PackageIdentity)).Key;
            }

        private List<JsonVisit> GetVisits(List<JsonPlannedPackage> unitPkgs)
            {
            // Unlike DecideVisit, this matches with Contains on the package objects themselves. A
            // visit is included if it holds any of the given packages, and each visit appears at
            // most once because the map is enumerated once.
            return mRHUser.VisitsAndPackages.Where(kvp => unitPkgs.Any(u => kvp.Value.Contains(u))).Select(p => p.Key).ToList();
            }

        private void EndScanning()
            {
            ScanningManager.EndScanning(mRHUser, true);
            }

        private bool mQuestionDlgAlreadyRunning;

        /// <summary>
        /// OnUnplannedEncountered runs synchronously only when the unplanned handler reports true.
        /// OnUnplannedHandled may run later, from a dialog button or a background task.
        /// </summary>
        public void HandleScanResult(string result, string type, bool isFreeScan, Action OnUnplannedEncountered = null, Action OnUnplannedHandled = null)
            {


            // Deduplication comes before everything else, including the beep, so a repeated read
            // is silent.
            if (codeAlreadyHandledUtil.AlreadyHandledHandling(result))
                {
                return;
                }

            // Any new scan hides the invalid-type toast from an earlier scan.
            if (invalidBarCodeTypeToast != null)
                {
                invalidBarCodeTypeToast.Cancel();
                }


            // Keeps the 11 characters starting at index 4. Substring throws if the code is shorter
            // than 15 characters.
            if (BarCodeValidator.IsTNTOyBarCode(result))
                {
                result = result.Substring(4, 11);
                }

            string barcode = result.Trim();
            // Codes of two characters or fewer are ignored without a beep.
            if (barcode.Length <= 2)
                {

                return;
                }

            if (barcode.Contains("Unknown encoding"))
                {

                return;
                }

            // Beep scanning:
            Utils.PlayBeep(Utils.BeepType.Freq500, true);

            // In free-exception mode the trimmed code is passed on as is, with no package lookup.
            if (mRHUser.ScanMode == ScanMode.FreeException)
                {
                mRHUser.BarCodeScanned(barcode);
                return;
                }

            // Collects every package whose identity equals the barcode, but only the first tuple
            // is used below. Item1 is the identity, Item2 is the unit-load identifier and Item3 is
            // the package.
            List<Tuple<string, string, JsonPlannedPackage>> barcodesAndPackages = mPackages
                .Where(p => p.PackageIdentity != null && p.PackageIdentity == barcode)
                .Select(p => new Tuple<string, string, JsonPlannedPackage>(p.PackageIdentity, p.UnitLoadIdent, p)).ToList();

            Tuple<string, string, JsonPlannedPackage> barcodesAndPkg = barcodesAndPackages.FirstOrDefault();

            // A package with this identity that has neither a UnitLoadIdent nor a CargoName is
            // treated as a unit-load header. Any such package also satisfies the match above, so
            // barcodesAndPkg is non-null whenever this one is.
            var unitLoadPkg = mPackages.FirstOrDefault(p => p.UnitLoadIdent == null && p.PackageIdentity == barcode && p.CargoName == null);

            // The unit-load path is checked before the single-package path, so a header barcode
            // never reaches the already-scanned check below.
            if (unitLoadPkg != null)
                {
                JsonVisit visitDecided = DecideVisit(unitLoadPkg);
                // An empty list means the header has no dependent packages to handle in this mode.
                // In that case only the header itself is marked and a toast is shown.
                List<JsonPlannedPackage> unitLoadPkgs = RouteScanNeed.Instance.UnitLoadChecks(unitLoadPkg.PackageIdentity, mPackages, mRHUser.ScanMode);
                if (unitLoadPkgs.Count > 0)
                    {
                    UnitLoadHandling(unitLoadPkgs, barcodesAndPkg, false, unitLoadPkg);
                    }
                else
                    {
                    string toastStr = Activity.GetString(Resource.String.onScanDoesNotAffectOtherVisits);
                    ShowToast(string.Format(toastStr, barcode));
                    RouteScanNeed.Instance.MarkScanned(unitLoadPkg, visitDecided, mRHUser.ScanMode);
                    }
                return;
                }

            // Single planned package: reject repeats for the current mode, stop on PPA cargo in
            // unload mode, then either expand to its unit load or mark the package alone.
            if (barcodesAndPkg != null)
                {
                // If we're in load and the package is already scanned, or we're in unload and the package is already scanned.
                if (mRHUser.ScanMode == ScanMode.Load && barcodesAndPkg.Item3.Scanned
                    || mRHUser.ScanMode == ScanMode.Unload && barcodesAndPkg.Item3.UnloadScanned
                    )
                    {
                    ShowToast(Activity.GetString(Resource.String.alreadyScanned));
                    return;
                    }


                // When this returns true, the package stays unmarked and scanning continues
                // without it.
                if (CheckForPPA(barcodesAndPkg.Item3))
                    {
                    return;
                    }

                // This asks about the unit load the package belongs to. A non-empty result sends
                // the scan through UnitLoadHandling with verify set, which asks the user before
                // marking the whole group.
                List<JsonPlannedPackage> unitPacks = RouteScanNeed.Instance.UnitLoadChecks(barcodesAndPkg.Item3.UnitLoadIdent, mPackages, mRHUser.ScanMode);

                if (unitPacks.Count > 0)
                    {
                    JsonPlannedPackage unitPkg = mPackages.FirstOrDefault(p => p.PackageIdentity == barcodesAndPkg.Item3.UnitLoadIdent);
                    UnitLoadHandling(unitPacks, barcodesAndPkg, true, unitPkg);
                    }
                else
                    {
                    SetPackageScanned(barcodesAndPkg);
                    }
                return;
                }

            if (UnplannedPackageHandling(barcode, type, isFreeScan, OnUnplannedHandled))
                {
                OnUnplannedEncountered?.Invoke();
                }
            }

        /// <summary>
        /// Only applies in unload mode with a CargoName of exactly "PPA". It shows an informational
        /// dialog whose button does nothing and returns true at once, without waiting for the
        /// dialog.
        /// </summary>
        private bool CheckForPPA(JsonPlannedPackage jpp)
            {
            if (mRHUser.ScanMode == ScanMode.Unload)
                {
                if (jpp.CargoName == "PPA")
                    {
                    string msg = RoutesActivity.Current.Resources.GetString(Resource.String.msg_PPA_Tila);

                    RoutesActivity.Current.RunOnUiThread(() =>
                    {
                        YesNoDialog dlg =
                            new YesNoDialog("PPA", msg, (senderAlert, args) =>
                            {
                                return;
                            }, RoutesActivity.Current);
                        dlg.Show();

                    });

                    return true;
                    }

                }
            return false;
            }

        /// <summary>
        /// Drops entries older than 20 seconds. DateTime ticks are 100 ns, so the cutoff is now
        /// minus 200,000,000 ticks. ToList copies the matches first, so removing them does not
        /// disturb the enumeration.
        /// </summary>
        void ToastListClean()
            {
            TimeSpan ts = TimeSpan.FromSeconds(20);
            var minAgo = DateTime.Now.Ticks - ts.Ticks;
            foreach (var item in toastList.Where(tq => tq.Item2 < minAgo).ToList())
                {
                toastList.Remove(item);
                }

            }
        /// <summary>
        /// The same text is shown at most once per 20 seconds. For example, a second "already
        /// scanned" message 5 s after the first is swallowed, while one 25 s later is shown. The
        /// lock keeps the check and the add atomic across threads.
        /// </summary>
        void ShowToast(string message)
            {
            lock (toastLock)
                {
                ToastListClean();
                bool alreadyShown = toastList.Any(q => q.Item1 == message);
                if (alreadyShown)
                    {
                    return;
                    }
                toastList.Add((message, DateTime.Now.Ticks));
                Activity?.RunOnUiThread(() => Android.Widget.Toast.MakeText(Activity, message, Android.Widget.ToastLength.Short).Show());
                }
            }

        /// <summary>
        /// Marks one package in the current mode. The in-memory flag and Task change first, then
        /// the database write is queued on dbManager's handler, which the class header requires.
        /// Finally RouteScanNeed is told and a long toast names the cargo.
        /// </summary>
        public void SetPackageScanned(Tuple<string, string, JsonPlannedPackage> barcodesAndPkg)
            {
            if (mRHUser.ScanMode == ScanMode.Load)
                {
                barcodesAndPkg.Item3.Scanned = true;

                barcodesAndPkg.Item3.Task = "pick";

                // The second argument is false for load and true for unload, matching the flag
                // that was just set.
                dbManager.Handler.Post(() =>
                {
                    dbManager.SetPackageScanned(barcodesAndPkg.Item3, false);
                });
                }
            if (mRHUser.ScanMode == ScanMode.Unload)
                {
                barcodesAndPkg.Item3.UnloadScanned = true;

                barcodesAndPkg.Item3.Task = "drop";

                dbManager.Handler.Post(() =>
                {
                    dbManager.SetPackageScanned(barcodesAndPkg.Item3, true);
                });
                }
            JsonVisit visitDecided = DecideVisit(barcodesAndPkg.Item3);
            RouteScanNeed.Instance.MarkScanned(barcodesAndPkg.Item3, visitDecided, mRHUser.ScanMode);

            // This toast bypasses ShowToast, so it is never deduplicated. It shows CargoName when
            // CargoNameSpecified is set, or otherwise a fixed text that differs for LPKY barcodes.
            if (!(Activity is null))
                {
                Activity?.RunOnUiThread(() =>
                    {

                        if (barcodesAndPkg.Item3.PackageIdentity.StartsWith("LPKY"))
                            {

                            Android.Widget.Toast.MakeText(Activity, barcodesAndPkg.Item3.CargoNameSpecified ? barcodesAndPkg.Item3.CargoName : "Kuljetusyksikköön liittyvät kollit kuitattu", Android.Widget.ToastLength.Long).Show();

                            }
                        else
                            {
                            Android.Widget.Toast.MakeText(Activity, barcodesAndPkg.Item3.CargoNameSpecified ? barcodesAndPkg.Item3.CargoName : "match", Android.Widget.ToastLength.Long).Show();
                            }

                    }
                    );
                }
            }

        /// <summary>
        /// The return value tells HandleScanResult whether to fire OnUnplannedEncountered. It is
        /// false only after a silent add in load mode. In unload mode it returns true at once,
        /// before the background query or dialog has finished.
        /// </summary>
        private bool UnplannedPackageHandling(string barcode, string type, bool isFreeScan, Action OnUnplannedHandled = null)
            {
            bool dissmissedAsUnknown = true;//This means: dismissed as unknown and added visit
            // LPKY codes skip all mode and scheme logic and are added directly as unplanned units.
            if (barcode.StartsWith("LPKY"))
                {
                UnplannedUnitLoadHandling(barcode);
                OnUnplannedHandled?.Invoke();
                return dissmissedAsUnknown;
                }
            if (mRHUser.ScanMode == ScanMode.Load)
                {
                // A scheme other than these two falls through the switch, does nothing and returns
                // true without invoking OnUnplannedHandled.
                switch (mRHUser.GetUnplannedLoadScheme())
                    {
                    case IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd:
                        mRHUser.AddUnplannedPackage(barcode);
                        dissmissedAsUnknown = false;
                        break;

                    case IScannResultUser.UnplannedLoadPkgScheme.DismissWithNotification:
                        // The dialog cannot be cancelled, so OnUnplannedHandled runs only after
                        // its single button is pressed.
                        Activity.RunOnUiThread(() =>
                        {
                            var builder2 = new AlertDialog.Builder(Activity);
                            builder2.SetCancelable(false);
                            builder2.SetMessage(Activity.GetString(Resource.String.msg_UnkownPackageLoadScanned));
                            builder2.SetPositiveButton(Activity.Resources.GetString(Resource.String.ok), ((s, e) =>
                            {
                                OnUnplannedHandled?.Invoke();
                            }));
                            builder2.Create().Show();
                        });
                        return dissmissedAsUnknown;
                    }
                }
            if (mRHUser.ScanMode == ScanMode.Unload)
                {
                // With the network on, the lookup runs on a thread-pool task, so both Resolve and
                // OnUnplannedHandled are called off the UI thread.
                if (RoutesActivity.CurrentRoutesAct.CurrentNetWorkState == RoutesActivity.NetWorkState.NetworkOn)
                    {
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        IRoutesManager rman = RoutesManager.GetRoutesManager();

                        Package[] packageAsPackage = { new Package(){
                            DateTimeScanned = Utils.GetDateNow(),
                            PackageIdentity = barcode
                        }
                        };

                        var result = await UnloadUnknownPkgResolutionMngr.Current.QueryInfoResult(barcode, mRHUser);

                        // Only a ShowRealThing result is resolved through the resolution manager.
                        // Any other result falls back to the same dialog used when the network is
                        // off.
                        if (result.RoutesResult.ResultType == ResultType.ShowRealThing)
                            {
                            UnloadUnknownPkgResolutionMngr.Current.Resolve(result, barcode, mRHUser);
                            OnUnplannedHandled?.Invoke();
                            }
                        else
                            {
                            UnloadNoNetworkOptions(barcode, type);
                            OnUnplannedHandled?.Invoke();
                            }
                    });
                    }
                else
                    {
                    UnloadNoNetworkOptions(barcode, type);
                    OnUnplannedHandled?.Invoke();

                    }
                }
            else if (mRHUser.ScanMode == ScanMode.FreeException)
                {
                mRHUser.BarCodeScanned(barcode);
                OnUnplannedHandled?.Invoke();
                }

            return dissmissedAsUnknown;
            }

        private void UnplannedUnitLoadHandling(string barcode)
            {
            // Any mode other than Load is recorded as a drop.
            AddUnplannedPackage(barcode, mRHUser.ScanMode == ScanMode.Load ? "pick" : "drop");
            }

        /// <summary>
        /// Stops scanning and offers three choices for an unplanned code found while unloading. The
        /// first handler continues to OldImpl, the second ends scanning and the third resumes
        /// scanning. Each handler clears the shown flag so a later scan can raise the dialog again.
        /// </summary>
        private void UnloadNoNetworkOptions(string barcode, string type)
            {
            // The flag is read without the lock. It is set only once the UI thread runs the posted
            // action, so two scans arriving before then can both get past this check.
            if (_unlplannedDlgShown) { return; }
            EndScanning();
            string title = Activity.Resources.GetString(Resource.String.unplannedLoadedUnloading);
            string msgFormat = Activity.Resources.GetString(Resource.String.unplannedLoadedUnloadingMessage);
            string message = string.Format(msgFormat, barcode);
            Activity.RunOnUiThread(() =>
            {
                YesNoDialog dlg =
                    new YesNoDialog(title, message, "Lisää suunnittelematon", "Lopeta ja tarkista yhteydet", "Ohita",
                    (senderAlert, args) =>
                    {
                        _unlplannedDlgShown = false;
                        OldImpl(barcode, type);
                    },
                    (senderAlert, args) =>
                    {
                        _unlplannedDlgShown = false;
                        EndScanning();
                    },
                    (senderAlert, args) =>
                    {
                        _unlplannedDlgShown = false;
                        mRHUser.ResumeScanning();
                    },
                    Activity);
                // The flag is set just before Show, inside the same public lock object that other
                // code may hold.
                lock (showUnplannedDlgLockObj)
                    {
                    _unlplannedDlgShown = true;
                    dlg.Show();
                    }

            });
            }

        /// <summary>
        /// An invalid code type ends in a toast only, without stopping scanning. Otherwise scanning
        /// ends and a mode-specific question dialog is built on the UI thread.
        /// </summary>
        private void OldImpl(string barcode, string type)
            {
            // Both checks run on the calling thread, and the UI lambda below only reads the
            // captured results.
            bool invalidType = BarCodeValidator.IsInvalidType(barcode, type);
            bool validBarcodeFormat = BarCodeValidator.IsValidType(barcode);
            if (invalidType)
                {
                Activity.RunOnUiThread(() =>
                {
                    // The toast is stored in the field so that HandleScanResult can cancel it when
                    // the next scan arrives.
                    invalidBarCodeTypeToast = Android.Widget.Toast.MakeText(Activity, Resource.String.invalid_barcode_type, Android.Widget.ToastLength.Long);
                    invalidBarCodeTypeToast.Show();
                });
                return;
                }
            ScanningManager.MarkMobileVisionScanningAsFinishedFromCurrentThread();
            Activity?.RunOnUiThread(() =>
                {
                    EndScanning();

                    string title = Activity.Resources.GetString(Resource.String.unknownpackage);
                    string message = Activity.Resources.GetString(Resource.String.unknown_scanresult_question);

                    // A code that fails the format check gets a different question text. The
                    // scanned code is appended to either text.
                    if (!validBarcodeFormat)
                        {
                        message = Activity.Resources.GetString(Resource.String.unknown_scanresult_could_be_url);
                        }
                    message = message + " Luettu viivakoodi oli " + barcode;

                    YesNoDialog yesNoDialog = null;
                // In load mode, "yes" only resumes scanning. In unload mode the message is
                // replaced entirely, so the appended code is not shown, and "yes" records the code
                // as a drop. Any other mode builds no dialog.
                switch (mRHUser.ScanMode)
                    {
                    // Process pkg scan results manually.
                    // If unplanned package is scanned when unloading, then package load status is unknown.
                    // For example, if the unplanned package has been sent to warehouse and is now being send forward.
                    // Each unplanned pkg must have a designated status if we wish to modify visit state on the app when syncing.
                    case ScanMode.Load:
                        yesNoDialog = new YesNoDialog(title, message,
                        (senderAlert, args) => { mRHUser.ResumeScanning(); },
                        (senderAlert, args) => { }, Activity
                        );
                        break;
                    case ScanMode.Unload:
                        message = Activity.Resources.GetString(Resource.String.unknown_save_as_unplanned_and_unload_to_visit);
                        yesNoDialog = new YesNoDialog(title, message,
                        (senderAlert, args) =>
                        {
                            //Add unplanned as unloaded to visit
                            AddUnplannedPackage(barcode, "drop");

                            mRHUser.ResumeScanning();
                        },
                        (senderAlert, args) => { }, Activity
                        );
                        break;
                    default:
                        break;
                    }

                if (yesNoDialog != null)
                    {
                    yesNoDialog.Show();
                    }
                });
            }

        /// <summary>
        /// With verify, a dialog asks before every package of the unit load is marked. Without
        /// verify, they are marked at once. Either way, the scanned package itself is passed to
        /// SetPackageScanned immediately, before the dialog is answered.
        /// </summary>
        private void UnitLoadHandling(List<JsonPlannedPackage> unitPacks, Tuple<string, string, JsonPlannedPackage> barcodesAndPkg, bool verify = true, JsonPlannedPackage unitPkg = null)
            {
            ScanningManager.MarkMobileVisionScanningAsFinishedFromCurrentThread();

            // Sets the mode's scanned flag and Task on each unit package and on the header, if one
            // is known, and marks the header as covering all attached packages. It then reports
            // the visits to RouteScanNeed, refreshes the user and resumes both scanners.
            Action<bool?, string> yesAction = (justVerify, unitload) =>
                {
                // NOTE! After yesAction one must call ResumeScanning to release the lock on scanning!!!
                string task = mRHUser.ScanMode == ScanMode.Load ? "pick" : "drop";


                unitPacks.ForEach(p =>
                    {
                        if (mRHUser.ScanMode == ScanMode.Load)
                            {
                            p.Scanned = true;
                            p.Task = task;
                            }
                    if (mRHUser.ScanMode == ScanMode.Unload)
                        {
                        p.UnloadScanned = true;
                        p.Task = task;
                        }
                    });

                // If we know that the barcode represents some unitload, we must mark the unitload as AllAttachedPackages set to true.
                if (unitPkg != null)
                    {
                    unitPkg.AllAttachedPackages = true;
                    if (mRHUser.ScanMode == ScanMode.Load)
                        {
                        unitPkg.Scanned = true;
                        unitPkg.Task = task;
                        }
                    if (mRHUser.ScanMode == ScanMode.Unload)
                        {
                        unitPkg.UnloadScanned = true;
                        unitPkg.Task = task;
                        }
                    }

                // Only the visits that hold at least one of the unit packages are passed on, and a
                // visit is not repeated even if it holds several of them.
                List<JsonVisit> visits = GetVisits(unitPacks);

                RouteScanNeed.Instance.MarkScanned(unitPacks, visits, mRHUser.ScanMode, unitPkg);
                mRHUser.Refresh();
                mRHUser.ResumeScanning(justVerify);
                    ScanningManager.ResumeMobileVisionScanning();
                };

            // While a unit-load question is open, a further unit-load scan is dropped entirely,
            // including its own SetPackageScanned call.
            if (mQuestionDlgAlreadyRunning)
                {
                return;
                }

            if (verify)
                {
                // Set before posting to the UI thread and cleared by either button, so only one
                // question dialog is pending at a time.
                mQuestionDlgAlreadyRunning = true;
                Activity?.RunOnUiThread(() =>
                    {
                        EndScanning();

                        string unitLoadString = Activity.Resources.GetString(Resource.String.unitloadcount);
                        // The description uses the UnitLoadIdent of the first unit package, so the
                        // list must not be empty here. Both callers check Count > 0 first.
                        string description = string.Format(Activity.Resources.GetString(Resource.String.unitloaderdescription), unitPacks.First().UnitLoadIdent);
                        YesNoDialog dlg =
                            new YesNoDialog(unitLoadString, description, (senderAlert, args) =>
                            {
                                mQuestionDlgAlreadyRunning = false;
                                yesAction(null, unitPkg?.PackageIdentity);
                                mRHUser.ResumeScanning();
                            }, (senderAlert, args) =>
                            {
                                mQuestionDlgAlreadyRunning = false;
                                mRHUser.ResumeScanning();
                            }, Activity);

                        dlg.Show();

                    });
                }
            else
                {
                // The unverified call comes from the header-barcode path, which always passes a
                // non-null header package.
                yesAction(true, unitPkg.PackageIdentity);
                }

            SetPackageScanned(barcodesAndPkg);
            }

        /// <summary>
        /// Builds an unplanned package flagged for the current mode with a localized cargo name and
        /// attaches it to the mode's load or unload visit. Only when RouteScanNeed reports it as
        /// new is it saved to the database and are the open cargo and scanning screens refreshed.
        /// </summary>
        private void AddUnplannedPackage(string barcode, string task)
            {
            JsonPlannedPackage unplanned = new JsonPlannedPackage
                {
                PackageIdentity = barcode,
                DifferentRoute = false,
                Unplanned = true
                };

            // An LPKY code stands for a whole unit, so its unplanned entry is marked as covering
            // all attached packages.
            if (barcode.StartsWith("LPKY"))
                {
                unplanned.AllAttachedPackages = true;
                }

            if (mRHUser.ScanMode == ScanMode.Load)
                {
                unplanned.Scanned = true;
                }
            if (mRHUser.ScanMode == ScanMode.Unload)
                {
                unplanned.UnloadScanned = true;
                }

            // From platform to android import. The xamarin platform wont allow the localized string.
            unplanned.CargoName = Activity.Resources.GetString(Resource.String.unknownpackage);
            unplanned.Task = task;
            // The visit is chosen by mode only: Load uses LoadVisit and every other mode uses
            // UnloadVisit.
            JsonVisit visit = mRHUser.ScanMode == ScanMode.Load ? mRHUser.LoadVisit : mRHUser.UnloadVisit;

            // A false result means the package was already known, so no second database row is
            // queued and no screens are refreshed.
            bool newPkg = RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, visit, mRHUser.ScanMode);
            if (newPkg)
                {
                dbManager.Handler.Post(() =>
                    {
                        dbManager.SaveNewUnplannedPackageOnVisit(unplanned, visit);
                    });
                UnloadCargoFragment.Current?.Refresh();
                LoadCargoFragment.Current?.Refresh();
                LoadScanningPhase.Current?.Refresh();
                UnloadScanningPhase.Current?.Refresh();
                }

            }
        }
    }
