/*
 * Routes every barcode scan in the app to one of two front ends: a hardware scanner from Honeywell
 * or Zebra, or the phone camera through MLKit. The choice depends on the terminal or driver
 * (routes) side of the app. StartScan picks a path and wraps the caller's result handler in a
 * BarcodeFilter, which normalises and de-duplicates raw scans before passing them on. The end,
 * message and title helpers repeat the same choice for the running scan, and EndScanning
 * dispatches on LastScannTerminalUsage. Nested types hold the cancel-button logic, the fragment UI
 * contract, and ScannUINotifs, which drives the title, data, info and notification views and keeps
 * their texts in a static stash so a recreated fragment can restore them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using CalvaTo.Honeywell;
using CalvaTo.Managers;
using CalvaTo.utils;
using CalvaTo.Zebra;
using CalvaTo.MLKit;
using CalvaTo.NLog;
using Timer = System.Timers.Timer;
using Activity = Android.App.Activity;


namespace CalvaTo {
    /// <summary>
    /// Static facade over the scanner state; all members are static and read the current
    /// RoutesActivity or TerminalActivity at call time.
    /// </summary>
    public class ScanningManager {

        /// <summary>
        /// True only when a scanner manager exists and it is the Zebra implementation; false while
        /// camera scanning is in effect.
        /// </summary>
        public static bool UsingZebra => 
            HwScannerManager != null && HwScannerManager is ZebraManager;
        
        /// <summary>
        /// Per-side switches that the message, title and try-again helpers combine with
        /// HwScannerAvailable; both start true, so a detected hardware scanner is used on both
        /// sides until a caller turns one off.
        /// </summary>
        public static bool HwScannerInUseTerminal { get; set; } = true;
        public static bool HWScannerInUseDriver { get; set; } = true;

        /// <summary>
        /// Null means no hardware scanner was found, and StartScan then uses the camera. Only
        /// InitHwScanner assigns it.
        /// </summary>
        public static IHwScannerManager HwScannerManager { get; private set; }

        private static AndroidX.Fragment.App.Fragment DriverScanningFragment { get; set; }
        private static AndroidX.Fragment.App.Fragment TerminalScanningFragment { get; set; }
        private static AndroidX.Fragment.App.Fragment TerminalScanningFragmentAttachDetach { get; set; }

        /// <summary>
        /// Returns one of three fragment slots: the driver slot when terminalUsage is false;
        /// otherwise the attach/detach slot or the plain terminal slot, chosen by
        /// terminalAttachDetach.
        /// </summary>
        public static AndroidX.Fragment.App.Fragment GetScanningFragment(bool terminalUsage = false, bool terminalAttachDetach = false) {
            if (!terminalUsage)
                return DriverScanningFragment;
            else {
                if (!terminalAttachDetach)
                    return TerminalScanningFragment;
                else
                    return TerminalScanningFragmentAttachDetach;
            }
        }
                
        /// <summary>
        /// Detects the hardware scanner once. Honeywell is checked first and Zebra is tried next.
        /// Because assignment only happens while HwScannerManager is null, a failed or null
        /// detection is tried again on the next call.
        /// </summary>
        public static void InitHwScanner() {
            try {
                if (HwScannerManager == null) {
                    if (HoneywellScannerManager.IsHoneywell()) {
                        HwScannerManager = new HoneywellScannerManager();                        
                    } else {
                        // Whatever TryInit returns is stored; a null result leaves
                        // HwScannerManager null, and scanning falls back to the camera.
                        HwScannerManager = ZebraManager.TryInit();
                    }
                }
            } catch (Exception e) {
                // A detection failure is only logged, so the app keeps running with camera
                // scanning.
                Utils.Log(e);
            }
        }

        /// <summary>
        /// Remembers which side started the latest scan. EndScanning, LastActivity and
        /// CancelHandler.Activity all read it, so it must be set before any of them run for that
        /// scan.
        /// </summary>
        public static bool LastScannTerminalUsage = false;

        /// <summary>
        /// Entry point for every scan. It picks one of four paths from two facts: whether a
        /// hardware manager exists, and whether the call comes from the terminal. For example, no
        /// hardware manager with terminalUsage true gives phoneTerm. justResume is passed on only
        /// to the camera driver path.
        /// </summary>
        public static void StartScan(string title, Action<(string, string)> handleResult, bool terminalUsage = false, bool? restoreUI = null, TerminalActivity.ColorTitle ct = null, bool justResume  = false) {
            // Set first, so that cancel handling and end-of-scan code started during this scan
            // resolve to the right activity.
            LastScannTerminalUsage = terminalUsage;
            RoutesActivity routesAct = RoutesActivity.CurrentRoutesAct;
            TerminalActivity termAct = TerminalActivity.Current;
            // Captures the activities current at call time; the chosen path works on these
            // references rather than looking them up again.
            var scannParams = new ScanParams(title, handleResult, terminalUsage, restoreUI, ct, routesAct, termAct);
            ScanType scanType = ScanType.None;

            // Phone camera to scanning barcodes? (lähinnä saattotilassa)
            if (HwScannerManager == null && terminalUsage)
                scanType = ScanType.phoneTerm;

            // Phone camera scanning or driver application?
            else if (HwScannerManager == null && !terminalUsage)
                scanType = ScanType.phoneDriver;

            // Termninals hardware scanning?
            else if (HwScannerManager != null && terminalUsage)
                scanType = ScanType.hwTerm;

            // Hardware scanning driver
            else if (HwScannerManager != null && !terminalUsage)
                scanType = ScanType.hwDriver;
            else 
                scanType = ScanType.None;

            // Each case calls one StartScann method; a ScanType with no case is ignored.
            switch (scanType) {
                case ScanType.phoneTerm:
                    StartScannPhoneTerm(scannParams);
                    break;
                case ScanType.phoneDriver:
                    StartScannPhoneDriver(scannParams, justResume);
                    break;
                case ScanType.hwTerm:
                    StartScannHwTerm(scannParams);
                    break;
                case ScanType.hwDriver:
                    StartScannHwDriver(scannParams);
                    break;
            }



        }
        /// <summary>
        /// The four combinations of camera or hardware with terminal or driver, plus None for no
        /// selection.
        /// </summary>
        private enum ScanType {
            phoneTerm,
            phoneDriver,
            hwTerm,
            hwDriver,
        None}

        /// <summary>
        /// Carries one scan request from StartScan into the path methods. The paths fill
        /// BarcodeFilter and CancelHandler when they need them.
        /// </summary>
        public class ScanParams {
            public string title;
            public Action<(string, string)> handleResult;
            public bool terminalUsage;
            public bool? restoreUI;
            public TerminalActivity.ColorTitle ct;
            public RoutesActivity routesAct;
            public TerminalActivity termAct;
            public Action okButtonHandler;
            public BarcodeFilter BarcodeFilter { get; internal set; }
            public CancelHandler CancelHandler { get; internal set; }

            public ScanParams(string title, Action<(string, string)> handleResult, bool terminalUsage = false, bool? restoreUI = null, TerminalActivity.ColorTitle ct = null, RoutesActivity routesAct = null, TerminalActivity termAct = null, Action okButtonHandler = null) {
                this.title = title;
                this.handleResult = handleResult;
                this.terminalUsage = terminalUsage;
                this.restoreUI = restoreUI;
                this.ct = ct;
                this.routesAct = routesAct;
                this.termAct = termAct;
                this.okButtonHandler = okButtonHandler;
            }
        }

        /// <summary>
        /// Camera scan for the driver side: raw MLKit results go through a BarcodeFilter before the
        /// caller's handler sees them, and justResume is passed to the activity.
        /// </summary>
        private static void StartScannPhoneDriver(ScanParams scannparams, bool justResume = false) {
            Utils.Log(Level.INFO, "StartScannPhoneDriver");

            // The filter wraps handleResult, so the caller only receives normalised barcodes that
            // are not duplicates.
            var bf = new BarcodeFilter(scannparams.routesAct, barcode => {
                scannparams.handleResult?.Invoke(barcode);
            });
            CancelHandler cancelHandler = new CancelHandler(scannparams.routesAct);

            scannparams.routesAct.StartCameraScanningWithMLKitScanner(scannparams.title, str => {
                bf.BarcodeChecks(str);
            }, cancelHandler, justResume); 
        }

        /// <summary>
        /// Camera scan for the terminal side; the scanner kind comes from DetermineScannerType for
        /// the terminal's current scan mode and sequence.
        /// </summary>
        private static void StartScannPhoneTerm(ScanParams scannparams) {

            Utils.Log(Level.INFO, "StartScannPhoneTerm");

            // DetermineScannerType returns Cam2MLKit for every scan mode.
            var scannerType = DetermineScannerType(scannparams.termAct.ScanMode, scannparams.termAct.CurrentSequence);

            // MobileVision hands the raw handler over with no BarcodeFilter; Cam2MLKit attaches a
            // filter and a cancel handler to the params; Zebra asks the terminal activity to scan
            // with the title.
            if (scannerType == Constants.AppScanningConf.MobileVision) {
                StartCameraScanningWithMobileVisionScanner(scannparams.title, scannparams.handleResult, scannparams.termAct);

            } else if (scannerType == Constants.AppScanningConf.Cam2MLKit) {

                var barcodeFilter = new BarcodeFilter(scannparams.routesAct, barcode => {
                    scannparams.handleResult?.Invoke(barcode);
                });

                var cancelHandler = new CancelHandler(scannparams.termAct);

                scannparams.BarcodeFilter = barcodeFilter;
                scannparams.CancelHandler = cancelHandler;

                scannparams.termAct.StartCameraScanningWithMLKitScanner(scannparams);

            } else if (scannerType == Constants.AppScanningConf.Zebra) {
                scannparams.termAct.Scann(scannparams.title);
            }
        }
        /// <summary>
        /// Hardware scan on the terminal: reuses the current HwScannerFragment or creates one,
        /// applies a title, routes scanner results through a BarcodeFilter, and shows the fragment
        /// when it is hidden.
        /// </summary>
        private static void StartScannHwTerm(ScanParams scannparams) {
            Utils.Log(Level.INFO, "StartScannHwTerm");
            // A live fragment is reused, so its existing cancel handler stays; the one built below
            // is used only for a new fragment.
            var scanFragment = HwScannerFragment.Current;

            var cancelHandler = new CancelHandler(scannparams.termAct); ;
            var barcodeFilter = new BarcodeFilter(scannparams.termAct, barcode => {
                scannparams.handleResult?.Invoke(barcode);
            });
            
            if (scanFragment == null)
                scanFragment = new HwScannerFragment(cancelHandler);

            // A null title keeps the fragment's current title, and a null colour title falls back
            // to the fragment's colour title; a colour title, when present, wins over the plain
            // text.
            scannparams.title = scannparams.title ?? scanFragment.TitleText;
            TerminalActivity.ColorTitle colorTitle = scannparams.ct ?? scanFragment.ColourTitleText;

            // A fresh one-slot semaphore for every terminal scan; BtnTryAgain_Click releases it
            // when it is held.
            scannparams.termAct.SemaphoreSlim = new SemaphoreSlim(1, 1);

            if (colorTitle == null) {
                scanFragment.SetTitleText(scannparams.title, null);
            } else {
                scanFragment.SetTitleText(colorTitle);
            }

            // The throw comes after the title has been set and the semaphore replaced, so those
            // changes remain when the caller receives the exception.
            if (scannparams.handleResult == null) 
                throw new Exception("Null scanresult handler");
            // Replaces any earlier result callback on a reused fragment, so results always reach
            // this scan's handler through the filter.
            scanFragment.HandleScannResult = scannRes => barcodeFilter.BarcodeChecks((scannRes.Barcode, scannRes.BarcodeType));
            if (scannparams.restoreUI != null && scannparams.restoreUI == true) {
                scanFragment.RestoreUI();
            }

            // Only a hidden fragment is placed into the terminal's fragmentalue container; a
            // visible one is updated in place.
            if (!scanFragment.IsVisible)
                scannparams.termAct.ShowFragmentOnTarget(Resource.Id.fragmentalue, scanFragment);
        }

        /// <summary>
        /// Hardware scan on the driver side: reuses or creates the HwScannerFragment and
        /// initialises it with the title and a filtered result callback, with no data text.
        /// </summary>
        private static void StartScannHwDriver(ScanParams scannparams) {

            Utils.Log(Level.INFO, "StartScannHwDriver");

            CancelHandler cancelHandler = new CancelHandler(scannparams.routesAct);

            var barcodeFilter = new BarcodeFilter(scannparams.termAct, barcode => {
                scannparams.handleResult?.Invoke(barcode);
            });

            var scanFragment = HwScannerFragment.Current;

            if (scanFragment == null)
                scanFragment = new HwScannerFragment(cancelHandler);

            // Init runs for reused and new fragments alike, so a scan started while the fragment
            // is open replaces its title and callback.
            scanFragment.Init(scannparams.title, null, scanResult => barcodeFilter.BarcodeChecks((scanResult.Barcode, scanResult.BarcodeType)));

            // RestoreUI and ShowFragment happen only for a hidden fragment. The same tag is used
            // whatever the hardware vendor.
            if (!scanFragment.IsVisible) {
                if (Utils.NonNulTrue(scannparams.restoreUI))
                    scanFragment.RestoreUI();
                scannparams.routesAct.ShowFragment(scanFragment, "ZebraScanningFragment");
            }
                
        }
        /// <summary>
        /// Maps a terminal scan mode to a scanning technology; currentSequence plays no part in the
        /// result.
        /// </summary>
        private static Constants.AppScanningConf DetermineScannerType(TerminalActivity.EScanMode scanMode, TerminalActivity.ScanSequence currentSequence) {
            switch (scanMode) {
                case TerminalActivity.EScanMode.DetachParcel:
                default:
                    return Constants.AppScanningConf.Cam2MLKit;
            }
        }


        /// <summary>
        /// Reopens the hardware scanning fragment on the driver side; it does nothing when there is
        /// no hardware manager.
        /// </summary>
        public static void DriverScannAgain(string title, Action<(string, string)> handleResult) {
            var act = RoutesActivity.CurrentRoutesAct;
            if (HwScannerManager != null) {
                if (title == null)
                    title = HwScannerFragment.Current?.TitleText;

                HwScannerFragment scanFragm;
                // A current fragment keeps its existing title and callback; only a newly created
                // one is initialised with title and handleResult. That handler is called directly,
                // without a BarcodeFilter.
                if (HwScannerFragment.Current != null) {
                    scanFragm = HwScannerFragment.Current;
                } else {
                    scanFragm = new HwScannerFragment(new CancelHandler(act));
                    scanFragm.Init(title, null, scanResult => handleResult((scanResult.Barcode, scanResult.BarcodeType)));
                }

                if (!scanFragm.IsVisible)
                    act.ShowFragment(scanFragm, "ZebraScanningFragment");
            }
        }

        /// <summary>
        /// Lock object that serialises EndScanning calls from different threads.
        /// </summary>
        static object _endScanLck = new object();

        /// <summary>
        /// Closes any open scan: notifies the optional result user, shows the action bar again,
        /// pops a running MLKit fragment, and then ends hardware scanning for the side recorded in
        /// LastScannTerminalUsage.
        /// </summary>
        public static void EndScanning(IScannResultUser srUser = null, bool clearUIDatas = true) {
            // Holding the lock stops two overlapping calls from popping the back stack twice.
            lock (_endScanLck) {

                if (srUser != null) {
                    srUser.EndScanning();
                }
                // The active activity must be an AppCompatActivity, because the cast and
                // SupportActionBar depend on it.
                var activity = (AppCompatActivity)Utils.GetActiveActivity();

                activity.RunOnUiThread(() => {
                    activity.SupportActionBar.Show();
                });

                // Both fragment references are read once here; a fragment disposed in the meantime
                // makes the visibility check throw ObjectDisposedException, which is silently
                // ignored.
                var scannFrag = MLKitScannFragment.Current;
                var scannFrag2 = HwScannerFragment.Current;

                try {
                    // ClearUIOnStop is set before PopBackStack so the fragment's stop handling
                    // already sees the wanted value; a fragment that is not running is left open
                    // and a warning is logged.
                    if (scannFrag != null && scannFrag.IsVisible) {
                        scannFrag.ClearUIOnStop = clearUIDatas;

                        if (scannFrag.Running)
                            scannFrag.PopBackStack();
                        else
                            Utils.Log(Level.WARN, "Not closing MLKitFragment since it is not running");
                    }
                } catch (ObjectDisposedException) {
                }

                // The hardware end step depends on which side started the last scan, not on which
                // activity is active now.
                if (HwScannerManager != null) {
                    if (LastScannTerminalUsage)
                        EndHwScannerScanningTerminal();
                    else
                        EndHwScannerScanningRoutesApp();
                }
            }
        }

        public static void CleanMobVisFrag() {
        }

        /// <summary>
        /// Disposes the driver activity's MLKit fragment after a 250 ms delay on a background task,
        /// then wakes every thread waiting on the fragment's create/destroy lock. Disposal errors
        /// are swallowed, and the pulse in finally runs even then.
        /// </summary>
        public static void CleanMLKitFrag() {
            Task.Run(async () => {
                // The delay lets the fragment's own teardown start before it is disposed.
                await Task.Delay(250);
                try {

                    var routesAct = RoutesActivity.CurrentRoutesAct;
                    if (routesAct != null && routesAct.MLKitScannFragment != null) {
                        routesAct.MLKitScannFragment.Dispose();
                        routesAct.MLKitScannFragment = null;
                    }
                }
                catch (Exception) {
                }
                finally {
                    // PulseAll must run while holding the lock. It is posted to the UI thread of
                    // the last scan's activity when there is one, and otherwise runs on the
                    // background thread.
                    if (LastActivity != null) {
                        LastActivity.RunOnUiThread(() => {
                            lock (MLKitScannFragment.CreateDestroyLock)
                                Monitor.PulseAll(MLKitScannFragment.CreateDestroyLock);
                        });
                    } else {
                        lock (MLKitScannFragment.CreateDestroyLock)
                            Monitor.PulseAll(MLKitScannFragment.CreateDestroyLock);
                    }
                }
            });

        }

        internal static void MarkMobileVisionScanningAsFinishedFromCurrentThread() {
            var routesAct = RoutesActivity.CurrentRoutesAct;
        }

        internal static void ResumeMobileVisionScanning() {
            var routesAct = RoutesActivity.CurrentRoutesAct;
        }

        /// <summary>
        /// Only the terminal side is handled. The hardware fragment's info bar is hidden when
        /// hardware scanning is in use there; otherwise the MLKit fragment's bar is hidden when
        /// ScannerMsgUtil says the scan mode uses it.
        /// </summary>
        public static void HideScannerMessage(bool termUsage = false) {
            var routesAct = RoutesActivity.CurrentRoutesAct;
            if (termUsage) {
                var scanFragment = HwScannerFragment.Current;
                if (HwScannerManager != null && ScanningManager.HwScannerInUseTerminal && scanFragment != null) {
                    scanFragment.HideInfoMessage(TerminalActivity.Current);                        
                } else if (ScannerMsgUtil.Terminal.ShowMessageUseMLKitVisionMsg(TerminalActivity.Current.ScanMode)) {
                    MLKitScannFragment.Current.HideInfoMessage(TerminalActivity.Current);
                }
            }
        }

        /// <summary>
        /// Terminal-only notification: goes to the hardware fragment when a scanner exists, is
        /// enabled for the terminal and has a current fragment; otherwise to the current MLKit
        /// fragment. A driver-side call does nothing.
        /// </summary>
        public static void ShowScannerNotification(string msg, InfoMessageType msgType, bool terminalUsage = false) {
            if (terminalUsage) {
                var scanFragment = HwScannerFragment.Current;
                if (HwScannerAvailable && ScanningManager.HwScannerInUseTerminal && scanFragment != null) {
                    scanFragment.ShowScannerNotification(msg, msgType);
                } else {
                    MLKitScannFragment.Current.ShowScannerNotification(msg, msgType);
                }
            }
        }

        /// <summary>
        /// The terminal with an enabled hardware scanner only runs the terminal hardware end
        /// routine; every other case goes through the full EndScanning.
        /// </summary>
        public static void EndScanningWithScanner(bool terminalUsage = false, bool clearUIDatas = true) {
            if (terminalUsage) {
                var term = TerminalActivity.Current;
                // Both conditions must hold; a detected scanner with HwScannerInUseTerminal off is
                // ended like a camera scan.
                if (HwScannerAvailable && ScanningManager.HwScannerInUseTerminal) {
                    EndHwScannerScanningTerminal(clearUIDatas);
                } else {
                    EndScanning(null, clearUIDatas);
                }
            } else {
                EndScanning(null, clearUIDatas);
            }
        }

        /// <summary>
        /// Clears the driver activity's scan data on its UI thread.
        /// </summary>
        public static void EndHwScannerScanningRoutesApp(bool clearUIDatas = true) {
            var ract = RoutesActivity.CurrentRoutesAct;

            ract.RunOnUiThread(() => {
                ract.ClearDatas();
            });
        }
        /// <summary>
        /// Leaves hardware scanning on the terminal. Everything runs in one UI-thread block: action
        /// bar, clear flag, navigation, and finally the mode reset.
        /// </summary>
        public static void EndHwScannerScanningTerminal(bool clearUIDatas = true) {
            var act = TerminalActivity.Current;
            act.RunOnUiThread(() => {
                act.SupportActionBar.Show();
                if (HwScannerFragment.Current != null)
                    HwScannerFragment.Current.ClearOnStop = clearUIDatas;
                // Barcode-collecting modes stop the timed sending, restore the app name title and
                // go back one fragment; every other mode returns to the main fragment.
                if (act.ScanMode == TerminalActivity.EScanMode.ScanPackageBarcodes || act.ScanMode == TerminalActivity.EScanMode.FreeException) {
                    act.StopTimedBarcodesSending();
                    act.SupportActionBar.Title = act.GetString(Resource.String.appName);
                    act.ShowPreviousFragment();
                } else {
                    act.ReturnToMainFragment();
                }
                // Reset last, so the branch above still sees the mode that was active.
                act.ScanMode = TerminalActivity.EScanMode.None;
            });
        }

        /// <summary>
        /// Hides the terminal info message on the hardware fragment when one is current, or else on
        /// the MLKit fragment.
        /// </summary>
        public static void HideScannerInfoMessage(TerminalActivity trmAct) {
            if (HwScannerAvailable && ScanningManager.HwScannerInUseTerminal) {
                HwScannerFragment.Current?.HideInfoMessage(trmAct);
            } else {
                MLKitScannFragment.Current.HideInfoMessage(trmAct);
            }
        }

        /// <summary>
        /// Message kinds used for colouring: in SetInfoMsg, Success is green, Error red, Stats the
        /// info colour, and Info keeps the bar's previous background.
        /// </summary>
        public enum InfoMessageType {
            Success,
            Error,
            Info,
            Stats
        }

        /// <summary>
        /// Dispatches by side; showToast and extraTime matter on the driver path, while hideTitle
        /// and hideInfo apply only to the terminal path.
        /// </summary>
        public static void ShowScannerMessage(string txt, InfoMessageType msgType, bool showToast = false, int extraTime = 0, bool termUsage = false, bool hideTitle = true, bool hideInfo = false) {
            if (termUsage)
                ShowScannerMsgTerminal(txt, msgType, showToast, extraTime, hideTitle, hideInfo);
            else
                ShowScannerMsgDriver(txt, msgType, showToast, extraTime);
        }

        /// <summary>
        /// Same test used throughout: a hardware scanner counts as available whenever a manager was
        /// created.
        /// </summary>
        public static bool HwScannerAvailable => HwScannerManager != null;

        /// <summary>
        /// Terminal message with three targets in order: the hardware fragment, the MLKit fragment
        /// when ScannerMsgUtil allows it for the current scan mode, or the activity's overlay info
        /// bar. Any exception is logged and swallowed.
        /// </summary>
        private static void ShowScannerMsgTerminal(string txt, InfoMessageType msgType, bool showToast, int extraTime, bool hideTitle = true, bool hideInfo = false) {

            try {							
				bool hwManAvl = HwScannerManager != null;
			    var scanFragment = HwScannerFragment.Current;
			    // With hideInfo set, this call hides the hardware fragment's info bar instead of
			    // showing txt.
			    if (hwManAvl && HwScannerInUseTerminal && scanFragment != null) {
                    if (!hideInfo) {
                        scanFragment.ShowInfoMessage(txt, msgType, hideTitle);
                    }
                    else {
                        scanFragment.HideInfoMessage(TerminalActivity.Current);
                    }
                }
			    else if (ScannerMsgUtil.Terminal.ShowMessageUseMLKitVisionMsg(TerminalActivity.Current.ScanMode)) {
                    // The current MLKit fragment is used without a null check.
                    var mlKitFragment = MLKitScannFragment.Current;
                    mlKitFragment.ShowInfoMessage(txt, msgType, hideTitle);
                } else {
                    // Fallback overlay: Success is green, and every other type is red.
                    var ttv = TerminalActivity.Current.OverLayInfoBar;
				    ttv.Text = txt;
				    ttv.Visibility = ViewStates.Visible;

				    if (msgType == InfoMessageType.Success)
					    ttv.SetBackgroundResource(Resource.Color.GreenMsgColor);
				    else
					    ttv.SetBackgroundResource(Resource.Color.FancyBGRed);
				}

			}
			catch (Exception e) {
				Utils.Log(e);
			}
        }

        /// <summary>
        /// Driver message. With hardware: a notification on the visible fragment, otherwise a
        /// dialog when a debugger is attached or a short toast. Without hardware: a long toast or a
        /// notification on the MLKit fragment.
        /// </summary>
        private static void ShowScannerMsgDriver(string txt, InfoMessageType msgType, bool showToast, int extraTime) {
            var routesAct = RoutesActivity.CurrentRoutesAct;
            if (HwScannerManager != null) {
                var scanFragment = HwScannerFragment.Current;


                // A fragment that exists but is hidden counts as absent, so the text goes to a
                // dialog or toast.
                if (scanFragment != null && scanFragment.IsVisible) {
                    scanFragment.ShowScannerNotification(txt, msgType);
                } else {
                    
                    // With a debugger attached, messages show as an error dialog that stays until
                    // dismissed, instead of a toast.
                    if (Debugger.IsAttached)
                        ErrorDialogClass.ShowErrorDialog(routesAct, txt);
                    else 
                        Toast.MakeText(routesAct, txt, ToastLength.Short).Show();                        
                }
            } else {
                // The non-short-circuit | always evaluates both sides. A toast is shown when no
                // MLKit fragment exists, when the user stopped scanning and it is hidden, or when
                // showToast is true. Example: fragment visible with showToast false skips the
                // toast and goes to the notification branch.
                if (((routesAct.MLKitScannFragment == null) || (routesAct.MLKitScannFragment.UserWantsToStopScanning && !routesAct.MLKitScannFragment.IsVisible)) | showToast) {
                    try {
                        Toast.MakeText(routesAct, txt, ToastLength.Long).Show();
                    }
                    catch (Exception) {
                    }
                }
                else if (routesAct.MLKitScannFragment.IsVisible) {
                    // A fragment that exists but is neither visible nor stopped by the user gets
                    // no message at all.
                    MLKitScannFragment.Current.ShowScannerNotification(txt, msgType, extraTime);
                }
            }
        }

        /// <summary>
        /// Closes the driver scanning fragment in a retry loop. After 1500 ms, if a scanning
        /// fragment is visible, the back stack is popped and CheckIfReallyClosed checks again 750
        /// ms later, restarting this method while one is still visible. Each round takes about 2.25
        /// s until none is visible.
        /// </summary>
        internal static void TryCloseScanningFragment() {
            Task.Run(async () => {                
                await Task.Delay(1500);
                var routesAct = RoutesActivity.CurrentRoutesAct;
                if (ScanningFragmentVisible()) {
                    routesAct.RunOnUiThread(() => {
                        routesAct.SupportFragmentManager?.PopBackStack();
                    });
                    // Called right after posting the pop, so the 750 ms delay is what gives the UI
                    // thread time to apply it.
                    CheckIfReallyClosed();
                }
            });
        }

        /// <summary>
        /// Second half of the close loop; it calls TryCloseScanningFragment again only when a
        /// fragment is still visible after 750 ms.
        /// </summary>
        private static void CheckIfReallyClosed() {
            Task.Run(async () => {                
                await Task.Delay(750);
                if (ScanningFragmentVisible()) {
                    TryCloseScanningFragment();
                }
            });
        }

        /// <summary>
        /// True when the hardware fragment is visible or the driver activity's MLKit fragment
        /// exists and is visible; exceptions pass through to the caller.
        /// </summary>
        static bool ScanningFragmentVisible() {
            var routesAct = RoutesActivity.CurrentRoutesAct;
            try {
                var scannHwFrag = HwScannerFragment.Current;
                var scannFrag = (routesAct != null && routesAct.MLKitScannFragment != null && routesAct.MLKitScannFragment.IsVisible);
                if (((scannHwFrag != null && scannHwFrag.IsVisible)) || scannFrag)
                    return true;
                else
                    return false;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Shows the cancel and try-again buttons on the active scanning UI; the hardware flag is
        /// chosen per side. The last fallback makes the terminal overlay buttons visible.
        /// </summary>
        public static void ShowTryAgainButtons(bool terminalUse, TerminalActivity.EScanMode scanMode) {
            var scannHwFragment = terminalUse ? ScanningManager.HwScannerInUseTerminal : ScanningManager.HWScannerInUseDriver;
            if (ScanningManager.HwScannerAvailable && scannHwFragment) {
                if (HwScannerFragment.Current != null) {
                    HwScannerFragment.Current.ShowTryAgainButtons();
                }
            } else if (ScannerMsgUtil.Terminal.ShowMessageUseMLKitVisionMsg(scanMode)) {
                MLKitScannFragment.Current.ShowTryAgainButtons();
            } else {
                TerminalActivity.Current.ovlBtnCancel.Visibility = ViewStates.Visible;
                TerminalActivity.Current.ovlBtnTryAgain.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Sets the scanning title on the hardware fragment when one is available and enabled for
        /// the side, and otherwise on the current MLKit fragment; parcelAttachManager is not read.
        /// </summary>
        public static void SetScanningTitle(string titleText, bool terminalUse, TerminalActivity.ParcelAttachManager parcelAttachManager) {
            var scannHwFragment = terminalUse ? ScanningManager.HwScannerInUseTerminal : ScanningManager.HWScannerInUseDriver;
            if (ScanningManager.HwScannerAvailable && scannHwFragment) {
                if (HwScannerFragment.Current != null) {
                    HwScannerFragment.Current.SetTitleText(titleText);
                }
            } else {
                var fragm = MLKitScannFragment.Current;
                fragm.SetTitleText(titleText);
            }
        }

        /// <summary>
        /// Shows an info message on the hardware or MLKit fragment. Unlike nearby helpers, the
        /// hardware branch does not check HwScannerFragment.Current for null.
        /// </summary>
        public static void ShowInfoMessage(string msg, InfoMessageType msgType, bool hideTitle = true, bool terminalUse = false) {
            var scannHwFragment = terminalUse ? ScanningManager.HwScannerInUseTerminal : ScanningManager.HWScannerInUseDriver;
            if (ScanningManager.HwScannerAvailable && scannHwFragment) {
                HwScannerFragment.Current.ShowInfoMessage(msg, msgType, hideTitle);
            } else {
                MLKitScannFragment.Current.ShowInfoMessage(msg, msgType, hideTitle);
            }
        }

        /// <summary>
        /// Puts a title and an info text on the scanning UI and returns the previous title and
        /// colour title so the caller can restore them later. The MLKit branch returns a null
        /// colour title.
        /// </summary>
        public static (string, TerminalActivity.ColorTitle) SetInputTexts(string titleText, string infoTxt, bool terminalUsage = false) {
            var term = TerminalActivity.Current;
            bool regScann = true;
            string oldTitle = null;
            TerminalActivity.ColorTitle oldColorTitle = null;
            var scannHwFragment = terminalUsage ? ScanningManager.HwScannerInUseTerminal : ScanningManager.HWScannerInUseDriver;
            if (ScanningManager.HwScannerAvailable && scannHwFragment) {
                var scannFrag = HwScannerFragment.Current;
                oldTitle = scannFrag.TitleText;
                oldColorTitle = scannFrag.ColourTitleText;
                // The hardware fragment gets an empty title, and both texts go into the data line.
                // For example, "A" and "B" become "A\n\nB".
                scannFrag.SetTitleText("", titleText + "\n\n" + infoTxt);
            } else if (regScann) {
                // regScann is always true, so this branch runs whenever the hardware branch does
                // not; OverrideTitleHide keeps the MLKit title visible while notifications appear.
                var scannFrag = MLKitScannFragment.Current;
                oldTitle = scannFrag.TitleTxt;
                scannFrag.OverrideTitleHide = true;
                scannFrag.SetTitleText(titleText, infoTxt);
                scannFrag.mData.Visibility = ViewStates.Visible;
            }

            // The tuple holds the pre-call state; callers pass it back to the title setters to
            // undo these texts.
            return (oldTitle, oldColorTitle);
        }

        public static void StartCameraScanningWithMobileVisionScanner(string title, Action<(string, string)> handleResult, AppCompatActivity act) {
        }

        /// <summary>
        /// The activity of the side that started the latest scan; CancelHandler.Activity and
        /// ScannUINotifs use it when a fragment has no activity.
        /// </summary>
        public static AppCompatActivity LastActivity => (LastScannTerminalUsage) ? TerminalActivity.Current : (AppCompatActivity)RoutesActivity.Current;

        /// <summary>
        /// Handles the scanning cancel button: decides by activity type whether to confirm, wait or
        /// end, and then always processes buffered alerts.
        /// </summary>
        public class CancelHandler {
            /// <summary>
            /// Resolved at each access from LastActivity, so it follows the side recorded by the
            /// most recent StartScan.
            /// </summary>
            public Android.App.Activity Activity => LastActivity;

            public IScannFragmentUIControl ScannFragment {
                get => _scannFragment;
                set => _scannFragment = value;
            }
            /// <summary>
            /// Set from outside; the cancel routines below call it without null checks, so it must
            /// be assigned before a cancel click arrives.
            /// </summary>
            private IScannFragmentUIControl _scannFragment;

            public CancelHandler(Android.App.Activity activity = null) {

			}

			/// <summary>
			/// Dispatches on the runtime type of act. The two manager calls afterwards run in every
			/// case, including a null act, which is only logged.
			/// </summary>
			public void BtnCancel_Click(object sender, EventArgs e, Android.App.Activity act) {
                if (act != null) {
                    if (act is TerminalActivity trmAct)
                        HandleBtnCancelClickInTerminalApp();
                    else if (act is RoutesActivity routesAct)
                        HandleBtnCancelClickInDriverApp();
                } else {
                    Utils.Log(Level.WARN, "Disposed state cancel button handling");
                }

                // Runs after the side-specific handling, so buffered alerts appear once the cancel
                // decision has been made.
                MessagingMngr.Instance.AlertMsgMngr.CheckBufferedMsg();
                OverflowMngr.Instance.OkButtonHandler();
            }

			/// <summary>
			/// Driver-side cancel. Outside package scanning it ends scanning directly. In package
			/// scanning it waits while barcodes are being sent, asks for confirmation when a retry
			/// is pending, or else ends normally.
			/// </summary>
			private void HandleBtnCancelClickInDriverApp() {
				// Read before the buttons are hidden, because hiding changes the answer.
				bool tryAgainVisible = _scannFragment.IsTryAgainVisible();
				_scannFragment.HideTryAgainButtons();
				var routesAct = Activity as RoutesActivity;
				// Only package-barcode scanning has unsent data worth protecting; every other mode
				// ends the scan at once.
				if (routesAct.ScanMode == RoutesActivity.EScanMode.ScanPackageBarcodes) {
					if (routesAct.SendingBarcodesToBackend) {
						_scannFragment.ShowScannerNotification(Activity.GetString(Resource.String.Barcodes_sending), ScanningManager.InfoMessageType.Success);
						return;
					} else if (tryAgainVisible) {
						// The count chooses singular or plural wording: 1 gives the singular text
						// and 2 or more the plural; the number itself is put in front.
						string countStr = routesAct.NotSentBarcodesCount > 1 ? "kpl lähettämättömiä viivakoodeja. Oletko varma, että näitä EI merkitä perille viedyksi?" : "lähettämätön viivakoodi. Oletko varma, että sitä EI merkitä perille viedyksi?";
						string msg = $"{routesAct.NotSentBarcodesCount} {countStr}\n\n";
						msg += routesAct.NotSentBarcodesCount > 1 ? "Jos vastaat Kyllä niin lähettääksesi nämä viivakoodit ne täytyy skannata uudelleen.\n\n" : "Jos vastaat Kyllä niin lähettääksesi tämän viivakoodin se täytyy skannata uudelleen.\n\n";
						msg += "Muussa tapauksessa valitse Ei ja korjaa lähetyksen estymisen syy. Esim. varmista että verkkoyhteys on kunnossa.\n\nPaina sitten Yritä uudelleen -painiketta, jolloin viivakoodit yritetään lähettää uudelleen.\n\n";
						// Yes ends MLKit scanning and drops the unsent barcodes; No brings the
						// try-again buttons back, since they were hidden above.
						YesNoDialog yesNoDialog = new YesNoDialog("Lähettämättömiä viivakoodeja", msg, (senderAlert, args) => {
							routesAct.EndCameraScanningWithMLKitScanner();
						}, (senderAlert, args) => {
							_scannFragment.ShowTryAgainButtons();
						}, routesAct);
						yesNoDialog.Show();
					} else {
						// Ei vielä lähettämättömiä viivakoodeja
						_scannFragment.UserWantsToStopScanning = true;
						// Marks the stop first, so end-of-scan code that reads
						// UserWantsToStopScanning sees the user's choice.
						routesAct.HandleScanningEnd();
					}

				} else
					ScanningManager.EndScanningWithScanner(false);
			}
            /// <summary>
            /// Terminal-side cancel; a pending unit-load suggestion takes precedence and consumes
            /// the click.
            /// </summary>
            private void HandleBtnCancelClickInTerminalApp() {
                var trmAct = Activity as TerminalActivity;

				bool tryAgainVisible = _scannFragment.IsTryAgainVisible();
				_scannFragment.HideTryAgainButtons();

				// Returns before any scan mode handling when the suggestion handler reports that
				// it dealt with the cancel.
				if (UnitLoadSuggestionHandler.HandleUnitLoadSuggestionCancel(trmAct))
                    return;

                // In package scanning the timed sending is stopped before any decision. After
                // that, unsent barcodes require confirmation while a retry is pending, or are
                // posted once; the scan ends only if that post succeeds.
                if (trmAct.ScanMode == TerminalActivity.EScanMode.ScanPackageBarcodes) {
					if (trmAct.SendingBarcodesToBackend) {
						_scannFragment.ShowInfoMessage("Odota hetki. Lähetetään viivakoodeja.", InfoMessageType.Success);
						return;
					} else {
                        // Stopped first so no timed send starts while the dialog or the final post
                        // is running.
                        trmAct.StopTimedBarcodesSending();
                        if (tryAgainVisible) {

							string countStr = trmAct.NotSentBarcodesCount > 1 ? "kpl lähettämättömiä viivakoodeja. Oletko varma, että viivakoodeja ei lähetetä?" : "lähettämätön viivakoodi. Oletko varma, että viivakoodia ei lähetetä?";
							string msg = $"{trmAct.NotSentBarcodesCount} {countStr}\n\n";
							msg += trmAct.NotSentBarcodesCount > 1 ? "Jos vastaat Kyllä niin lähettääksesi nämä viivakoodit ne täytyy skannata uudelleen.\n\n" : "Jos vastaat Kyllä niin lähettääksesi viivakoodin se täytyy skannata uudelleen.\n\n";
							msg += "Muussa tapauksessa valitse Ei ja sitten Yritä uudelleen\n\n";
							YesNoDialog yesNoDialog = new YesNoDialog("Lähettämättömiä viivakoodeja", msg, (senderAlert, args) => {
								trmAct.EndScanningWithScanner(true);
							}, (senderAlert, args) => {
								_scannFragment.ShowTryAgainButtons();
							}, trmAct);
							yesNoDialog.Show();
						} else {
							_scannFragment.UserWantsToStopScanning = true;
							// The post runs on a background task; if it fails, scanning stays open
							// and nothing else is shown here.
							if (trmAct.NotSentBarcodesCount > 0) {
                                Task.Run(async () => {
                                    bool success = await trmAct.PostParcelBarcodesAsync();
                                    
                                    if (success)
                                        trmAct.EndScanningWithScanner(true);
								});
							} else
								trmAct.EndScanningWithScanner(true);
						}
					}

                } else {
                    trmAct.EndScanningWithScanner(true);
                }



            }

        }

        

        /// <summary>
        /// Normalises raw scanner or camera results and suppresses repeats before calling the
        /// handler. It strips prefixes and end characters, rejects PDF417, unallowed characters and
        /// invalid types, shortens known carrier formats, and blocks the same code within 2 s
        /// except for Code39.
        /// </summary>
        public class BarcodeFilter {
            public BarcodeFilter(Activity activity, Action<(string, string)> scanHandler) {
                Activity = activity;
                _scanHandler = scanHandler;
            }
            public Activity Activity { get; }

            /// <summary>
            /// Guard that drops a result arriving while BarcodeChecks is still processing the
            /// previous one; finally always resets it.
            /// </summary>
            bool _handlingBarcode = false;
            /// <summary>
            /// Last code handed on, after normalising; set to null 2 s later by
            /// SetPreviousBarcodeTimeOut unless a newer code replaced it.
            /// </summary>
            string _previousBarCode;
            Action<(string barcode, string barcodeType)> _scanHandler;

            /// <summary>
            /// Kept so a new invalid-type toast cancels the one still on screen instead of
            /// stacking.
            /// </summary>
            private Toast _invalidBarCodeTypeToast;
            /// <summary>
            /// Controls stripping of the three-character "]C1" prefix; it starts true and is not
            /// changed in this class.
            /// </summary>
            private bool _removeCode128IdentifierFromResult = true;
            /// <summary>
            /// Separate 1500 ms checkers for camera-scanned Code128 longer than 28 characters and
            /// for new Code39 codes; the handler runs only when AlreadyHandledHandling returns
            /// true.
            /// </summary>
            private CodeAlreadyHandledUtil Code128Over28Len = new CodeAlreadyHandledUtil(1500);
            private CodeAlreadyHandledUtil Code39Catcher = new CodeAlreadyHandledUtil(1500);

			/// <summary>
			/// Full pipeline for one result. Example: Code128 "]C1123456789X" loses the prefix to
			/// give "123456789X", then the non-digit end to give "123456789". Being under 29
			/// characters and different from the last code, it is then checked for TNT and FedEx
			/// formats and handed on. An empty barcode fails at the last-character read and is
			/// logged in the catch.
			/// </summary>
			public void BarcodeChecks((string barcode, string barcodeType) scanRes) {
				string barcodeStr = scanRes.barcode;

				// Results that arrive during processing are dropped, not queued.
				if (_handlingBarcode)
					return;
				try {
					_handlingBarcode = true;
					// Spaces are removed before every check, so "12 34" is handled as "1234".
					barcodeStr = barcodeStr.Replace(" ", "");

					if (scanRes.barcodeType.Equals("PDF417", StringComparison.InvariantCultureIgnoreCase))
						return; // Estetään PDF417 vieminen eteenpäin, koska vaikka se toimiikin tota skannausta varten niin sen validointi aiheuttaa pointerin

					// A barcode with characters outside the allowed set shows a toast listing them
					// and goes no further; _previousBarCode is not updated.
					var unalowedCharsCheck = BarCodeValidator.ContainsUnallowedChars(barcodeStr);
					bool unallowedChars = unalowedCharsCheck.Item1;
					var unallowedCharsList = unalowedCharsCheck.Item2;

					if (unallowedChars) {
						BarCodeValidator.ShowUnallowedCharsToast(Activity, unallowedCharsList);
						return;
					}

					// Strips "]C1" before any type-based trimming, so the last-character test
					// below sees only the barcode data.
					if (_removeCode128IdentifierFromResult && barcodeStr.StartsWith("]C1"))
						barcodeStr = barcodeStr.Substring(3);

					// Type comparisons ignore case, and a null type counts as none of these three.
					bool uselessEndChars = scanRes.barcodeType?.Equals("Code128", StringComparison.InvariantCultureIgnoreCase) ?? false;
					bool codaBar = scanRes.barcodeType?.Equals("CodaBar", StringComparison.InvariantCultureIgnoreCase) ?? false;
					bool code39 = scanRes.barcodeType?.Equals("Code39", StringComparison.InvariantCultureIgnoreCase) ?? false;
					// Read before Code128 trimming; if the string is empty this throws, and the
					// catch logs it.
					char lastChar = barcodeStr[barcodeStr.Length - 1];

					// For Code128 only, one trailing non-digit is dropped: "12345A" becomes
					// "12345", while "123456" is unchanged.
					if (uselessEndChars) {
						if (lastChar < '0' || lastChar > '9')
							barcodeStr = barcodeStr.Substring(0, barcodeStr.Length - 1);

					}
					// A barcode of invalid type only shows the toast; it falls through to the
					// final else, where nothing is passed on, and still becomes _previousBarCode.
					bool invalidType = BarCodeValidator.IsInvalidType(barcodeStr, scanRes.barcodeType);

					// The toast is posted on the active activity's UI thread because results may
					// arrive on other threads.
					if (invalidType) {
						var act = Utils.GetActiveActivity();
						act.RunOnUiThread(() => {
							if (_invalidBarCodeTypeToast != null)
								_invalidBarCodeTypeToast.Cancel();
							_invalidBarCodeTypeToast = Toast.MakeText(act, Resource.String.Fail_barcode, ToastLength.Long);
							_invalidBarCodeTypeToast.Show();
						});
					}

					// Long Code128 codes skip the 2 s repeat check and return before
					// _previousBarCode is updated, so they never block later scans.
					if ((!invalidType) && uselessEndChars && barcodeStr.Length > 28) {
						// Hardware results are handed on directly, while camera results pass
						// Code128Over28Len first. A FedEx code is cut to characters 20 to 33
						// without leading zeros; for example, a 14-character slice
						// "00001234567890" becomes "1234567890".
						if (ScanningManager.HwScannerAvailable == true) {

							if (BarCodeValidator.IsFedExBarCode(barcodeStr)) {
								barcodeStr = barcodeStr.Substring(20, 14).TrimStart('0');
								scanRes.barcode = barcodeStr;
							}

							_scanHandler?.Invoke(scanRes);
						} else {
							// Only a camera read that passes the 1500 ms checker reaches the
							// handler.
							if (Code128Over28Len.AlreadyHandledHandling(barcodeStr)) {
								if (BarCodeValidator.IsFedExBarCode(barcodeStr)) {
									barcodeStr = barcodeStr.Substring(20, 14).TrimStart('0');
									scanRes.barcode = barcodeStr;
								}

								_scanHandler?.Invoke(scanRes);
							}
						}
						// Skips the _previousBarCode update and the timer below.
						return;
					} else if (!invalidType && barcodeStr != _previousBarCode && !code39) {
						// Different from the last code and not Code39: CodaBar is trimmed by
						// CodaBarPreparation; otherwise TNT codes keep characters 4 to 14 (11
						// characters), and FedEx codes are cut as in the long Code128 case.
						if (codaBar)
							barcodeStr = CodaBarPreparation(barcodeStr);
						else if (BarCodeValidator.IsTNTOyBarCode(barcodeStr)) {
							// Yritetään löytää tunnetusta vaihtoehdosta validi viivakoodi jos mahdollista
							barcodeStr = barcodeStr.Substring(4, 11);
						} else if (BarCodeValidator.IsFedExBarCode(barcodeStr)) {
							barcodeStr = barcodeStr.Substring(20, 14).TrimStart('0');
						}
						// Writes the reshaped string back into the tuple copy so the handler gets
						// the processed value together with the original type.
						scanRes.barcode = barcodeStr;
						_scanHandler?.Invoke(scanRes);
					} else {
						// Jotta yrittäminen ei keskeydy, Tekee Code39-skannayksen prosessoimisen kokonaisuudessaan silloin
						// kun se on ollut äskettäinen
						if (!invalidType && code39) {
							// Code39 is normalised first and then compared with the last code. An
							// equal code is handed on again immediately, so a repeated scan is
							// processed completely; a new one must pass Code39Catcher.
							barcodeStr = Code39Preparation(barcodeStr);
							scanRes.barcode = barcodeStr;
							// Non-Code39 repeats within 2 s of the last code reach this else and
							// are dropped.
							if (_previousBarCode == barcodeStr) {

                                _scanHandler?.Invoke(scanRes);
							} else {
                                if (Code39Catcher.AlreadyHandledHandling(barcodeStr)) {
                                    _scanHandler?.Invoke(scanRes);
								}
							}
						}
					}

					// Runs for every result that reached this point except long Code128, including
					// invalid-type and dropped repeats, so each one resets the 2 s window.
					_previousBarCode = barcodeStr;
					SetPreviousBarcodeTimeOut(barcodeStr);

				} catch (Exception e) {
					Utils.Log(Level.FATAL, e.ToString());
				} finally {
					_handlingBarcode = false;
				}
			}

			/// <summary>
			/// CodaBar cleanup. An 18-character code wrapped in B and D loses both letters, and any
			/// 16-character code loses its last 4. Example: "B1234567890123456D" gives
			/// "1234567890123456" and then "123456789012"; a 12-character code is returned
			/// unchanged.
			/// </summary>
			private string CodaBarPreparation(string barcodestr) {
                int len = barcodestr.Length;
                if (len == 18 && barcodestr.StartsWith("B") && barcodestr.EndsWith("D")) {
                    barcodestr = barcodestr.Substring(1, 16);
                }
                len = barcodestr.Length;
                // Also applies to codes that were already 16 characters long without the B and D
                // wrapper.
                if (len == 16)
                    return barcodestr.Substring(0, len - 4); ;
                
                return barcodestr;
            }

            /// <summary>
            /// Code39 cleanup. A pair of asterisks is removed, as "*ABC123*" becomes "ABC123".
            /// Otherwise, two letters at each end are removed: "AB12345CD" (9 characters) becomes
            /// "12345". Any other form is returned as is.
            /// </summary>
            private string Code39Preparation(string barcodestr) {
                int len = barcodestr.Length;
                if (barcodestr.StartsWith("*") && barcodestr.EndsWith("*")) {
                    return barcodestr.Substring(1, len - 2);
                }
                // Both two-letter ends must be letters; "AB12345" keeps its letters because its
                // end is digits. Strings shorter than 2 characters make ElementAt throw, which
                // BarcodeChecks catches.
                bool start = char.IsLetter(barcodestr.ElementAt<char>(0)) && char.IsLetter(barcodestr.ElementAt<char>(1));
                bool end = char.IsLetter(barcodestr.ElementAt<char>(len - 1)) && char.IsLetter(barcodestr.ElementAt<char>(len - 2));
                if (start && end)
                    return barcodestr.Substring(2, len - 4);
                
                return barcodestr;
            }

            /// <summary>
            /// Starts a one-off 2000 ms timer that clears _previousBarCode if it still holds this
            /// code; a newer code is left for its own timer to clear.
            /// </summary>
            private void SetPreviousBarcodeTimeOut(string barcodestr) {
                Timer barcodeClearTimer = new Timer(2000);
                // Elapsed runs on a thread-pool thread; the timer stops and disposes itself there,
                // so each call creates exactly one short-lived timer.
                barcodeClearTimer.Elapsed += (s, e) => {
                    barcodeClearTimer.Stop();
                    barcodeClearTimer.Dispose();
                    if (_previousBarCode == barcodestr)
                        _previousBarCode = null;
                };
                barcodeClearTimer.Start();
            }

        }

        /// <summary>
        /// UI contract that CancelHandler uses through its ScannFragment property: stop flag,
        /// running state, pause and continue, try-again buttons, messages, titles and UI restore.
        /// </summary>
        public interface IScannFragmentUIControl {
            bool UserWantsToStopScanning { get; set; }

            bool Running { get; }

            void ContinueScanning();            

            void PauseScanning();

            bool IsTryAgainVisible();

            void HideTryAgainButtons();

            void ShowScannerNotification(object value, InfoMessageType success, int? extraTime = null);
            void ShowTryAgainButtons();
            void ShowInfoMessage(string v, InfoMessageType success, bool hideTitle = true);
            void HideInfoMessage(Activity activity);
            void SetTitleText(string text, string data);
            void RestoreUI();
        }


        /// <summary>
        /// Texts and message state of the scanning UI, stored so RestoreUI can rebuild the views
        /// after the fragment is recreated.
        /// </summary>
        public class ScannUIStash {
            public string TitleText { get; set; } = "Lue kollilappu";
            public string DataText { get; set; }
            public string MsgText { get; set; }
            public string InfoText { get; set; }
            public InfoMessageType InfoMessageType { get; set; }
            public TerminalActivity.ColorTitle ColorTitle { get; set; }
        }

        /// <summary>
        /// Helper that a scanning fragment composes. It binds the fragment's title, data, info and
        /// notification views, posts every change to the UI thread, and records the texts in the
        /// shared Stash.
        /// </summary>
        public class ScannUINotifs {

            /// <summary>
            /// Static and therefore shared by all instances; each new ScannUINotifs replaces it, so
            /// stashed texts belong to the most recently created helper.
            /// </summary>
            static public ScannUIStash Stash;

            /// <summary>
            /// One timer per helper, created on first use. The overload that creates it fixes its
            /// Elapsed behaviour for all later notifications.
            /// </summary>
            protected Timer notificationTimer;

            protected TextView Title { get; set; }
            protected TextView InfoBar { get; set; }
            public TextView Data { get; protected set; }
            protected TextView NotificationTextView { get; set; }
            public static TerminalActivity.ParcelAttachManager ParcelAttachManager { get; internal set; }

            protected AndroidX.Fragment.App.Fragment parent;

            /// <summary>
            /// Must run before the other methods, which use Title, InfoBar, Data,
            /// NotificationTextView and the buttons without null checks.
            /// </summary>
            public void OnCreateView(View view, AndroidX.Fragment.App.Fragment pParent) {

                this.parent = pParent;

                Title = view.FindViewById<TextView>(Resource.Id.txtTitle);
                InfoBar = view.FindViewById<TextView>(Resource.Id.tvHWInfoMsg);
                Data = view.FindViewById<TextView>(Resource.Id.txtData);
                NotificationTextView = view.FindViewById<TextView>(Resource.Id.mlinfotxt);

                // Try-again starts hidden, and its click is wired here once per view creation.
                BtnCancel = view.FindViewById<Button>(Resource.Id.btnBrarolixKorvaa);
                BtnTryAgain = view.FindViewById<Button>(Resource.Id.btnTryAgain);
                BtnTryAgain.Visibility = ViewStates.Gone;
                BtnTryAgain.Click += BtnTryAgain_Click;

            }

            protected string dataTxt = string.Empty;

            /// <summary>
            /// Resets the shared Stash to the default title with empty data and info, and keeps the
            /// fragment's pause and continue actions for the try-again logic.
            /// </summary>
            public ScannUINotifs(AndroidX.Fragment.App.Fragment pParent, Action pauseScanning, Action continueScanning) {

                Stash = new ScannUIStash {
                    TitleText = "Lue kollilappu",
                    DataText = "",
                    InfoText = "",
                };

                this.parent = pParent;
                this.PauseScanning = pauseScanning;
                this.ContinueScanning = continueScanning;
            }


            protected Button BtnCancel { get; set; }
            protected Button BtnTryAgain { get; set; }

            /// <summary>
            /// Stores the colour title and applies its background, text and visibility. The outer
            /// post only checks that the fragment still has a view and an activity.
            /// </summary>
            private void SetColorTitleText(TerminalActivity.ColorTitle colorTitle) {
                Stash.ColorTitle = colorTitle;

                var aa = parent.Activity as Android.App.Activity;
                aa?.RunOnUiThread(() => {
                    if (Title != null && parent.Activity != null) {
                        var act = parent.Activity as Activity;
                        act?.RunOnUiThread(() => {
                            Title.SetBackgroundResource(colorTitle.Colour);
                            Title.Text = colorTitle.Title;
                            Title.Visibility = ViewStates.Visible;
                        });
                    }
                });
            }


            /// <summary>
            /// Stores the text and shows it on a transparent background; if the fragment has no
            /// activity, only the stash changes.
            /// </summary>
            private void SetTitleText(string text) {
                Stash.TitleText = text;
                var aa = parent.Activity as Activity;
                aa?.RunOnUiThread(() => {

                    if (Title != null) {
                        Title.Text = text;
                        Title.Visibility = ViewStates.Visible;
                        Title.SetBackgroundColor(Android.Graphics.Color.Transparent);
                    }
                });
            }

            /// <summary>
            /// A null or empty data string hides the data view, and the stash records the new value
            /// even then.
            /// </summary>
            private void SetDataText(string data) {
                Stash.DataText = data;

                if (!String.IsNullOrEmpty(data)) {
                    var aa = parent.Activity as Activity;
                    aa?.RunOnUiThread(() => {

                        if (Data != null && data != null) {
                            Data.Text = data;
                            Data.Visibility = ViewStates.Visible;
                            Data.SetBackgroundColor(Android.Graphics.Color.Transparent);
                        } else if (Data != null) {
                            Data.Visibility = ViewStates.Gone;
                        }
                    });

                } else {
                    var aa = parent.Activity as Activity;
                    aa?.RunOnUiThread(() => {
                        if (Data != null) {
                            Data.Visibility = ViewStates.Gone;
                            Data.SetBackgroundColor(Android.Graphics.Color.Transparent);
                        }
                });
                }
            }


            /// <summary>
            /// Public two-part title setter, run on the UI thread of the fragment's activity or
            /// else LastActivity. When both are null nothing changes, not even the stash. Errors
            /// inside are logged.
            /// </summary>
            public virtual void SetTitleText(string text, string data = null) {
                Action changeTitleText = () => {
                    try {
                        SetTitleText(text);
                        SetDataText(data);
                    }
                    catch (Exception e) {
                        Utils.Log(e);
                    }
                };

                // Lets title updates work while the fragment is detached, as long as a scan side
                // has an activity.
                var activity = parent.Activity ?? ScanningManager.LastActivity;

                if (activity != null) {
                    activity.RunOnUiThread(() => {
                        changeTitleText();
                    });
                }

            }


			public virtual bool UserWantsToStopScanning { get; set; }

			/// <summary>
			/// Pauses the hardware scanner before showing the buttons, so no new scans come in
			/// while the user chooses.
			/// </summary>
			public virtual void ShowTryAgainButtons() {
				var act = parent.Activity as Activity;
				act?.RunOnUiThread(() => {
					// Does nothing when no hardware manager exists; camera scanning is paused
					// through other calls.
					ScanningManager.HwScannerManager?.Pause();
					BtnCancel.Visibility = ViewStates.Visible;
					BtnTryAgain.Visibility = ViewStates.Visible;
				});
			}
			/// <summary>
			/// Hides only try-again and keeps cancel visible, so the user can still leave the scan.
			/// </summary>
			public virtual void HideTryAgainButtons() {
				var act = parent.Activity as Activity;
				act?.RunOnUiThread(() => {
					BtnTryAgain.Visibility = ViewStates.Gone;
					BtnCancel.Visibility = ViewStates.Visible;
				});
			}
			/// <summary>
			/// Reads the current view state; CancelHandler calls this before HideTryAgainButtons to
			/// remember whether a retry was pending.
			/// </summary>
			public virtual bool IsTryAgainVisible() {
				return BtnTryAgain.Visibility == ViewStates.Visible;
			} 

			/// <summary>
			/// Casts value to string and forwards to the two-argument overload; extraTime is not
			/// used on this path.
			/// </summary>
			public virtual void ShowScannerNotification(object value, InfoMessageType success, int? extraTime) {
				string msg = (string)value;
				ShowScannerNotification(msg, success);
			}

			/// <summary>
			/// Shows msg in place of the title. Success is green for 3 s, and other types are red
			/// for 5 s.
			/// </summary>
			public virtual void ShowScannerNotification(string msg, InfoMessageType msgType) {
				// Created only once. The handler set here also makes the title visible again, but
				// only if this overload creates the timer.
				if (notificationTimer == null) {
					notificationTimer = new Timer(3000);
					notificationTimer.Elapsed += (sender, e) => {
						notificationTimer.Stop();
						var act = parent.Activity as Activity;
						act?.RunOnUiThread(() => {
							NotificationTextView.Visibility = ViewStates.Gone;
							Title.Visibility = ViewStates.Visible;
						});
					};
				}

				// Setting Interval on every call together with Start restarts the countdown, so a
				// new message gets its full time.
				if (msgType == InfoMessageType.Success)
					notificationTimer.Interval = 3000;
				else
					notificationTimer.Interval = 5000;

				notificationTimer.Start();
				var act2 = parent.Activity as Activity;
				act2?.RunOnUiThread(() => {
					Title.Visibility = ViewStates.Gone;
					NotificationTextView.Visibility = ViewStates.Visible;
					NotificationTextView.Text = msg;

					if (msgType == InfoMessageType.Success)
						NotificationTextView.SetBackgroundResource(Resource.Color.GreenMsgColor);
					else
						NotificationTextView.SetBackgroundResource(Resource.Color.FancyBGRed);
				});
			}

			/// <summary>
			/// Variant that adds extraTime milliseconds and hides the title through HideTitle.
			/// Example: Error with extraTime 2000 stays up for 7000 ms. Info and Error both use the
			/// red background.
			/// </summary>
			public virtual void ShowScannerNotification(object value, InfoMessageType msgType, bool showToast = false, int? extraTime = null) {
				string msg = (string)value;

				if (notificationTimer == null) {
					// If this overload creates the timer, it fires once and only hides the
					// notification; the title stays as HideTitle left it.
					notificationTimer = new Timer(3000 + (extraTime ?? default(int)));
					notificationTimer.AutoReset = false;
					notificationTimer.Elapsed += (sender, e) => {
						notificationTimer.Stop();
						parent.Activity.RunOnUiThread(() => {
							NotificationTextView.Visibility = ViewStates.Gone;
						});
					};
				}

				// extraTime defaults to 0 when null, so a plain Success lasts 3000 ms.
				if (msgType == InfoMessageType.Success)
					notificationTimer.Interval = 3000 + (extraTime ?? default(int));
				else
					notificationTimer.Interval = 5000 + (extraTime ?? default(int));

				notificationTimer.Start();
				parent.Activity.RunOnUiThread(() => {
					HideTitle();

					NotificationTextView.Visibility = ViewStates.Visible;
					NotificationTextView.Text = msg;

					if (msgType == InfoMessageType.Success)
						NotificationTextView.SetBackgroundResource(Resource.Color.GreenMsgColor);
					else if (msgType == InfoMessageType.Info)
						NotificationTextView.SetBackgroundResource(Resource.Color.FancyBGRed);
					else
						NotificationTextView.SetBackgroundResource(Resource.Color.FancyBGRed);
				});
			}

			/// <summary>
			/// Hides the info bar on the given activity's UI thread; unlike the parameterless
			/// version, it leaves the title as it is.
			/// </summary>
			public virtual void HideInfoMessage(Activity activity) {
				activity.RunOnUiThread(() => {
					InfoBar.Visibility = ViewStates.Gone;					
				});
			}

			/// <summary>
			/// Stashes the message and its type for RestoreUI. It then shows the bar, optionally
			/// hiding the title, and calls the parameterless HideInfoMessage after 4 s.
			/// </summary>
			public virtual void ShowInfoMessage(string msg, InfoMessageType msgType, bool hideTitle = true) {
				Stash.InfoText = msg;
				Stash.InfoMessageType = msgType;
				parent.Activity.RunOnUiThread(() => {
					try {
                        if (hideTitle) {
                            Title.Visibility = ViewStates.Gone;
                        }
						SetInfoMsg(msg, msgType);

						// A later message does not cancel this delay, so an older timer can hide a
						// newer message early.
						Task.Run(async () => {
							await Task.Delay(4000);
							HideInfoMessage();
						});

					} catch (Exception e) {
						Utils.Log(e);
					}
				});
			}

			/// <summary>
			/// Must run on the UI thread; it sets text and visibility, with the background chosen
			/// by type.
			/// </summary>
			protected void SetInfoMsg(string msg, InfoMessageType msgType) {
				InfoBar.Text = msg;
				InfoBar.Visibility = ViewStates.Visible;                                
				// The Info case leaves the background as it was, keeping the colour of the
				// previous message.
				switch (msgType) {
					case InfoMessageType.Success:
						InfoBar.SetBackgroundResource(Resource.Color.GreenMsgColor);
						break;
					case InfoMessageType.Error:
						InfoBar.SetBackgroundResource(Resource.Color.FancyBGRed);
						break;
					case InfoMessageType.Info:
						break;
					case InfoMessageType.Stats:
						InfoBar.SetBackgroundResource(Resource.Color.InfoMsgColor);
						break;
				}                
			}

			/// <summary>
			/// Re-applies the stashed colour title or plain title, each with the stashed data text.
			/// </summary>
			public virtual void SetStashedTitleAndInfo() {
				if (Stash.ColorTitle != null)
					SetTitleText(Stash.ColorTitle, Stash.DataText);
				else
					SetTitleText(Stash.TitleText, Stash.DataText);
			}

			/// <summary>
			/// Logs a warning when the fragment has no activity, but continues; the posted updates
			/// are then skipped, while the stash still changes.
			/// </summary>
			public virtual void SetTitleText(TerminalActivity.ColorTitle ct, string data = null) {
				if (parent.Activity == null) {
					string fromWhere = "ScannUINotifs parent.Activity null";
					Utils.Log(Level.WARN, fromWhere);
				}

				SetColorTitleText(ct);
				SetDataText(data);

			}

			/// <summary>
			/// When true, notifications push the title down with two leading line breaks instead of
			/// hiding it; SetInputTexts turns it on for MLKit.
			/// </summary>
			public bool OverrideTitleHide { get; set; } = false;

			/// <summary>
			/// With the override on, the "\n\n" prefix is added only once, so repeated
			/// notifications do not keep adding space.
			/// </summary>
			public virtual void HideTitle() {
				if (OverrideTitleHide) {
					if (!Title.Text.StartsWith("\n\n"))
						Title.Text = "\n\n" + Title.Text;
				}
				else {
					Title.Visibility = ViewStates.Gone;
					Data.Visibility = ViewStates.Gone;
				}
			}

			/// <summary>
			/// Undoes HideTitle. With the override on, the stashed title text is restored only
			/// while the info bar is hidden.
			/// </summary>
			public virtual void UnhideTitle() {
				if (OverrideTitleHide) {
					if (InfoBar.Visibility != ViewStates.Visible)
						Title.Text = Stash.TitleText.Trim();
				}
				else {
					Title.Visibility = ViewStates.Visible;
				}
			}

			/// <summary>
			/// Set by other code in the assembly; the driver try-again path invokes it when
			/// barcodes remain unsent.
			/// </summary>
			public Action RetryHandler { get; internal set; }
			public Action PauseScanning { get; }
			public Action ContinueScanning { get; }

			/// <summary>
			/// Dispatches the try-again click by the parent's activity type; on the terminal it
			/// first releases the scan semaphore if it is held.
			/// </summary>
			protected void BtnTryAgain_Click(object sender, EventArgs e) {
				var trmAct = parent.Activity as TerminalActivity;
				var routesAct = parent.Activity as RoutesActivity;

				if (trmAct != null) {
					// A count below 1 means the semaphore is held, so one release lets the waiting
					// scan step continue; a free semaphore is not released again.
					if (trmAct.SemaphoreSlim != null && trmAct.SemaphoreSlim.CurrentCount < 1) {
						trmAct.SemaphoreSlim.Release();
					}
					HandleBtnTryAgainClickInTerminalApp();
				} else if (routesAct != null) {
					HandleBtnTryAgainClickInDriverApp();
				}                
			}

			/// <summary>
			/// Terminal retry: restores the previous scan sequence and reruns the action of the
			/// current mode. In package mode it posts unsent barcodes and continues only if that
			/// succeeds. Buttons and info are hidden at once, without waiting for the post.
			/// </summary>
			protected void HandleBtnTryAgainClickInTerminalApp() {
                var trmAct = parent.Activity as TerminalActivity;
                // Rolls the sequence back so the repeated attach or detach starts from the step
                // that failed.
                trmAct.CurrentSequence = trmAct.PrevSequence;

                if (trmAct != null) {
					if (trmAct.ScanMode == TerminalActivity.EScanMode.AttachParcel)
                        trmAct.AttachParcel(null);
                    else if (trmAct.ScanMode == TerminalActivity.EScanMode.DetachParcel)
                        trmAct.DetachParcel(null);
                    else if (trmAct.ScanMode == TerminalActivity.EScanMode.ScanPackageBarcodes) {
                        // With nothing left unsent, scanning continues straight away.
                        if (trmAct.NotSentBarcodesCount > 0) {
							System.Threading.Tasks.Task.Run(async () => {
								bool success = await trmAct.PostParcelBarcodesAsync();

								// A user who had already asked to stop gets the scan closed after
								// a successful post; ContinueScanning still runs afterwards.
								if (success && UserWantsToStopScanning) {
									ScanningManager.EndScanningWithScanner(true, true);
									TerminalActivity.Current.EndScanningWithScanner(true);
									trmAct.EndCameraScanningWithMLKitScanner();
								}

								if (success)
									ContinueScanning();
                            });
                        } else {
                            ContinueScanning();
                        }
                    }
                }
                // Runs right after the post is started, so the buttons disappear before its result
                // is known.
                HideTryAgainButtons();
                HideInfoMessage();
            }

            /// <summary>
            /// Driver retry in package mode: unsent barcodes go to RetryHandler, and otherwise
            /// scanning continues. Other modes only hide the buttons and info.
            /// </summary>
            protected void HandleBtnTryAgainClickInDriverApp() {
                var routesAct = parent.Activity as RoutesActivity;
                if ((routesAct != null) && routesAct.ScanMode == RoutesActivity.EScanMode.ScanPackageBarcodes) {
                    if (routesAct.NotSentBarcodesCount > 0) {
                        RetryHandler?.Invoke();
                    } else {
                        ContinueScanning();
                    }
                }
                HideTryAgainButtons();
                HideInfoMessage();
            }

            /// <summary>
            /// Hides the info bar and brings the title back on the active activity's UI thread; a
            /// missing activity or failed post is logged.
            /// </summary>
            public virtual void HideInfoMessage() {
                try {
                    Utils.GetActiveActivity().RunOnUiThread(() => {
                        if (InfoBar != null) {
                            InfoBar.Visibility = ViewStates.Gone;
                            UnhideTitle();
                        }
                    });
                }
                catch (Exception e) {
                    Utils.Log(e);
                }
            }

            /// <summary>
            /// Applies the stashed title before any message state. The colour-title branch passes
            /// no data, which hides the data view and clears Stash.DataText.
            /// </summary>
            internal void PresetUITexts() {
                if (Stash.ColorTitle != null) {
                    SetTitleText(Stash.ColorTitle);
                } else {
                    SetTitleText(Stash.TitleText, Stash.DataText);
                }
            }

            /// <summary>
            /// Rebinds the helper to a new fragment and rebuilds title, data, info bar and
            /// notification text from the stash in one UI-thread pass.
            /// </summary>
            internal void RestoreUI(AndroidX.Fragment.App.Fragment pParent) {
                parent = pParent;
                parent.Activity.RunOnUiThread(() => {
                    if (Stash.ColorTitle != null) {
                        SetTitleText(Stash.ColorTitle, Stash.DataText);
                    } else {
                        SetTitleText(Stash.TitleText, Stash.DataText);
                    }

                    // SetInfoMsg re-applies the stashed type's colour; the later InfoText block
                    // decides the final text and visibility.
                    if (!string.IsNullOrWhiteSpace(Stash.InfoText)) {
                        InfoBar.Text = Stash.InfoText;
                        SetInfoMsg(Stash.InfoText, Stash.InfoMessageType);
                    } else {
                        InfoBar.Text = "";
                        InfoBar.Visibility = ViewStates.Gone;
                    }

                    if (!String.IsNullOrEmpty(Stash.DataText)) {
                        Data.Text = Stash.DataText;
                        Data.Visibility = ViewStates.Visible;
                    } else {
                        Data.Text = "";
                        Data.Visibility = ViewStates.Gone;
                    }

                    // Runs after the earlier info block, so a non-empty stashed info text always
                    // leaves the bar visible.
                    if (!String.IsNullOrEmpty(Stash.InfoText)) {
                        InfoBar.Text = Stash.InfoText;
                        InfoBar.Visibility = ViewStates.Visible;
                    } else {
                        InfoBar.Text = "";
                        InfoBar.Visibility = ViewStates.Gone;
                    }

                    if (!String.IsNullOrEmpty(Stash.MsgText)) {
                        NotificationTextView.Text = Stash.MsgText;
                        NotificationTextView.Visibility = ViewStates.Visible;
                    } else {
                        NotificationTextView.Text = "";
                        NotificationTextView.Visibility = ViewStates.Gone;
                    }
                });
            }

            /// <summary>
            /// Resets the shared stash and then restores the default title text and a transparent
            /// title background.
            /// </summary>
            internal void Clear() {

                // clear all stored properties
                foreach (var property in Stash.GetType().GetProperties()) {
                    // Reflection sets every public property of the stash to null in one pass, so
                    // new properties added to ScannUIStash are cleared too.
                    property.SetValue(Stash, null);
                }

                // Put back after the loop because the title default is needed whenever the UI is
                // restored.
                Stash.TitleText = "Lue kollilappu";
                Title?.SetBackgroundResource((int)Android.Graphics.Color.Transparent);
            }
        }

        
    }

    
}
