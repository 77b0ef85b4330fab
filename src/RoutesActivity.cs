/*
 * Runs the driver's main screen: it hosts route, scanner and dialog fragments in one container
 * under a navigation drawer, and it drives the route chain of poll, poll ack, get routes, routes
 * ack, database save and list refresh. It resends route ends, route forgets and failed visits that
 * are stored in the database. It also runs free scanning: each scan lands in a per-batch
 * dictionary and a per-session dictionary, a 500 ms window groups scans into one confirmation, and
 * the batch is posted as a code check whose reply drives PPA, unit-load, unknown-code and
 * signature dialogs before the session is posted as delivered or return pickup. Backend results
 * arrive as dictionaries keyed "success", "error" or "exception", and each handler branches on
 * those keys. Overlapping polls are held back by mLastAckFinalized, and scanning is held back by
 * confirmationDlgOpen, doingReportHandling and SendingBarcodesToBackend, while other screens reach
 * this instance through the static Current set in OnCreate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Timers;
using System.Net;
using System.Net.Http;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Android.Locations;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Net;
using Android.Provider;

using Microsoft.Maui.ApplicationModel;

using Google.Android.Material.Navigation;
using Google.Android.Material.Snackbar;

using AndroidX.Core.Content;
using AndroidX.AppCompat.App;
using AndroidX.LocalBroadcastManager.Content;

using CalvaTo.MLKit;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.DataModels;
using CalvaTo.NLog;


using Newtonsoft.Json;

using UtilBC = CalvaTo.utils.BarCodeValidator;

using CalvaTo.utils;

namespace CalvaTo {

    /// <summary>
    /// Locks the screen to portrait. Listing Locale under ConfigurationChanges makes Android keep
    /// this instance through a language change instead of destroying and recreating it, so the
    /// scanning dictionaries and poll state survive.
    /// </summary>
    [Activity(Label = "@string/routes_text_bold", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Locale)]
    public class RoutesActivity : CalvaTo.NLog.AppCompatLogger, ILocationListener, Android.OS.Handler.ICallback
    {
        #region privateFields
        /// <summary>
        /// Both location permissions are requested in one call, from IsLocationProviderEnabled and
        /// from its rationale snackbar; the answer comes back in OnRequestPermissionsResult under
        /// RequestLocationId.
        /// </summary>
        private readonly string[] PermissionLocation = {
            Android.Manifest.Permission.AccessCoarseLocation,
            Android.Manifest.Permission.AccessFineLocation
        };

        /// <summary>
        /// Scan results are ignored unless this is ScanPackageBarcodes. ScanPackageBarcodes sets
        /// it, while ClearDatas and EndCameraScanningWithMLKitScanner put it back to None.
        /// </summary>
        private EScanMode scanMode;
        /// <summary>
        /// True only during the 500 ms collection window in HandleScanResultAsync. Scans that
        /// arrive while it is set are stored in both dictionaries but return early, so a burst of
        /// codes ends up in a single confirmation dialog.
        /// </summary>
        private bool _waitingForMoreBarcodes = false;
        /// <summary>
        /// Set when the batch confirmation dialog is shown, and cleared by its buttons, by
        /// BackButtonHandling and by HandleConfirmationDlg. While it is set, HandleScanResultAsync
        /// drops every new scan, and a back press cancels the pending batch.
        /// </summary>
        private bool confirmationDlgOpen;
        /// <summary>
        /// Links the toolbar home button to the drawer. OnPostCreate syncs its icon, and
        /// OnOptionsItemSelected gives it the first look at menu items.
        /// </summary>
        private AndroidX.AppCompat.App.ActionBarDrawerToggle toggleDrawer;
        private AndroidX.DrawerLayout.Widget.DrawerLayout drawerLayout;

        /// <summary>
        /// Both managers come from their static getters in OnCreate; every poll, save and database
        /// merge below goes through them.
        /// </summary>
        private IRoutesManager routesMG;
        private IDatabaseManager dbMG;

        /// <summary>
        /// When OnCreate restores saved state, these are reused from the fragment manager by tag,
        /// so the fields point at the instances actually on screen.
        /// </summary>
        private RoutesFragment routesFragment;
        private AboutFragment aboutFragment;
        private ErrorReportFragment errorReportFragment;
        private TextView navFooter;
        /// <summary>
        /// Read from the launching intent's "menus" extra. It shows or hides the terminal-login
        /// drawer item and is forwarded when the app switches to TerminalActivity.
        /// </summary>
        private bool menus;

        /// <summary>
        /// Set by each PollRoutesAsync call. While true, the no-routes dialogs in the database
        /// refresh are suppressed, and DoSaveRoutes posts a notification and resets it to false.
        /// </summary>
        private bool routesFromPolling;
        /// <summary>
        /// Registered in OnResume and unregistered in OnPause, so broadcasts reach this activity
        /// only while it is in the foreground.
        /// </summary>
        private RouteReceiver receiver;

        /// <summary>
        /// Gate against overlapping polls: PollRoutesAsync returns at once while this is false. It
        /// is reopened by the ack callback, by PollRoutesAsync's finally block and by OnResume.
        /// </summary>
        private bool mLastAckFinalized = true;
        /// <summary>
        /// Tracks pending route starts, ends, visits and forgets, and approves or buffers them; it
        /// is fetched once in OnCreate.
        /// </summary>
        private RequestOrderManager mRequestOrderManager;
        /// <summary>
        /// Read only by IsWifiAvailable.
        /// </summary>
        private ConnectivityManager mConnectivityManager;

        /// <summary>
        /// Created once in OnCreate on the main thread; StartPollThread posts the polling runnable
        /// on it.
        /// </summary>
        public Handler pollHandler;
        /// <summary>
        /// Last fix delivered to OnLocationChanged. GetLocation returns null until the first fix
        /// arrives.
        /// </summary>
        private Location currentLocation;
        private LocationManager locationManager;
        /// <summary>
        /// Null until InitLocationManager runs, an empty string when no enabled provider was found,
        /// and otherwise the provider name that OnResume uses to request updates.
        /// </summary>
        private string locationProvider;
        /// <summary>
        /// Request code for the location permission; OnRequestPermissionsResult switches on it.
        /// </summary>
        const int RequestLocationId = 0;
        /// <summary>
        /// Hidden drawer item; ToggleStubData reads and rewrites its title to flip GenStubData.
        /// </summary>
        private IMenuItem stubDataItem;
        /// <summary>
        /// Filled lazily by the Manager property.
        /// </summary>
        private NotificationManager manager;
        /// <summary>
        /// PRIMARY_CHANNEL is the notification channel id and NOTIF_DEFAULT its display name. On
        /// Android 8.0 and later, InitNotificationChannel creates the channel and
        /// NotifyRoutesUpdated posts to it.
        /// </summary>
        public const string PRIMARY_CHANNEL = "default";
        public const string NOTIF_DEFAULT = "default";
        /// <summary>
        /// Updated only by KeepTrackOfFragments, so it reflects the last fragment shown through
        /// ShowFragment or ShowFragment2, not dialogs.
        /// </summary>
        private AndroidX.Fragment.App.Fragment currentFragment;
        private string currentContentFragment;
        /// <summary>
        /// Backing field of CurrentNetWorkState. Its default is NetworkOn because that member is 0,
        /// so the first assignment of NetworkOn raises no event.
        /// </summary>
        private NetWorkState netWorkState;
        #endregion

        /// <summary>
        /// Keeps at most one handler per fragment class, matched by the class's type name.
        /// Registering a new instance of the same class replaces the old pair, so a recreated
        /// fragment does not leave a handler bound to a dead instance.
        /// </summary>
        internal void RegisterFragmentBackBtnHandler((AndroidX.Fragment.App.Fragment, Func<Task<bool>>) pair)
        {
            // When nothing matches, FirstOrDefault on a list of value tuples yields a default
            // tuple whose Item1 is null, which is what the next check tests.
            var f = backButtonHandlers.FirstOrDefault( (p) => p.Item1.GetType().Name == pair.Item1.GetType().Name);
            if(f.Item1 != null)
            {
                backButtonHandlers.Remove(f);
            }
            backButtonHandlers.Add(pair);
        }
        /// <summary>
        /// Removes by class name, not by instance, so any fragment of the same class removes the
        /// registered handler.
        /// </summary>
        internal void RemoveFragmentBackBtnHandler((AndroidX.Fragment.App.Fragment, Func<Task<bool>>) pair)
        {
            var f = backButtonHandlers.FirstOrDefault( (p) => p.Item1.GetType().Name == pair.Item1.GetType().Name);
            if(f.Item1 != null)
            {
                backButtonHandlers.Remove(f);
            }
        }
        /// <summary>
        /// Walks handlers in registration order and runs only the first one whose fragment is
        /// visible; its returned bool decides whether the back press is consumed. With no visible
        /// fragment it returns false and OnBackPressed continues.
        /// </summary>
        private async Task<bool> CheckBackHandlers()
        {
            foreach (var h in backButtonHandlers)
            {
                if(h.Item1.IsVisible)
                {
                    return await h.Item2();
                }
            }
            return false;
        }
        /// <summary>
        /// Async void because the fragment handlers are awaited. The order matters: fragment
        /// handlers, a 100 ms debounce, the drawer, free-scan exit, logout from the route list,
        /// saving load and unload data, the wizard cases, and finally the default back.
        /// </summary>
        public override async void OnBackPressed()
        {
            
            if( await CheckBackHandlers() )
            {
                return;
            }
            // Debounce against BackButtonSpan (100 ms). An ignored press also moves LastHandled,
            // so a rapid burst is swallowed until a 100 ms gap: with presses at 0, 60 and 130 ms
            // only the first is handled, since 130 is 70 ms after 60.
            var now = DateTime.Now;
            if (now - LastHandled < BackButtonSpan)
            {
                LastHandled = now;
                return;
            }
            LastHandled = now;

            // All visibility checks run before anything changes. The tags must match those given
            // when the fragments were shown.
            bool unloadFragDispl = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "unitsScanFragment", out AndroidX.Fragment.App.Fragment unloadsFrag);

            bool loadFragDispl = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "loadCargoFragment", out AndroidX.Fragment.App.Fragment loadFrag);

            bool routesDetailsDispl = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "selectedRouteFragment", out AndroidX.Fragment.App.Fragment routesDetailsFrag);

            bool routesFragDispl = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "routesFragment", out AndroidX.Fragment.App.Fragment routeListFrag);

            bool showWizardDispL = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "WizardFragment", out AndroidX.Fragment.App.Fragment wizardFrag);

            bool showExceptionDispl = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "freeExceptionFragment", out AndroidX.Fragment.App.Fragment exceptionFrag);

            bool showExceptionUseDispl = Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "freeExceptionUsageFragment", out AndroidX.Fragment.App.Fragment exceptionUseFrag);

            // An open drawer takes the back press, and nothing else happens.
            if (drawerLayout.IsDrawerOpen(AndroidX.Core.View.GravityCompat.Start))
            {
                drawerLayout.CloseDrawer(AndroidX.Core.View.GravityCompat.Start);
                return;
            }

            // Set when the exit is handed to HandleSessionBarcodes. That callback ends scanning
            // itself, so the default back at the end is skipped.
            var handled = false;

            // Camera scanning branch: it runs only in free-scan mode with a live, undisposed and
            // visible ML Kit fragment.
            if ( (ScanMode == EScanMode.ScanPackageBarcodes) && MLKitScannFragment.Current != null && !MLKitScannFragment.Current.IsDisposed() )
            {
                if ( MLKitScannFragment.Current?.IsVisible ?? false )
                {
                    // True means a batch is still being sent; the press is swallowed and a wait
                    // message is shown.
                    if(HandleConfirmationDlg())
                    {
                        return;
                    }
                    
                    // With unsent codes the fragment is only flagged to stop after sending.
                    // Handled stays false, so the default back also runs unless a later branch
                    // returns.
                    if (NotSentBarcodesCount > 0)
                    {
                        MLKitScannFragment.Current.UserWantsToStopScanning = true;
                    }
                    else
                    {
                        handled = true;
                        // Asks for confirmation when the session holds codes; only a positive
                        // answer, or an empty session, ends scanning with the scanner.
                        HandleSessionBarcodes((end) =>
                        {
                            if (end)
                            {
                                ScanningManager.EndScanningWithScanner(false, true);
                            }
                        });
                    }
                }
            }

            // Hardware scanner branch with the same logic as above but without a visibility check;
            // if both scanner fragments are current, both branches run.
            if ( ScanMode == EScanMode.ScanPackageBarcodes && HwScannerFragment.Current != null ) 
            {
                if(HandleConfirmationDlg())
                {
                    return;
                }

                HwScannerFragment frag = HwScannerFragment.Current;
                if( NotSentBarcodesCount > 0)
                {
                    frag.UserWantsToStopScanning = true;
                }
                else
                {
                    Utils.Log(Level.INFO, $"Setting backbutton handled to true");
                    handled = true;
                    HandleSessionBarcodes( async (end) => 
                    {
                        if(end)
                        {
                            ScanningManager.EndScanningWithScanner(false, true);
                        }
                    });
                }
            }

            // Here the route list is the top screen, with no details, load or unload screen
            // showing, so back means logout after confirmation. The return keeps the default back
            // from popping the list.
            if (routesFragDispl && !routesDetailsDispl && !loadFragDispl && !unloadFragDispl)
            {
                YesNoDialog alert = new YesNoDialog(GetString(Resource.String.warning), GetString(Resource.String.confirm_logout), (senderAlert, args) =>
                {
                    SelectedRouteFragSaveState((SelectedRouteFragment)routesDetailsFrag);
                    Logout(false);
                }, (senderAlert, args) =>
                {
                    // no action needed
                }, this);

                alert.Show();
                return;
            }

            // Scan data of a load or unload screen being left is written to the database before
            // navigation. The third case saves unplanned package states when the details screen
            // and a unit scan screen are both present.
            if (loadFragDispl && !unloadFragDispl)
            {
                LoadFragmentSaveScanningData((LoadCargoFragment)loadFrag);
            }
            else if (!loadFragDispl & unloadFragDispl)
            {
                UnloadBackBtnSaveScannedData((UnitsScanFragment)unloadsFrag);
            }
            else if (routesDetailsDispl && unloadsFrag != null)
            {
                UnitScanFragmentSaveUnplannedScanningData((UnitsScanFragment)unloadsFrag, (SelectedRouteFragment)routesDetailsFrag, true);
            }

            // Wizard screens are told apart by their title strings. For the first title the user
            // confirms before scans are discarded, unless the wizard is already closing; for the
            // second, back goes straight to the base. Other titles fall through.
            if (showWizardDispL)
            {
                WizardFragment wf = (WizardFragment)wizardFrag;
                if (WizardFragment.ToolbarTitle == "Vapaa luenta")
                {
                    if (!wf.Closing)
                    {
                        YesNoDialog alert = new YesNoDialog("", "Keskeytetäänkö vapaaluenta, skannaukset hylätään?", (senderAlert, args) =>
                        {
                            base.OnBackPressed();
                        }, (senderAlert, args) =>
                        {
                            // no action needed
                        }, this);

                        alert.Show();

                        return;
                    }
                    else
                    {
                        base.OnBackPressed();
                        return;
                    }
                }
                else if (wf.TitleStr == "Toimitustapa ja jättöpaikka")
                {
                    base.OnBackPressed();
                    return;
                }
            }

            if (PackageInfoFragment.Current?.IsVisible ?? false)
            {
                // PackageInfoFragment will intercept back and close handles itself  
                return;
            }

            // Leaving route details turns off the static browsing flag before the default back
            // runs.
            if(routesDetailsDispl)
            {
                SelectedRouteFragment.BrowsingMode = false;
            }

            // Errors from the default back are logged and rethrown; in an async void method that
            // rethrow goes to the UI thread's synchronization context rather than to a caller.
            try {

                if(!handled)
                {
                    base.OnBackPressed();
                }
            }
            catch(Exception cerr)
            {
                Utils.Log(cerr);
                throw;
            }
            
        }

        /// <summary>
        /// Resets free-scan state: both code dictionaries and the scan mode. The hardware scanner
        /// is ended on a pool thread while the caller blocks for up to 10 seconds. The scanner
        /// screen is then popped if it is visible, so HwScannerFragment.Current is expected to be
        /// set.
        /// </summary>
        public void ClearDatas()
        {
            _sessionBarcodes.Clear();
            _threadSafeScannedPackagesDictionary.Clear();
            scanMode = EScanMode.None;
            if (Task.Run(()=>
            {
                ScanningManager.HwScannerManager?.EndScann();
            }).Wait( TimeSpan.FromSeconds(10)) == true)
            {
                Utils.Log(Level.INFO, "HwScannerManager EndScann finished");
            }
            else
            {
                Utils.Log(Level.WARN, $"EndScann did not finish in 10 secods");
            }
            if(HwScannerFragment.Current.IsVisible)
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Back-press helper for the scanner branches. With the confirmation dialog open it cancels
        /// the batch (batch dictionary cleared, sending flag reset, session codes kept) and returns
        /// false so back continues. While a send runs without the dialog, it shows a wait message
        /// and returns true; otherwise it returns false.
        /// </summary>
        private bool HandleConfirmationDlg()
        {
            if ( confirmationDlgOpen)
            {
                // user wants to cancel sending
                confirmationDlgOpen = false;
                _threadSafeScannedPackagesDictionary.Clear();
                SendingBarcodesToBackend = false;
            }
            else if ( SendingBarcodesToBackend )
            {
                ScanningManager.ShowScannerMessage(GetString(Resource.String.txt_sending_current_barcodes__please_wait), ScanningManager.InfoMessageType.Success, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calls handleRes(true) at once for an empty session. Otherwise it shows a question whose
        /// first option calls handleRes(true) and whose second calls handleRes(false).
        /// </summary>
        private void HandleSessionBarcodes(Action<bool> handleRes) 
        {

            if (_sessionBarcodes.Count > 0 )
            {
                var now = ScanningManager.LastActivity;
                var opts = new Dictionary<string, Action>() {  { "Kyllä", () => { handleRes(true); } },  
                    { "Ei", () => { handleRes(false); } }, };
                var qf = new QuestionFragment("", "Haluatko varmasti lopettaa vapaa luennan? Luettuja koodeja ei välitetä eteenpäin.", opts, null, false);
                qf.Show(this.SupportFragmentManager, "questionFragment");
            }
            else
            {
                handleRes( true );
            }
        }
        

        private void SelectedRouteFragSaveState(SelectedRouteFragment srf)
        {
        }

        private void UnloadBackBtnSaveScannedData(UnitsScanFragment unitFragment)
        {
        }

        private void UnitScanFragmentSaveUnplannedScanningData(UnitsScanFragment usf, SelectedRouteFragment selectedRouteFragment, bool unload = false)
        {
            // Only the fragment's Visit is used. Errors propagate to OnBackPressed, unlike in the
            // load case below.
            dbMG.SaveUnplannedPackageStatesOnUnload(usf.Visit);
        }

        private void LoadFragmentSaveScanningData(LoadCargoFragment lcf)
        {
            // Save errors are logged and swallowed, so back navigation still goes ahead.
            try
            {
                dbMG.SavePackageStatesOnLoad(lcf.LoadVisit, lcf.VisitsAndPackages);
            }
            catch (Exception ex) 
            {
                Utils.Log(ex);
            }
        }

        public EScanMode ScanMode
        {
            get { return scanMode; }
            set { scanMode = value; }
        }

        /// <summary>
        /// Set when the 500 ms window in HandleScanResultAsync closes. It is reset when
        /// PostCodesActions finishes, fails or is cancelled, or when the user cancels the batch.
        /// While it is true, new scans get a wait message and back presses in scanner mode are
        /// swallowed.
        /// </summary>
        public bool SendingBarcodesToBackend
        {
            get;
            set;
        }

        /// <summary>
        /// Instance owned by this activity. The class also exposes a static Current, which the
        /// methods below check separately; the two need not be the same instance.
        /// </summary>
        public MLKitScannFragment MLKitScannFragment { get; set; }

        /// <summary>
        /// Counts what a back press would abandon, based on the last PostCodesActions call type:
        /// the batch size after a CodeCheck, the session size after any end call. Before any post
        /// the type is CodeCheck, the default as member 0, so three batch codes give 3.
        /// </summary>
        public int NotSentBarcodesCount
        {
            get 
            {
                int ret = 0;
                switch(MCurrentPostCodesCallType)
                {
                    case PostCodesCallType.CodeCheck:
                        ret = _threadSafeScannedPackagesDictionary.Count;
                        break;
                    case PostCodesCallType.DeliveredScanEnd:
                    case PostCodesCallType.ReturnPickupEnd:
                    case PostCodesCallType.DropVisitEnd:
                        ret = _sessionBarcodes.Count;
                        break;
                }
                return ret;
            }
        }
        #region scanning
        /// <summary>
        /// Starts free scanning in the given mode, which later picks delivered or return-pickup
        /// handling. All scan state is reset first, so codes from an earlier session cannot leak
        /// in. The scan handler's task is not awaited, so its exceptions are not observed here.
        /// </summary>
        public void ScanPackageBarcodes(ScannedPackageStatus mode)
        {
            mFreeScanMode = mode;
            _threadSafeScannedPackagesDictionary.Clear();
            _sessionBarcodes.Clear();
            UnitLoadCache.Clear();
            scanMode = EScanMode.ScanPackageBarcodes;
            doingReportHandling = false;
            ScanningManager.StartScan(GetString(Resource.String.routes_text_package_code), (pair) =>
            {
                HandleScanResultAsync(pair).ConfigureAwait(false);
            });

        }
        /// <summary>
        /// Time of the last accepted camera start, used to drop repeated starts.
        /// </summary>
        private DateTime? LastScanningStart { get; set; }

        /// <summary>
        /// Starts within 300 ms of the previous one are dropped. An existing fragment is resumed or
        /// disposed, and the method then waits 500 ms before building a fresh fragment if needed. A
        /// given handleResult receives the barcode and its format string on the UI thread;
        /// otherwise HandleScanResult is used. A fragment that is already visible just continues
        /// scanning.
        /// </summary>
        public async void StartCameraScanningWithMLKitScanner(string title, Action<(string,string)> handleResult = null, ScanningManager.CancelHandler ch = null, bool justResume = false)
        {

            if (LastScanningStart.HasValue)
            {
                if ((DateTime.Now - LastScanningStart.Value).TotalMilliseconds < 300)
                {
                    return;
                }
            }
            LastScanningStart = DateTime.Now;

            var er = MLKitScannFragment.Current;

            if (er != null)
            {
                if (justResume)
                {
                    er.Running = true;
                }
                else
                {
                    er.Dispose();
                }
                await Task.Delay(500);
            }

            // A new fragment is built when this activity has none yet or when the static current
            // one is disposed.
            if (MLKitScannFragment == null || MLKitScannFragment.Current.IsDisposed())
            {
                if (handleResult == null)
                {
                    MLKitScannFragment = new MLKitScannFragment(new Action<ScanResultEventArgs>(this.HandleScanResult), true, ch);
                }
                else
                {
                    MLKitScannFragment = new MLKitScannFragment((ScanResultEventArgs args) =>
                    {
                        RunOnUiThread(() => { handleResult((args.Barcode, args.BarcodeFormat2Str())); });
                    }, true, ch);
                }
            }

            MLKitScannFragment.IsDisposed();

            if ( MLKitScannFragment.IsDisposed() == false && MLKitScannFragment.IsVisible )
            {
                // mlkit scanner fragment already shown skip fragment show
                MLKitScannFragment.Current.ContinueScanning();
                Utils.Log(Level.INFO, $"MLKitScannFragment already shown, skipping fragment show");
            }
            else
            {
                // The action bar stays hidden while the scanner is shown, and
                // EndCameraScanningWithMLKitScanner shows it again. Adding the fragment to the
                // back stack lets base.OnBackPressed pop it.
                RunOnUiThread(() =>
                {
                    SupportActionBar.Title = "";
                    SupportActionBar.Hide();
                    ShowFragment(MLKitScannFragment, "mlKitScannFragment"); 
                });
            }

        }

        public void StartCameraScanningWithMobileVisionScanner(string title, Action<string> handleResult = null)
        {
        }

        public void EndCameraScanningWithMobileVisionScanner()
        {
            return;
        }
        /// <summary>
        /// Runs on the UI thread. For a visible scanner it restores the action bar, finishes and
        /// stops the camera, and pops the fragment with the base back, which skips this activity's
        /// own back logic. It then resets the scan mode and schedules a check that the fragment
        /// really left.
        /// </summary>
        public void EndCameraScanningWithMLKitScanner()
        {
            this.RunOnUiThread(() => {

               try
               {
                   var f = MLKitScannFragment.Current;
                   if (f != null && f.IsVisible )
                   {
                       SupportActionBar.Show();
                       f.ScanningFinished();
                       f.Stop();
                       base.OnBackPressed();
                       ScanMode = EScanMode.None;
                       CheckIfReallyClosed();
                   }
               }
               catch (Exception ex)
               {
                   Utils.Log(ex);
               }
            });
        }

        /// <summary>
        /// After 750 ms, if the scanner is still visible, ending is tried again. That attempt
        /// schedules another check, so retries repeat about every 750 ms until the fragment is
        /// gone.
        /// </summary>
        private void CheckIfReallyClosed()
        {
            Task.Run(async () =>
            {
                await Task.Delay(750); 
                var f = MLKitScannFragment.Current;
                if (f != null  && f.IsVisible )
                {
                    EndCameraScanningWithMLKitScanner();
                }
            });
        }
        private void MarkMobileVisionScanningAsFinishedFromCurrentThread()
        {
        }

        /// <summary>
        /// Marshals to the UI thread and converts the format to a string before the shared handler
        /// runs.
        /// </summary>
        public void HandleScanResult(ScanResultEventArgs args)
        {
            this.RunOnUiThread(async () => { await this.HandleScanResultAsync((args.Barcode, args.BarcodeFormat2Str())); });
        }
        #endregion

        #region handling barcodescan request responses

        /// <summary>
        /// Beeps, then picks one error text. A given title wins, with the message appended when
        /// present; otherwise the HTTP text, or else a backend or connection text. The count-based
        /// texts are shown only in free-scan mode and take packages.Length, so two packages fill
        /// the placeholder with 2. Failures inside are only logged.
        /// </summary>
        private void HandleScanningBarcodesException(Package[] packages, string messageTitle = null, string message = null, bool isHttpRequestException = false, bool isBackendRelatedException = true, Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> retryHandler = null, UnitLoadInfo unitMdl = null)
        {
            try
            {
                Utils.PlayBeep(Utils.BeepType.Freq1000);

                if (!String.IsNullOrWhiteSpace(messageTitle))
                {
                    string text = (string.IsNullOrWhiteSpace(message) ? messageTitle : messageTitle + " " + message);
                    ShowScannerMessage(text, ScanningManager.InfoMessageType.Error);
                }
                else if (isHttpRequestException)
                {
                    if (ScanMode == EScanMode.ScanPackageBarcodes)
                        ShowScannerMessage(string.Format(GetString(Resource.String.cannot_send_barcodes), packages.Length) + " Yritä uudelleen.", ScanningManager.InfoMessageType.Error);

                }
                else
                {
                    if (ScanMode == EScanMode.ScanPackageBarcodes)
                    {
                        if (isBackendRelatedException)
                        {
                            ShowScannerMessage(string.Format(GetString(Resource.String.backend_does_not_respond), packages.Length) + " Yritä uudelleen.", ScanningManager.InfoMessageType.Error);

                        }
                        else
                        {
                            ShowScannerMessage(string.Format(GetString(Resource.String.connection_problem_barcodes), packages.Length) + " Yritä uudelleen.", ScanningManager.InfoMessageType.Error);
                        }
                    }
                }

                ShowTryAgainButtons(retryHandler, packages);

            }
            catch (Exception ex)
            {
                string innerMsg = ex.InnerException?.Message ?? string.Empty;

                Log(Level.ERROR, $"Exception in RoutesActivity.HandleScanningBarcodesException() : {ex.Message} {ex.StackTrace} {innerMsg}");
            }
        }
        private void ShowTryAgainButtons(Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> retryHandler = null, Package[] packages = null)
        {
        }
        private void ShowScannerMessage(string msg, ScanningManager.InfoMessageType msgType)
        {
            ShowScannerNotification2(msg, msgType);
        }

        public void HideScannerMessage()
        {
        }

        /// <summary>
        /// Posts every scanner message to the UI thread, so callers on task continuation threads
        /// can use it.
        /// </summary>
        private void ShowScannerNotification2(string txt, ScanningManager.InfoMessageType msgType, bool showToast = false)
        {
            RunOnUiThread( () => 
            {
                ScanningManager.ShowScannerMessage(txt, msgType, showToast);
            }
            );
            
        }

        public void ShowScannerNotification(string msg, ScanningManager.InfoMessageType msgType)
        {
        }

        /// <summary>
        /// Looks only in the session dictionary, by exact key. HandleScanResultAsync trims the code
        /// before calling, so stray whitespace does not defeat the check.
        /// </summary>
        private bool IsBarCodeAlreadyRead(string barcode)
        {
            Package package = null;
            return _sessionBarcodes.TryGetValue(barcode, out package);
        }

        /// <summary>
        /// A code already read in this session yields false with an empty errorMessage, without
        /// asking routesMG.
        /// </summary>
        private bool CheckBarCode(BarCodeType bc, string barcode, out string errorMessage)
        {
            bool validCode = false;
            if (!IsBarCodeAlreadyRead(barcode))
            {
                validCode = routesMG.CheckBarCode(bc, barcode, out errorMessage);
            }
            else
            {
                errorMessage = string.Empty;
            }

            return validCode;
        }


        /// <summary>
        /// Codes the backend did not know are removed from both dictionaries, so rescanning them
        /// passes the already-read check. Codes that need a signature and are still in the session
        /// are flagged. Scanning then restarts with the same result handler that
        /// ScanPackageBarcodes uses.
        /// </summary>
        private void ScannAgain(List<string> barcodes, List<string> needSignature)
        {

            foreach(string barcode in barcodes )
            {
                Package pkg = null;
                _sessionBarcodes.TryRemove(barcode, out pkg);
                _threadSafeScannedPackagesDictionary.TryRemove(barcode, out pkg);
            }

            doingReportHandling = false;
            foreach(string barcode in needSignature)
            {
                Package pkg = null;
                _sessionBarcodes.TryGetValue(barcode, out pkg);
                if( pkg != null )
                {
                    pkg.AutographNecessary = true;
                }
            }

            ScanningManager.DriverScannAgain(null, (pair) =>
            {
                HandleScanResultAsync(pair).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Returns false when the permission is missing and only starts the asynchronous request;
        /// the caller has to try again after the user has answered.
        /// </summary>
        public bool CheckCameraPermission()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera) == (int)Permission.Granted)
            {
                return true;
            }
            else
            {
                RequestPermissions(new[] { Android.Manifest.Permission.Camera }, CameraPermissionRequestCode);
                return false;
            }
        }

        /// <summary>
        /// Request codes for StartActivityForResult, which OnActivityResult routes on. Codes 2 and
        /// 3 both go to BarcodeReporting, 4 to ExceptionManager, and 6 and 7 to
        /// ErrorReportFragment.
        /// </summary>
        private const int CameraPermissionRequestCode = 0;
        private const int GetContentRequestCode = 1;
        public const int FreeScanImageCaptureRequestCode = 2;
        public const int UnloadScanImageCaptureRequestCode = 3;
        public const int ExceptionBaseImageCaptureRequestCode = 4;
        public const int FreeScanUnloadImageCaptureRequestCode = 5;
        public const int ErrorReportImageCaptureRequestCode = 6;
        public const int ErrorReportAddImageRequestCode = 7;

        /// <summary>
        /// Dispatches camera and picker results through each component's static current instance,
        /// so the instance that started a request must still be current when its result returns.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            Utils.Log(Level.TRACE, $"Handling activity result with requestCode: {requestCode}");
            base.OnActivityResult(requestCode, resultCode, data);
            if ((requestCode == FreeScanImageCaptureRequestCode) || (requestCode == UnloadScanImageCaptureRequestCode))
            {
                Utils.Log(Level.TRACE, $"Barcode reporting handle activity result");
                BarcodeReporting.Current?.OnActivityResult(requestCode, resultCode, data!);
            }
            else if (requestCode == ExceptionBaseImageCaptureRequestCode)
            {
                Utils.Log(Level.TRACE, $"Exception handle activity result");
                CalvaTo.Managers.ExceptionManager.current.HandleImageCaptureResult(requestCode, resultCode, data);
            }
            else if (requestCode == ErrorReportImageCaptureRequestCode)
            {
                ErrorReportFragment.Current.HandleImageCaptureResult(requestCode, resultCode, data);
            }
            else if (requestCode == ErrorReportAddImageRequestCode)
            {
                ErrorReportFragment.Current.HandleImageAddResult(requestCode, resultCode, data);
            }
        }

        #endregion

        #region pollTimer
        private System.Timers.Timer Timer { get; set; }
        /// <summary>
        /// PreviousNanoTimeInMilliSeconds is set in OnCreate, and ElapsedTimeFromLastUserAction is
        /// zeroed on every touch.
        /// </summary>
        public long PreviousNanoTimeInMilliSeconds { get; set; }
        public long ElapsedTimeFromLastUserAction { get; set; }
        /// <summary>
        /// Static, so it outlives any single instance; OnCreate resets it to false and
        /// ToggleStubData flips it.
        /// </summary>
        public static bool GenStubData {get;set;}
        /// <summary>
        /// Set when StartPollThread posts the polling runnable and cleared in OnDestroy; OnCreate
        /// starts polling only while it is false.
        /// </summary>
        public static bool PollThreadRunning { get; internal set; }
        #endregion

        /// <summary>
        /// Set to this instance in OnCreate; other screens reach the activity through it.
        /// </summary>
        public static Activity Current { get; set; }
        public DateTime CreatedDt { get; set; }
        /// <summary>
        /// Casts Current: a null Current gives null, and an Activity of another type throws
        /// InvalidCastException.
        /// </summary>
        public static RoutesActivity CurrentRoutesAct {
            get
            {
                return (RoutesActivity)Current;
            }
        }

        /// <summary>
        /// True while ReportingAndSigning is reporting unknown codes; HandleScanResultAsync ignores
        /// scans meanwhile. ScannAgain, BackButtonHandling and the reporting finish action clear
        /// it.
        /// </summary>
        public bool doingReportHandling = false;
        public IMenuItem ToolbarMenuItemOpenSignatureActivity { get; set; }

        

        /// <summary>
        /// Async void but awaits nothing. It creates or restores the fragments, toolbar and drawer,
        /// starts the poll timer and the first poll, and shows the route list. Any exception in the
        /// try block is logged as fatal and rethrown, which aborts creation.
        /// </summary>
        protected async override void OnCreate(Bundle savedInstanceState)
        {
            Log(Level.TRACE, $"OnCreate() - RoutesActivity");
            try
            {
                // Current is set first, before base.OnCreate, so anything run during the rest of
                // creation already sees this instance.
                Current = this;
                CreatedDt = DateTime.Now;
                GenStubData = false;
                base.OnCreate(savedInstanceState);

                // Initialises MAUI Essentials for this activity; OnRequestPermissionsResult
                // forwards permission results to it too.
                Platform.Init(this, savedInstanceState);

                SetContentView(Resource.Layout.activity_routes);
                // The receiver gets a reference back to this activity; it is registered in
                // OnResume.
                receiver = new RouteReceiver();
                receiver.Act = this; 
                ReLoginManager.UsedActivity = this;

                menus = Intent.GetBooleanExtra("menus", false);

                Log(Level.TRACE, $"RoutesActivity OnCreate() - GetRoutesManager");
                routesMG = RoutesManager.GetRoutesManager();

                Log(Level.TRACE, $"RoutesActivity OnCreate() - GetDatabaseManager");
                dbMG = DatabaseManager.GetDatabaseManager();

                mConnectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);

                AndroidX.Fragment.App.Fragment routesFrag = null;
                AndroidX.Fragment.App.Fragment aboutFrag = null;
                AndroidX.Fragment.App.Fragment errorRepFrag = null;
                // After a recreation the fragment manager has already restored the tagged
                // fragments, so they are looked up instead of created; on a fresh start all three
                // are new.
                if (savedInstanceState != null)
                {
                    routesFrag = SupportFragmentManager.FindFragmentByTag("routesFragment");
                    aboutFrag = SupportFragmentManager.FindFragmentByTag("aboutFragment");
                    errorRepFrag = SupportFragmentManager.FindFragmentByTag("errorReportFragment");
                }

                routesFragment = (null != routesFrag) ? (RoutesFragment) routesFrag : new RoutesFragment();
                aboutFragment = (null != aboutFrag) ? (AboutFragment) aboutFrag : new AboutFragment();
                errorReportFragment = (null != errorRepFrag) ? (ErrorReportFragment) errorRepFrag : new ErrorReportFragment();

                locationManager = (LocationManager)GetSystemService(Context.LocationService);

                AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.Title = GetString(Resource.String.routes_text);

                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetHomeButtonEnabled(true);

                drawerLayout = FindViewById<AndroidX.DrawerLayout.Widget.DrawerLayout>(Resource.Id.drawer_layout);
                // The two string resources are the accessibility descriptions for opening and
                // closing the drawer.
                toggleDrawer = new AndroidX.AppCompat.App.ActionBarDrawerToggle(this, drawerLayout, Resource.String.navigation_drawer_open, Resource.String.navigation_drawer_close);

                drawerLayout.AddDrawerListener(toggleDrawer);

                NavigationView navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
                IMenu menu = navigationView.Menu;
                // The driver login item is hidden and the terminal login item follows menus. The
                // republish, stub data, camera diagnostic and sign-data items are hidden.
                IMenuItem login_driver = menu.FindItem(Resource.Id.nav_login);
                login_driver.SetVisible(false);
                IMenuItem login_terminal = menu.FindItem(Resource.Id.nav_login_terminal);
                login_terminal.SetVisible(menus);
                IMenuItem republishButton = menu.FindItem(Resource.Id.republishMiddleware);
                stubDataItem = menu.FindItem(Resource.Id.stubDataToggle);
                IMenuItem diagnostic = menu.FindItem(Resource.Id.camDiagnostic);
                IMenuItem delSignData = menu.FindItem(Resource.Id.deleteSignData);
                republishButton.SetVisible(false);
                stubDataItem.SetVisible(false);
                diagnostic.SetVisible(false);
                delSignData.SetVisible(false);
                navigationView.NavigationItemSelected += NavigationView_NavigationItemSelected;

                navFooter = FindViewById<TextView>(Resource.Id.txtNavFooter);
                navFooter.Text = Utils.GetApplicationVersion();
                // Tapping the version footer opens LogsActivity.
                navFooter.Click += (s, e) =>
               {
                   StartActivity(typeof(LogsActivity));
               };

                // Checks the location permission and either picks a provider now or requests the
                // permission; the answer arrives later in OnRequestPermissionsResult.
                IsLocationProviderEnabled();

                Log(Level.TRACE, $"RoutesActivity OnCreate() - pollHandler creation");
                // Handler() binds to the current thread's looper. OnCreate runs on the main
                // thread, so the polling runnables run there too.
                if (null == pollHandler)
                {
                    pollHandler = new Handler();
                }

                // The static flag stops a second runnable chain from being posted while one is
                // already running.
                if(PollThreadRunning == false)
                {
                    StartPollThread();
                }
                
                ProgressBar pb = FindViewById<ProgressBar>(Resource.Id.progressbar);
                pb.Max = 100;
                pb.Progress = 0;
                // The extra is removed after it is read, so AppUpdatingOnResume reads false for
                // it.
                bool checkUpd = Intent.GetBooleanExtra("checkUpdate",false);
                Intent.RemoveExtra("checkUpdate");
                AppUpdateManager AppUpdMgr = AppUpdateManager.GetAppUpdateManager();
                string updStr = GetString(Resource.String.upd);
                Action<object, string, int> UpdProg = (s, m, p) => 
                {
                    SupportActionBar.Subtitle = updStr + ": " + m;
                };
                mRequestOrderManager = RequestOrderManager.GetRequestOrderManager();
                // When update checks are allowed, a launch carrying checkUpdate first resends
                // stored requests and starts a check. If a download is already running, the
                // subtitle is only hooked to its progress. Each subscription adds one more handler
                // to the manager's event.
                if(Utils.CheckForUpdate() == true)
                {
                    if (checkUpd == true)
                    {
                        SendUnsendRequests();
                        AppUpdMgr.CheckForUpdate(this);
                        AppUpdMgr.DownloadProgressChangedMessage += (s, m, p) => { UpdProg(s, m, p); };
                    }

                    if (checkUpd == false && AppUpdateManager.DownloadOn == true)
                    {
                        AppUpdMgr.DownloadProgressChangedMessage += (s, m, p) => { UpdProg(s, m, p); };
                    }
                }

                // Creates the notification channel before any route notification can be posted,
                // then initialises the hardware scanner.
                InitNotificationChannel(this);
                HwScannerInit(this);

            }
            catch(Exception ex) 
            {
                Log(Level.FATAL, "RoutesActivity OnCreate(), threw an exception: " + ex.ToString());
                throw;
            }

            // On a fresh start the route list becomes the root screen without a back stack entry;
            // after recreation it is already there.
            if (savedInstanceState == null)
            {
                ShowFragment2(routesFragment, "routesFragment");
            }

            // NanoTime is in nanoseconds, so dividing by 1,000,000 gives milliseconds:
            // 5,000,000,000 ns becomes 5000.
            PreviousNanoTimeInMilliSeconds = Java.Lang.JavaSystem.NanoTime() / 1000000;
            // The first poll runs on a pool thread right away instead of waiting for the
            // two-minute timer. It runs with fromPolling false, so the no-routes and poll-failed
            // dialogs are not suppressed.
            Task.Run(async () => 
            {
                await PollRoutesAsync();
            });

            Log(Level.TRACE, "OnCreate() - End RoutesActivity");
        }

        /// <summary>
        /// The first run is posted 120000 ms (two minutes) ahead on the UI thread. Each call also
        /// adds another NetworkWentOnline handler through SetupOnlineEventHandlers.
        /// </summary>
        public void StartPollThread()
        {
            RunOnUiThread(()=>
            {
                pollHandler.PostDelayed(new RunnableClassForPolling(this), 120000);// default 2 minutes
                PollThreadRunning = true;
                
                SetupOnlineEventHandlers();
            }
            );
            
        }

        /// <summary>
        /// Syncs the hamburger icon with the drawer state once restoration is complete.
        /// </summary>
        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);
            if (toggleDrawer != null)
                toggleDrawer.SyncState();
        }

        /// <summary>
        /// Clearing the flag lets the next OnCreate start polling again.
        /// </summary>
        protected override void OnDestroy()
        {
            PollThreadRunning = false;
            base.OnDestroy();
        }

        /// <summary>
        /// For a resume without an update request while a download is flagged, the flag is cleared
        /// so this runs once. The subtitle is hooked to progress, and a new check starts if checks
        /// are allowed.
        /// </summary>
        private void AppUpdatingOnResume()
        {
            if (Intent.GetBooleanExtra("checkUpdate", false) == false && AppUpdateManager.DownloadOn == true)
            {
                ProgressBar pb = FindViewById<ProgressBar>(Resource.Id.progressbar);
                pb.Max = 100;
                pb.Progress = 0;
                AppUpdateManager AppUpdMgr = AppUpdateManager.GetAppUpdateManager();
                string updStr = GetString(Resource.String.upd);
                Action<object, string, int> UpdProg = (s, m, p) =>
                {
                    SupportActionBar.Subtitle = updStr + ": " + m;
                };
                AppUpdateManager.DownloadOn = false;

                if (Utils.CheckForUpdate() == true)
                {
                    AppUpdMgr.CheckForUpdate(this);
                    AppUpdMgr.DownloadProgressChangedMessage += (s, m, p) => { UpdProg(s, m, p); };
                }
            }
        }

        /// <summary>
        /// Reopens the poll gate, marks the driver side as logged in and the terminal side as
        /// logged out, refreshes messages and registers the broadcast receiver. On API 23 and later
        /// with fine location granted, it requests updates every 1000 ms or 1 m of movement.
        /// Location errors are rethrown; update errors are only logged.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            mLastAckFinalized = true;
            LoginFragment.LoggedInToDriverSide = true;
            LoginFragment.LoggedInToTerminalSide = false;
            Log(Level.TRACE, "RoutesActivity() - OnResume()");
            try
            {
                Managers.MessagingMngr.Instance.RefreshMessagesToToolbar();

                LocalBroadcastManager.GetInstance(this).RegisterReceiver(receiver, new IntentFilter("brarolix.driver.action"));

                // location
                string selectedPermission = Android.Manifest.Permission.AccessFineLocation;

                if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
                {
                    if (this.CheckSelfPermission(selectedPermission) == (int)Permission.Granted)
                    {
                        Log(Level.TRACE, "RoutesActivity() - OnResume(): AccessFineLocation permission Granted");
                        // An empty provider means InitLocationManager found none enabled, so the
                        // user is asked to enable location instead of updates being requested.
                        if (locationProvider == "")
                        {
                            new Android.App.AlertDialog.Builder(this)
                                .SetTitle(this.Resources.GetString(Resource.String.loc_disable))
                                .SetMessage(this.Resources.GetString(Resource.String.gps_enable))
                                .SetPositiveButton("Ok", (s, e) => { })
                                .Show();
                            Log(Level.TRACE, "RoutesActivity() - OnResume(): AccessFineLocation failed");
                        }
                        else
                        {
                            locationManager.RequestLocationUpdates(locationProvider, 1000, 1, this);
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                Utils.Log(Level.ERROR, "OnResume - LocationAccess excep:" + ex.Message);
                throw;
            }

            try 
            {
                AppUpdatingOnResume();
            }
            catch(Exception ex)
            {
                Utils.Log(Level.ERROR, "OnResume - App updating:" + ex.Message);
            }

        }

        /// <summary>
        /// Unregistering here pairs with the registration in OnResume.
        /// </summary>
        protected override void OnPause()
        {
            LocalBroadcastManager.GetInstance(this).UnregisterReceiver(receiver);
            base.OnPause();
        }

        /// <summary>
        /// Any touch anywhere resets the inactivity counter before the event is dispatched
        /// normally.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            ElapsedTimeFromLastUserAction = 0;
            return base.DispatchTouchEvent(ev);
        }
        #region OnPermissionsRequestResult
        /// <summary>
        /// Results go to MAUI Essentials first so its own permission requests complete, then to the
        /// base. Both handled cases read grantResults[0], so they expect at least one result; other
        /// codes are logged as errors.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Microsoft.Maui.ApplicationModel.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            switch (requestCode)
            {
                case RequestLocationId:
                    {
                        if (grantResults[0] == Permission.Granted)
                        {
                            Snackbar.Make(FindViewById(Resource.Id.drawer_layout), "GPS päällä.", Snackbar.LengthShort).Show();
                            InitLocationManager();
                        }
                        else
                        {
                            Snackbar.Make(FindViewById(Resource.Id.drawer_layout), "Location permission is denied.", Snackbar.LengthShort).Show();
                        }
                    }
                    break;
                // The update manager's write permission shares its value with
                // UnloadScanImageCaptureRequestCode; the two spaces are separate because this one is
                // only for permission results.
                case AppUpdateManager.RC_HANDLE_FILE_WRITE_PERM:
                    {
                        if(grantResults[0] == Android.Content.PM.Permission.Granted)
                        {
                            AppUpdateManager.GetAppUpdateManager().WritePermissionsGranted();
                        }
                        else
                        {
                            AppUpdateManager.GetAppUpdateManager().WritePermissionsDenied();
                        }
                    }
                    break;
                default:
                    {
                        string msg = "OnRequestPermissionsResult() - Permission nor granted, with id: " + requestCode.ToString();
                        Log(Level.ERROR, msg, this.Class.ToString());
                    }
                    break;
            }
        }
        #endregion

        /// <summary>
        /// The drawer toggle gets the first look, so the home button opens the drawer. The two
        /// free-scan items start scanning in their mode. The sign item acts only when the unit scan
        /// screen is displayed, and reports false otherwise.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (toggleDrawer.OnOptionsItemSelected(item))
            {
                return true;
            }
            var id = item.ItemId;
            switch (id)
            {
                case Resource.Id.messages: Managers.MessagingMngr.Instance.ShowUI(); break;
                case Resource.Id.freeScanDelivered: ScanPackageBarcodes(ScannedPackageStatus.DeliveredPackage); break;
                case Resource.Id.freeScanReturnPickup: ScanPackageBarcodes(ScannedPackageStatus.DriverReturnPickup); break;
                case Resource.Id.sign: {
                        if(Utils.CheckIfFragmentIsDisplayed(SupportFragmentManager, "unitsScanFragment", out AndroidX.Fragment.App.Fragment uf) == true )
                        {
                            (uf as UnitsScanFragment).OpenSignatureActivity();
                            return true;
                       }
                        return false;
                    }
            }

            return base.OnOptionsItemSelected(item);
        }

        public IMenuItem MessagesMenuItem { get; set; }

        public TextView MsgCountBadge { get; set; }

        /// <summary>
        /// An action view does not trigger OnOptionsItemSelected, so the messages badge gets its
        /// own click handler. The sign item starts hidden.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.actionbarmenu, menu);
            ToolbarMenuItemOpenSignatureActivity = menu.FindItem(Resource.Id.sign);
            MessagesMenuItem = menu.FindItem(Resource.Id.messages);
            var baggeView = MessagesMenuItem?.ActionView;
            baggeView.Click += ActionView_Click;
            MsgCountBadge = baggeView?.FindViewById<TextView>(Resource.Id.badge_counter);
            Managers.MessagingMngr.Instance.RefreshMessagesToToolbar();
            ToolbarMenuItemOpenSignatureActivity?.SetVisible(false);
            return base.OnCreateOptionsMenu(menu);
        }


        private void ActionView_Click(object sender, EventArgs e)
        {
            Managers.MessagingMngr.Instance.ShowUI();
        }

        #region poll related

        /// <summary>
        /// One poll cycle. On success it switches the network state on and hands message headers to
        /// the messaging manager; when routes are listed it continues with PollReceivedAsync,
        /// otherwise stored routes are shown. A 401 triggers relogin, other errors show a dialog,
        /// and an exception falls back to stored routes.
        /// </summary>
        public async Task PollRoutesAsync(bool fromPolling = false)
        {
            var pom = CalvaTo.Managers.PollOverlapMngr.Instance;
            // Marked as started even when the gate below then skips this poll.
            pom.MarkPollStarted();

            // Stored before the gate check, so a skipped poll still changes how later refreshes
            // report empty results.
            routesFromPolling = fromPolling;

            if (!mLastAckFinalized)
                return;

            try
            {
                // Closed before the first await, so a second call that enters meanwhile returns at
                // the gate.
                mLastAckFinalized = false;

                var pollResult = await routesMG.SendPollRequestAsync();

                if (pollResult != null && pollResult.ContainsKey("success"))
                {
                    CurrentNetWorkState = NetWorkState.NetworkOn;
                    // Passed down the chain and run in PollReceivedAsync's finally block; it
                    // reopens the gate and marks the poll as acked with this result.
                    System.Action PollAckFinalized = () => { 
                        mLastAckFinalized = true;
                        pom.MarkPollAcked(pollResult);
                    };
                    var routesList = (ListOfRoutes)pollResult["success"];
                    await Managers.MessagingMngr.Instance.MsgUpdateMngr.ProcessMessagesFromPollResp(routesList.MsgHeaders, routesList.MsgHeadersTag, false);
                    // Only a non-empty route list goes through the ack chain. The return leaves
                    // finalizing to PollReceivedAsync.
                    if (routesList != null && routesList.Routes != null && routesList.Routes.Count != 0)
                    {
                        await PollReceivedAsync(routesList, PollAckFinalized);
                        return;
                    }

                    // No routes were announced, so the toolbar and list are refreshed from stored
                    // data; finally guarantees the ack callback runs even if that throws.
                    try
                    {
                        Managers.MessagingMngr.Instance.RefreshMessagesToToolbar();
                        GetRoutesFromDatabase();
                    }
                    finally
                    {
                        PollAckFinalized();
                    }
                }
                else if (pollResult.ContainsKey("error"))
                {
                    var err = (JsonProblem)pollResult["error"];
                    // A timed-out session logs in again with the saved user, or asks the user to.
                    if (err.Status == 401)
                    {
                        await ReLoginManager.ReloginHandler();
                        return;
                    }
                    Log(Level.ERROR, $"RoutesActivity - Poll failed: {err.Status.ToString()} {err.Title}");
                    ErrorDialogClass.ShowErrorDialog(this, $"{err.Status.ToString()}\n{err.Title}");
                    routesFragment.IsRefreshing();
                }
                else if (pollResult.ContainsKey("exception"))
                {
                    // The no-network dialog appears only on the transition to offline, so repeated
                    // failed polls do not stack dialogs; stored routes are shown either way.
                    if(CurrentNetWorkState != NetWorkState.NetworkOff)
                    {
                        Log(Level.ERROR, Convert.ToString(pollResult["exception"]));
                        this.RunOnUiThread(() =>
                        {
                            ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoNetwork);
                        });
                        CurrentNetWorkState = NetWorkState.NetworkOff;
                    }

                    GetRoutesFromDatabase();
                    
                    routesFragment.IsRefreshing();
                }
                else
                {
                    if (!fromPolling)
                    {
                        if (pollResult.ContainsKey("exception"))
                        {
                            Log(Level.ERROR, Convert.ToString(pollResult["exception"]));
                            ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoNetwork);
                            CurrentNetWorkState = NetWorkState.NetworkOff;
                        }
                        else
                        {
                            ErrorDialogClass.ShowErrorDialog(this, Error.ErrorPollFailed);
                        }
                    }
                    routesFragment.IsRefreshing();
                }
            }
            catch(Exception ex)
            {
                // An unexpected exception is treated as lost network.
                CurrentNetWorkState = NetWorkState.NetworkOff;
                Log(Level.ERROR, $"RoutesActivity - PollRoutes(): Exception: {ex.ToString()}");
                routesFragment.IsRefreshing();
            }
            finally
            {
                // Reopens the gate on every path, including the 401 relogin return and after
                // PollReceivedAsync has finished.
                mLastAckFinalized = true;
            }
        }

        #endregion
        
        /// <summary>
        /// Registers the end as pending, then resends stored failed visits one by one; each success
        /// removes its visit through the database manager's handler. It then asks for approval, and
        /// the approval callback buffers the end for later whatever value it receives.
        /// </summary>
        public async Task EndRoute(JsonRoute selectedRoute)
        {
            var rom = CalvaTo.Managers.RequestOrderManager.GetRequestOrderManager();
            rom.Add2PendingRouteEnds(selectedRoute);
            var db = CalvaTo.DatabaseManager.GetDatabaseManager();
            var fvs = db.GetAllFailedVisits().ToList();
            if(fvs != null && fvs.Count() > 0)
            {
                await SendFailedVisitRequests(fvs, (success, fVs) =>
                {
                    if (success)
                    {
                        foreach (var fv in fVs)
                        {
                            db.Handler.Post(() =>
                            {
                                db.RemoveFailedVisitFromDatabase(fv);
                            });
                        }
                    }
                });
                
            }
            rom.ApproveEndRoutePendingOrAddNeed(selectedRoute, (bool approval) => 
            {
                mRequestOrderManager.BufferEndForLater(selectedRoute);
            });
        }
        /// <summary>
        /// Success clears the route's need-to-send-end flag, and a route-access-sequence problem
        /// also clears it. A 400 is only logged, so the flag stays set; other errors and exceptions
        /// buffer the end for a later try. The route is then removed from pending ends.
        /// </summary>
        private void HandleRouteEndResult( Dictionary<string, object> result, JsonRoute selectedRoute)
        {
            if (result != null && result.ContainsKey("success"))
            {
                var local = new List<JsonRoute>();
                local.Add(selectedRoute);
                dbMG.SetNeedToSendRouteEnd(selectedRoute, false);
            }
            else if (result.ContainsKey("error"))
            {
                var problem = result["error"] as JsonProblem;
                Log(Level.ERROR, ($"RoutesActivity - EndRoute(): error status: {problem.Status.ToString()}, message: {problem.Title}, detail: {problem.Detail}"));
                if (problem.Type == "tag:zaldazo.fi,2017:BrarolixMobile/problem/route-access-sequence")
                {
                    Log(Level.WARN, ($"RoutesActivity - EndRoute(): stopping to send route end because of route-access-sequence error, RouteIdentity: {selectedRoute.RouteIdentity}"));
                    // next poll would bring the same info again, so let's stop sending this useless request to backend
                    dbMG.SetNeedToSendRouteEnd(selectedRoute, false);
                }
                else if( problem.Status == 400) 
                {
                    Log(Level.WARN, ($"RoutesActivity - EndRoute(): stopping to send route end because of 400 resp, RouteIdentity: {selectedRoute.RouteIdentity}"));
                }
                else
                {
                    mRequestOrderManager.BufferEndForLater(selectedRoute);
                }
            }
            else if (result.ContainsKey("exception"))
            {
                var error = result["exception"] as string;
                Log(Level.ERROR, ($"RoutesActivity - EndRoute(): Exception: {error}"));
                mRequestOrderManager.BufferEndForLater(selectedRoute);
            }

            mRequestOrderManager.RemoveFromPendingRouteEnds(selectedRoute);
        }

        /// <summary>
        /// The request is sent only when Started is set; otherwise an empty dictionary comes back,
        /// which callers read as not successful. The route is marked pending for the duration of
        /// the call.
        /// </summary>
        public async Task<Dictionary<string, object>> StartRoute(JsonRoute selectedRoute)
        {
            mRequestOrderManager.Add2PendingRouteStarts(selectedRoute);
            Log(Level.TRACE, "RoutesActivity - StartRoute()");

            var resultDictionary = new Dictionary<string, object>();

            if (selectedRoute.Started != null)
            {
                resultDictionary = await routesMG.SendRouteStatus(selectedRoute);
            }
            else
            {
                Log(Level.ERROR, "RoutesActivity - StartRoute() - Request failed.");
            }

            mRequestOrderManager.RemoveFromPendingRouteStarts(selectedRoute);

            return resultDictionary;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, until a fix has arrived; otherwise it holds the
        /// "latitude" and "longitude" keys.
        /// </summary>
        public Dictionary<string, double> GetLocation()
        {
            Dictionary<string, double> locDict = new Dictionary<string, double>();
            if (null != currentLocation)
            {
                locDict.Add("latitude", currentLocation.Latitude);
                locDict.Add("longitude", currentLocation.Longitude);
            }
            else
            {
                locDict = null;
            }

            return locDict;
        }

        /// <summary>
        /// Null or empty input reports false synchronously. Otherwise, on a pool thread: send-needs
        /// are cleared when forgetFromServer is set, and each route is put up for approval.
        /// Unapproved routes are buffered and approved ones go in one request; success removes them
        /// from the database and failure buffers them. resultHandler runs on that pool thread.
        /// </summary>
        private void ForgetRoutes(List<JsonRoute> routes, Action<bool> resultHandler, bool forgetFromServer = false)
        {
            if( routes == null || (routes != null && routes.Count == 0) )
            {
                resultHandler(false);
                return;
            }
            
            Task.Run( async () =>
            {
                try
                {
                    if( forgetFromServer == true )
                    {
                        ForgetFromServer(routes);
                    }
                    var rom = CalvaTo.Managers.RequestOrderManager.GetRequestOrderManager();
                    List<Task> approveTasks = new List<Task>();
                    var approvedForgets = new List<JsonRoute>();
                    var notApprovedForgets = new List<JsonRoute>();
                    // Each route gets an unstarted Task that its approval callback starts; the
                    // IsCompleted guard keeps Start from being called twice, which would throw.
                    routes.ForEach((fr) =>
                    {
                        Task waitTask = new Task(() => { });
                        approveTasks.Add(waitTask);
                        mRequestOrderManager.ApproveForgetRoute(fr, (approval) => 
                        {
                            if (approval)
                            {
                                approvedForgets.Add(fr);
                            }
                            else
                            {
                                notApprovedForgets.Add(fr);
                            }
                            if (waitTask.IsCompleted == false)
                            {
                                waitTask.Start();
                            }
                        }, forgetFromServer);
                    });
                    // Waits at most one minute for all approvals. A route whose callback has not
                    // arrived by then is in neither list at that point.
                    Task.WaitAll(approveTasks.ToArray(), new TimeSpan(0,1,0) );
                    notApprovedForgets.ForEach((d) => 
                    {
                    	rom.BufferForgetForLater(d);
                    });
                    
                    var resultDictionary = await routesMG.ForgetRoutes(approvedForgets);
                    var success = false;
                    
                    if (resultDictionary.ContainsKey("success"))
                    {
                        IDatabaseManager db = DatabaseManager.GetDatabaseManager();
                        foreach (var r in approvedForgets)
                        {
                            // Removals are queued on the database manager's handler rather than
                            // run here.
                            db.Handler.Post(() => { db.RemoveRouteFromDatabase(r.RouteIdentity); });
                        }

                        success = true;
                    }
                    else if (resultDictionary.ContainsKey("error"))
                    {
                        var prblm = (JsonProblem)resultDictionary["error"];
                        string errMsg = "Forget route request failed with code: " + prblm.Status.ToString() + ", mesasge: " + prblm.Title;
                        Log(Level.ERROR, errMsg);
                        success = false;
                    }
                    else
                    {
                        success = false;
                        if (resultDictionary.ContainsKey("exception"))
                        {
                            Log(Level.ERROR, Convert.ToString(resultDictionary["exception"]));
                            ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoNetwork);
                        }
                        else
                        {
                            ErrorDialogClass.ShowErrorDialog(this, Error.ErrorGeneric, "Ei voitu lopettaa reittiä.");
                        }

                        routesFragment.IsRefreshing();
                    }

                    // On any failure the approved routes are buffered for later, like the
                    // unapproved ones.
                    if( success == false)
                    {
                        approvedForgets.ForEach((f) => 
                        {
                            rom.BufferForgetForLater(f);
                        });
                    }
                    resultHandler(success);
                }
                catch(Exception ex)
                {
                    Utils.Log(Level.ERROR, $"{ex.Message} {ex.StackTrace}");
                    // The rethrow ends the pool task without calling resultHandler, and nothing
                    // awaits that task.
                    throw;
                }
            });
        }

        /// <summary>
        /// Linear scan by identity; ident must not be null, since Equals is called on it.
        /// </summary>
        public bool CheckIfRouteExistsInDatabase(string ident, List<RealmRoute> routes)
        {
            foreach (var r in routes)
            {
                if (ident.Equals(r.RouteIdentity))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Resends stored failed visits in order; the callback gets a list holding only the visit
        /// that finished, so a success removes only that visit.
        /// </summary>
        private async Task SendFailedVisitRequests(List<RealmFailedVisit> failedVisits, Action<bool, List<RealmFailedVisit>> handleResult ) 
        {
            foreach (var fv in failedVisits)
            {
                // Entries missing their stored visit or route JSON are skipped and get no
                // callback, so they stay in the database.
                if (fv.Visit != null && fv.Route != null)
                {
                    var visit = JsonConvert.DeserializeObject<JsonVisit>(fv.Visit);

                    var route = JsonConvert.DeserializeObject<JsonRoute>(fv.Route);
                    mRequestOrderManager.Add2PendingVisits(route, visit);
                    
                    // Each send is awaited, so failed visits go out strictly one after another.
                    await routesMG.SendRouteVisited(visit, route, (actionResult) =>
                    {
                        handleResult( CheckVisitRequestSuccess(actionResult), new List<RealmFailedVisit> { fv } );
                    }, false);
                }
            }
        }

        /// <summary>
        /// Non-Realm overload, used by SendUnsendRequests; scans are merged into each visit before
        /// sending. The sends are not awaited, so waitTask is started once every send has been
        /// issued, not when they finish. The callback receives the single visit that finished.
        /// </summary>
        private void SendFailedVisitRequests(List<JsonFailedVisit> failedVisits, Action<bool,JsonFailedVisit> handleResult, Task waitTask)
        {
             foreach (var fv in failedVisits)
            {
                if (fv.Visit != null && fv.Route != null)
                {
                    var visit = JsonConvert.DeserializeObject<JsonVisit>(fv.Visit);

                    visit = DataParser.AddScans2FailedVisit(visit);

                    var route = JsonConvert.DeserializeObject<JsonRoute>(fv.Route);
                    mRequestOrderManager.Add2PendingVisits(route, visit);
                    routesMG.SendRouteVisited(visit, route, (actionResult) =>
                    {
                        handleResult( CheckVisitRequestSuccess(actionResult), fv );
                    }, false);
                }
            }
            if( waitTask.IsCompleted == false )
            {
                waitTask.Start();
            }
        }

        /// <summary>
        /// Packages and images are refreshed from the database, then image data is nulled on the
        /// visit, on the route's visits and on the visit pairs' planned packages, so the JSON
        /// placed in the intent carries no images. These objects are changed in place, so the
        /// callers' instances lose their images too.
        /// </summary>
        public void StartService(JsonVisit visit, JsonRoute route, string action = "visit")
        {
            var failedVisitsLocation = dbMG.GetAllFailedVisitsJson();

            this.dbMG.UpdateJsonVisitPackages(ref visit, route);
            this.dbMG.PushVisitPkgImgs(ref visit, route);
            visit.Packages.ForEach(p => {p.Images = null;});
            route.Visits.SelectMany(v => v.Packages).ToList().ForEach(p => {p.Images = null; });
            route.VisitPairs.SelectMany(vp => vp.planPkgs).ToList().ForEach(p => { p.Images = null; });

            ServiceNofication svcm = new ServiceNofication();
            svcm.PreserveVisitFields = true;
            svcm.Action = action;
            svcm.Visit = visit;
            svcm.Route = route;
            svcm.FailedVisitsJson = failedVisitsLocation;
            Intent intent = new Intent(this, typeof(RouteService));
            string notification = JsonConvert.SerializeObject(svcm);
            intent.PutExtra("notification", notification);
            Log(Level.TRACE, "starting service");
            // Calls Android's StartService(Intent). This method's own overload takes a visit and a
            // route, so there is no recursion.
            this.StartService(intent);
        }

        /// <summary>
        /// Also returns true for a route-access-sequence problem, because retrying that visit
        /// cannot succeed; callers then remove the failed visit.
        /// </summary>
        private bool CheckVisitRequestSuccess(Dictionary<string, object> resultDictionary)
        {
            var problem = JsonProblem.FromResultDictionary(resultDictionary);
            if (resultDictionary.ContainsKey("success"))
            {
                return true;
            }
            else if (problem != null && problem.Type == "tag:zaldazo.fi,2017:BrarolixMobile/problem/route-access-sequence")
            {
                // Especial case, no use to retry this visit, because problem with route access sequence. 
                // Next poll will return the visit and visit-status json
                Log(Level.WARN, $"RoutesActivity - Stop resending visit because route-access-sequence error");
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Lets the database manager merge and load the routes, then fills the list on the UI
        /// thread from its callback. An empty result shows the no-routes dialog only for refreshes
        /// that polling did not start.
        /// </summary>
        private void GetRoutesFromDatabaseV2(List<JsonRoute> newRoutes = null)
        {
            try
            {
                dbMG.GetRoutesFromDatabase(newRoutes, (jsonRoutes) =>
                {
                    try
                    {
                        if (jsonRoutes.Count >= 0)
                        {
                            RunOnUiThread(() =>
                            {
                                routesFragment.PopulateListViewAdapter(jsonRoutes);
                            });

                            if (jsonRoutes.Count == 0 && !routesFromPolling)
                            {
                                ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoRoutesAvailable);
                                routesFragment.IsRefreshing();
                            }
                        }
                        else
                        {
                            if (!routesFromPolling)
                            {
                                ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoRoutesAvailable);
                            }
                            Log(Level.ERROR, "RoutesActivity - GetRoutesFromDatabase() - No routes available");
                            routesFragment.ShowNoRoutesLabel(true);
                            routesFragment.IsRefreshing();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(Level.ERROR, $"RoutesActivity - GetRoutesFromDatabase() - exception: {ex.ToString()}");
                        routesFragment.ShowNoRoutesLabel(true);
                        routesFragment.IsRefreshing();
                    }
                });
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
                throw;
            }
 
        }

        /// <summary>
        /// Merges freshly received routes with stored ones inside Utils.RunOnHandlerThread with the
        /// database manager. A new route that matches a stored one by identity takes its database
        /// guids, and stored routes with no match are converted and inserted. Routes whose stored
        /// object is no longer valid are dropped.
        /// </summary>
        private void GetRoutesFromDatabase(List<JsonRoute> newRoutes = null)
        {
            DataParser parser = new DataParser();
            List<JsonRoute> jsonRoutes = new List<JsonRoute>();
            List<JsonRoute> tempList = new List<JsonRoute>();
            var removedIdents = new List<string>();

            try
            {
                bool match = false;

                // The caller's list is used directly, so the merge below changes it in place.
                if (null != newRoutes)
                {
                    jsonRoutes = newRoutes;
                }

                Utils.RunOnHandlerThread(() =>
                    {
                        var realmRoutes = dbMG.AllRoutes();

                        if (null == realmRoutes)
                            return;

                        if (jsonRoutes.Count > 0)
                        {
                            foreach (RealmRoute realmRoute in realmRoutes)
                            {
                                foreach (JsonRoute json in jsonRoutes)
                                {
                                    try
                                    {
                                        if (json.RouteIdentity.Equals(realmRoute.RouteIdentity))
                                        {
                                            json.UpdateDBGuids(realmRoute);
                                            match = true;
                                            break;
                                        }
                                    }
                                    catch (Realms.Exceptions.RealmInvalidObjectException ex) 
                                    {
                                        Utils.Log(ex);
                                        removedIdents.Add(json.RouteIdentity);
                                    }
                                }

                                // match carries across the inner loop and is reset after each
                                // stored route.
                                if (!match)
                                {
                                    tempList.Add(parser.CreateJsonRoute(realmRoute));
                                }

                                match = false;
                            }

                            // Stored-only routes go in before the last new route: new [A, B] with
                            // stored [A, C] gives [A, C, B].
                            jsonRoutes.InsertRange(jsonRoutes.Count - 1, tempList);
                            // Routes whose stored object threw RealmInvalidObjectException are
                            // removed by identity.
                            foreach(string rIdent in removedIdents)
                            {
                                var rmj = jsonRoutes.FirstOrDefault((jr) =>
                                {
                                    return jr.RouteIdentity == rIdent;
                                });
                                if(rmj != null)
                                {
                                    jsonRoutes.Remove(rmj);
                                }
                            }
                        }
                        else
                        {
                            // database has routes, but new routes requests failed, so we'll show saved ones
                            foreach (RealmRoute realmRoute in realmRoutes)
                            {
                                jsonRoutes.Add(parser.CreateJsonRoute(realmRoute));
                            }
                        }
                    }, DatabaseManager.GetDatabaseManager(), 1000);

                // The list is pushed to the UI thread; an empty list from a refresh not started by
                // polling also shows the no-routes dialog.
                if (jsonRoutes.Count >= 0)
                {
                    RunOnUiThread(() =>
                    {
                        routesFragment.PopulateListViewAdapter(jsonRoutes);
                    });

                    if (jsonRoutes.Count == 0 && !routesFromPolling)
                    {
                        ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoRoutesAvailable);
                        routesFragment.IsRefreshing();
                    }
                }
                else
                {
                    if (!routesFromPolling)
                    {
                        ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoRoutesAvailable);
                    }
                    Log(Level.ERROR, "RoutesActivity - GetRoutesFromDatabase() - No routes available");
                    routesFragment.ShowNoRoutesLabel(true);
                    routesFragment.IsRefreshing();
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, $"RoutesActivity - GetRoutesFromDatabase() - exception: {ex.ToString()}");
                routesFragment.ShowNoRoutesLabel(true);
                routesFragment.IsRefreshing();
            }
        }

        /// <summary>
        /// Keeps routes whose Visits and VisitPairs are both non-null, even if they are empty. An
        /// empty input gives null, not an empty list.
        /// </summary>
        private List<JsonRoute> CheckIfRouteContainsVisits(List<JsonRoute> routes)
        {
            List<JsonRoute> returnRoutes = null;

            if (routes.Count > 0)
            {
                returnRoutes = new List<JsonRoute>();
                foreach (JsonRoute rt in routes)
                {
                    if (rt.Visits != null && rt.VisitPairs != null)
                    {
                        returnRoutes.Add(rt);
                    }
                }
            }

            return returnRoutes;
        }

        /// <summary>
        /// A save triggered by polling posts the routes-updated notification and clears the flag
        /// before saving. The save runs synchronously, so Wait returns at once; on success the list
        /// is refreshed with the saved routes merged in.
        /// </summary>
        private void DoSaveRoutes(List<JsonRoute> routes)
        {
            if (routesFromPolling)
            {
                routesFromPolling = false;
                NotifyRoutesUpdated();
            }
            var saveTask = SaveRoutesToDatabase(routes);
            saveTask.Wait();
            if( saveTask.Result )
            {
                GetRoutesFromDatabase(routes);
            }
            else
            {
                Log(Level.ERROR, "RoutesActivity - DoSaveRoutes(): Failes to save routes in database.");
            }

        }

        /// <summary>
        /// Synchronous, despite returning a Task. Each route is created or updated, and its visits
        /// and pairs are written only when both lists are non-empty. The stored route is read back,
        /// and RouteUIUpdateManager is told when the update callback has set updated. An exception
        /// stops the loop and returns false, and routes saved before it stay in place.
        /// </summary>
        private Task<bool> SaveRoutesToDatabase(List<JsonRoute> routes)
        {
            bool success = false;
            
            try
            {
                foreach (JsonRoute rt in routes)
                {
                    Log(Level.DEBUG, "Save route " + rt.RouteName + " to database.");
                    bool updated = false;
                    
                    dbMG.UpdateOrCreateRealmRoute(rt, (uJr)=> { updated = true; });
                    
                    //have to store visits and visit pairs seperated route visits from unplanned visits 
                    if(rt.Visits != null && rt.Visits.Count > 0 && rt.VisitPairs != null && rt.VisitPairs.Count > 0 )
                    {
                       dbMG.WriteVisitsAndPackagesToRoute(rt);
                    }
                    var updRoute = dbMG.GetJsonRoute(rt);
                    if (updated == true)
                    {
                        RouteUIUpdateManager.Instance.RouteUpdated( true, updRoute);
                    }
                    
                }
                success = true;
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RoutesActivity - SaveRoutesToDdatabase - Exception: {0}" + ex.ToString());
            }
            
            return Task.FromResult(success);
        }
        #region fragmentRelated

        /// <summary>
        /// Replaces the container content without a back stack entry, so the fragment becomes a
        /// root that cannot be popped. The four animations are enter, exit, pop-enter and pop-exit.
        /// </summary>
        public void ShowFragment2(AndroidX.Fragment.App.Fragment frag, string tag = null)
        {
            Log(Level.TRACE, "ShowFragment()");
            AndroidX.Fragment.App.FragmentTransaction ft = this.SupportFragmentManager.BeginTransaction();
            ft.SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out, Resource.Animation.abc_grow_fade_in_from_bottom, Resource.Animation.abc_shrink_fade_out_from_bottom);
            if (null != tag)
            {
                ft.Replace( Resource.Id.container, frag, tag);
            }
            else
            {
                ft.Replace( Resource.Id.container, frag);
            }
            ft.Commit();

            // Records the fragment for PreviousFragmentName.
            KeepTrackOfFragments(frag);
        }

        /// <summary>
        /// Same as ShowFragment2, but always tagged and added to the back stack, so back returns to
        /// the previous screen.
        /// </summary>
        public void ShowFragment(AndroidX.Fragment.App.Fragment frag, string tag)
        {
            AndroidX.Fragment.App.FragmentTransaction ft = this.SupportFragmentManager.BeginTransaction();
            ft.SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out, Resource.Animation.abc_grow_fade_in_from_bottom, Resource.Animation.abc_shrink_fade_out_from_bottom);
            ft.Replace( Resource.Id.container, frag, tag);
            ft.AddToBackStack(null);
            ft.Commit();

            KeepTrackOfFragments(frag);
        }

        public void ShowFragment(EDriverAppFragment frag, string tag = null)
        {
            AndroidX.Fragment.App.Fragment addFrag = null;

            // Only MobileVisionBarCodeScanner continues; every other value returns without a
            // transaction.
            switch(frag)
            {
                case EDriverAppFragment.MobileVisionBarCodeScanner:
                    break;
                default:
                    return;
            }
   
            AndroidX.Fragment.App.FragmentTransaction ft = this.SupportFragmentManager.BeginTransaction();
            ft.SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out, Resource.Animation.abc_grow_fade_in_from_bottom, Resource.Animation.abc_shrink_fade_out_from_bottom);
            if (null != tag)
            {
                ft.Replace( Resource.Id.container, addFrag, tag);
            }
            else
            {
                ft.Replace( Resource.Id.container, addFrag);
            }
            ft.AddToBackStack(null);

            ft.Commit();
        }
        #endregion
        #region ApplicationsMenuHandling
        /// <summary>
        /// Drawer actions; the drawer is closed after any selection. Switching to the terminal
        /// starts TerminalActivity with the same menus flag and finishes this activity, and logout
        /// asks first and keeps the user.
        /// </summary>
        private void NavigationView_NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            switch (e.MenuItem.ItemId)
            {
                case Resource.Id.nav_login:
                    Toast.MakeText(this, "Kuljettaja jo valittuna.", ToastLength.Short).Show();
                    break;
                case Resource.Id.nav_login_terminal:
                    var intent = new Android.Content.Intent(this, typeof(TerminalActivity));
                    intent.PutExtra("menus", menus);
                    this.StartActivity(intent);
                    this.Finish();
                    break;
                case Resource.Id.logout:
                    YesNoDialog alert = new YesNoDialog(GetString(Resource.String.warning), GetString(Resource.String.confirm_logout), (senderAlert, args) =>
                    {
                        Logout(false);
                    }, (senderAlert, args) =>
                    {
                        // no action needed
                    }, this);

                    alert.Show();
                    break;
                case Resource.Id.publishments:
                    var abT = this.SupportFragmentManager.BeginTransaction();
                    aboutFragment.Show(abT, "aboutFragment");
                    break;
                case Resource.Id.errorreports:
                    {
                        // The error report dialog is cleared before it is shown, so no earlier
                        // report content remains.
                        errorReportFragment.Clear();
                        var erT = this.SupportFragmentManager.BeginTransaction();
                        errorReportFragment.Show(erT, "errorReportFragment");
                    }
                    break;
                case Resource.Id.camDiagnostic:
                    {
                        CalvaTo.MLKit.CamDiagnostics.SelectCamUI();
                    }
                    break;
                case Resource.Id.republishMiddleware:
                    routesMG.RepublishRoutes(this);
                    break;
                case Resource.Id.stubDataToggle:
                    ToggleStubData();
                    break;
                case Resource.Id.deleteSignData:
                    StubDataManager.GetRouteStubDataManager(dbMG).SelectStubDataAction(this);
                    break;
            }

            FindViewById<AndroidX.DrawerLayout.Widget.DrawerLayout>(Resource.Id.drawer_layout).CloseDrawers();
        }

        /// <summary>
        /// Logs out through a new LoginFragment instance and finishes this activity. Callers here
        /// pass false, which keeps the remembered user.
        /// </summary>
        private void Logout(bool forgetUser = true)
        {
            new LoginFragment().Logout(forgetUser);
            this.Finish();
        }

        /// <summary>
        /// Swaps routes menu header button and text between "Stub data ON" and "Stub data OFF".
        /// </summary>
        public void ToggleStubData()
        {
            // Any title other than exactly "Stub data OFF" counts as on, so such a title switches
            // to OFF.
            if (stubDataItem.TitleFormatted.ToString().Equals("Stub data OFF"))
            {
                stubDataItem.SetTitle("Stub data ON");
                GenStubData = true;
            }
            else
            {
                stubDataItem.SetTitle("Stub data OFF");
                GenStubData = false;
            }
        }
        #endregion
        #region pollingHandlingstuff
        #region PollReceived

        /// <summary>
        /// Sends the poll ack (skipped for stub data) and requests the routes on 200 or 204. Any
        /// other success status, an error or an exception shows a dialog and stops the chain.
        /// ackFinalizedAction runs in finally, so the poll gate reopens whatever happens.
        /// </summary>
        private async Task PollReceivedAsync(ListOfRoutes pollResult, Action ackFinalizedAction)
        {
            Log(Level.TRACE, "PollReceived()");

            try
            {
                if( StubDataManager.CheckShouldSkipPollAckActions( pollResult ) == true )
                {
                    await RequestRoutesAsync(pollResult);
                    return;
                }
                var resultDictionary = await routesMG.SendPollAckAsync( pollResult );

                if (resultDictionary != null && resultDictionary.ContainsKey("success"))
                {
                    var status = (System.Net.HttpStatusCode)resultDictionary["success"];
                    if (status == HttpStatusCode.OK || status == HttpStatusCode.NoContent)
                    {
                        // Succesfully informed middleware that request is acknowledged, so request routes.
                        await RequestRoutesAsync(pollResult);
                        return;
                    }
                    else
                    {
                        routesFragment.IsRefreshing();
                        ErrorDialogClass.ShowErrorDialog(this, Error.ErrorPollAckFailed, resultDictionary.ToString());

                        Log(Level.ERROR, "PollReceived() - Failed!");
                        return;
                    }
                }
                else if (resultDictionary != null && resultDictionary.ContainsKey("error"))
                {
                    var err = (JsonProblem)resultDictionary["error"];
                    Log(Level.ERROR, $"RoutesActivity - Poll failed: {err.Status.ToString()} {err.Title}");
                    RunOnUiThread(() =>
                    {
                        ErrorDialogClass.ShowErrorDialog(this, $"{err.Status.ToString()}\n{err.Title}");
                    });
                    routesFragment.IsRefreshing();
                    return;
                }
                else if (resultDictionary.ContainsKey("exception"))
                {
                    Log(Level.ERROR, Convert.ToString(resultDictionary["exception"]));
                    ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoNetwork);
                    CurrentNetWorkState = NetWorkState.NetworkOff;
                }
                else
                {
                    ErrorDialogClass.ShowErrorDialog(this, Error.ErrorGetRoutesAckFailed);
                }

                routesFragment.IsRefreshing();
            }
            catch (Exception ex)
            {
                routesFragment.IsRefreshing();
                Log(Level.ERROR, $"PollReceived() - failed with exceptio: {ex.ToString()}");
                ErrorDialogClass.ShowErrorDialog(this, Error.ErrorGeneric);
            }
            finally
            {
                ackFinalizedAction();
            }
        }

        /// <summary>
        /// Fetches routes for the announced poll, or builds a stub response without an ack. A
        /// success goes on to RoutesReceivedAckAsync, while errors and exceptions show dialogs. A
        /// DictionaryExp is logged pair by pair.
        /// </summary>
        private async Task RequestRoutesAsync(ListOfRoutes receivedRoutes)
        {
            try
            {
                var doAck = true;
                Dictionary<string, object> resultDictionary;
                JsonModels.FetchRoutesVPResponse routes;
                if (StubDataManager.CheckShouldSkipGetRoutesActions(receivedRoutes) == false)
                {
                    resultDictionary = await routesMG.GetRoutesAsync(receivedRoutes);
                }
                else
                {
                    (routes, resultDictionary) = StubDataManager.GenStubGetRoutesResponse();
                    // Stub routes are never acked back to the server.
                    doAck = false;
                }
                
                if (resultDictionary != null && resultDictionary.ContainsKey("success"))
                {
                    routes = (JsonModels.FetchRoutesVPResponse)resultDictionary["success"];
                    await RoutesReceivedAckAsync(routes, doAck);
                    return;
                }
                else if (resultDictionary != null && resultDictionary.ContainsKey("error"))
                {
                    var err = (JsonProblem)resultDictionary["error"];
                    Log(Level.ERROR, "RoutesActivity - RequestRoutes(): " + err.Status.ToString() + " " + err.Title);
                    RunOnUiThread(() =>
                    {
                        ErrorDialogClass.ShowErrorDialog(this, err.Status.ToString() + "\n" + err.Title);
                    });

                    routesFragment.IsRefreshing();
                    return;
                }
                else if (resultDictionary.ContainsKey("exception"))
                {
                    Log(Level.ERROR, Convert.ToString(resultDictionary["exception"]));
                    ErrorDialogClass.ShowErrorDialog(this, Error.ErrorNoNetwork);
                    CurrentNetWorkState = NetWorkState.NetworkOff;
                }
                else
                {
                    Log(Level.ERROR, "RoutesActivity - RequestRoutes(): failed to get routes.");
                    ErrorDialogClass.ShowErrorDialog(this, Error.ErrorGetRoutesFailed);
                }

                routesFragment.IsRefreshing();
                
            }
            catch (DictionaryExp ex1)
            {
                Log(Level.ERROR, "RoutesActivity - RequestRoutes(): dictionary exception caught: {0}", ex1.ToString());
                foreach (var kv in ex1.Problem)
                {
                    Log(Level.ERROR, "KeyValuePair: " + kv.Key + ":" + kv.Value);
                }
                return;
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RoutesActivity - RequestRoutes(): failed with exception: {0}", ex.ToString());
                routesFragment.IsRefreshing();
            }
        }

        /// <summary>
        /// Cancelled routes are split off and forgotten in the background, and the list is
        /// refreshed when that succeeds. Remaining routes are acked unless they are stubs, filtered
        /// to those with visits, given action events and saved. The poll overlap manager's pending
        /// fetch list is cleared in every case.
        /// </summary>
        public async Task RoutesReceivedAckAsync(JsonModels.FetchRoutesVPResponse receivedRoutes, bool doAck = true)
        {
            
            try
            {
                var sortedRoutes = GetRoutesToForget(receivedRoutes);
                if (sortedRoutes.JsonRoutesToForget != null && sortedRoutes.JsonRoutesToForget.Count > 0)
                {
                    StubDataManager.DoPreForgetActions();
                    // GetRoutesToForget returns the same object it was given, so
                    // receivedRoutes.JsonRoutesToForget here is the list just checked.
                    ForgetRoutes(receivedRoutes.JsonRoutesToForget, (result) =>
                    {
                        if (result)
                        {
							Log(Level.DEBUG,"Routes forget succesfully !!");	
                            GetRoutesFromDatabaseV2();
                        }
                        else
                        {
                            Log(Level.ERROR,"FAILED to send forget !!");
                        }

                    }, true); // trust only middleware don't interpret any cancel lists
                }

                // With nothing left to ack, the list is refreshed from stored data.
                if (sortedRoutes.JsonRoutes != null && sortedRoutes.JsonRoutes.Count > 0)
                {
                    var confirmRoutes = false;
                    if(doAck == true )
                    {
                        confirmRoutes = await routesMG.SendGetRoutesAck(sortedRoutes);
                    }
                    else
                    {
                        confirmRoutes = true;
                    }
                    if (confirmRoutes)
                    {
                        var local = CheckIfRouteContainsVisits(sortedRoutes.JsonRoutes);                        
                        var temp = new DataParser().SetActionEvents(local);
                        DoSaveRoutes(temp);
                    }
                    else
                    {
                        Log(Level.ERROR,"FAILED to send routes ack !!");
                        ErrorDialogClass.ShowErrorDialog(this, Error.ErrorGetRoutesAckFailed);

                    }

                    routesFragment.IsRefreshing();
                }
                else
                {
                    GetRoutesFromDatabase();
                }

                routesFragment.IsRefreshing();
            }
            catch(Exception ex)
            {
                Log(Level.ERROR, "RoutesActivity - RoutesReceivedAck(): failed with exceptio: {0}", ex.ToString());
                routesFragment.IsRefreshing();
            }
            finally 
            {
                CalvaTo.Managers.PollOverlapMngr.Instance.ClearRoutesToBeFetched();
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Moves routes flagged Cancel out of JsonRoutes into JsonRoutesToForget on the same object
        /// and returns that object. Example: [A (cancel), B] leaves JsonRoutes [B] and
        /// JsonRoutesToForget [A].
        /// </summary>
        private JsonModels.FetchRoutesVPResponse GetRoutesToForget(JsonModels.FetchRoutesVPResponse receivedRoutes) 
        {
            Log(Level.TRACE, "RoutesActivity - GetRoutesToForget()");

            // Same list reference as receivedRoutes.JsonRoutes, so the removals below change the
            // received object.
            var jsonRoutes = receivedRoutes.JsonRoutes;

            var jsonRoutesToForget = new List<JsonRoute>();

            foreach ( var rt in receivedRoutes.JsonRoutes )
            {
                if(rt.Cancel == true)
                {
                    jsonRoutesToForget.Add(rt);
                }
            }

            // Removal happens in a second loop, because removing from a List inside its own
            // foreach would throw InvalidOperationException.
            foreach ( var f in jsonRoutesToForget )
            {
                if(jsonRoutes.Contains(f) == true)
                {
                    jsonRoutes.Remove(f);
                }
            } 

            receivedRoutes.JsonRoutesToForget = jsonRoutesToForget;
            receivedRoutes.JsonRoutes = jsonRoutes;

            Log(Level.DEBUG, ($"Routes to ack: {receivedRoutes.JsonRoutes.Count.ToString()} and routes to forgot: {receivedRoutes.JsonRoutesToForget.Count.ToString()}"));
            if( receivedRoutes.JsonRoutesToForget.Count > 0)
            {
                var rts = String.Join<string>( ',', receivedRoutes.JsonRoutesToForget.Select( (rtf) => rtf.RouteIdentity));
                Log(Level.DEBUG, $"Routes to forget: {rts}");
            }

            return receivedRoutes;
        }

        /// <summary>
        /// Looked up once and then cached.
        /// </summary>
        NotificationManager Manager
        {
            get
            {
                if (manager == null)
                    manager = (NotificationManager)this.GetSystemService(Context.NotificationService);
                return manager;
            }
        }

        /// <summary>
        /// Channels exist only on Android 8.0 and later, so older versions return. The second
        /// LockscreenVisibility assignment is the one that takes effect, so full content shows on
        /// the lock screen.
        /// </summary>
        private void InitNotificationChannel(Context context)
        {
            if (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.O) { return; }
            NotificationChannel mChannel = new NotificationChannel(PRIMARY_CHANNEL, NOTIF_DEFAULT, NotificationImportance.Default);
            mChannel.LockscreenVisibility = NotificationVisibility.Private;
            mChannel.LockscreenVisibility = NotificationVisibility.Public;
            mChannel.EnableVibration(true);
            mChannel.EnableLights(true);
            Manager.CreateNotificationChannel(mChannel);
        }
        /// <summary>
        /// Before 8.0 the builder sets the sound and vibration defaults itself; from 8.0 on these
        /// follow the channel. Both paths use id 0, so a new notice replaces the previous one
        /// instead of stacking.
        /// </summary>
        private void NotifyRoutesUpdated()
        {
            Notification.Builder builder;
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
            {
                Notification notification = new Notification.Builder(this.ApplicationContext)
                    .SetAutoCancel(true)
                    .SetContentTitle(this.Resources.GetString(Resource.String.notPollt))
                    .SetSmallIcon(Resource.Drawable.icon)
                    .SetDefaults(NotificationDefaults.Sound | NotificationDefaults.Vibrate)
                    .SetContentText(this.Resources.GetString(Resource.String.notPolltMore))
                    .Build();
                NotificationManager notificationManager = this.GetSystemService(Context.NotificationService) as NotificationManager;
                notificationManager.Notify(0, notification);
            }
            else
            {
                builder = new Notification.Builder(this.ApplicationContext, PRIMARY_CHANNEL)
               .SetContentTitle(this.Resources.GetString(Resource.String.notPollt))
               .SetContentText(this.Resources.GetString(Resource.String.notPolltMore))
               .SetSmallIcon(Resource.Drawable.icon)
               .SetAutoCancel(true);
                Manager.Notify(0, builder.Build());
            }

        }

        #region locationMethods
        /// <summary>
        /// Checks the fine location permission. When it is granted, a provider is chosen now;
        /// otherwise a rationale snackbar with an OK action, or a direct request, asks for both
        /// location permissions. Errors are only logged.
        /// </summary>
        private void IsLocationProviderEnabled()
        {
            try
            {
                string selectedPermission = Android.Manifest.Permission.AccessFineLocation;

                if (this.CheckSelfPermission(selectedPermission) == (int)Permission.Granted)
                {
                    InitLocationManager();
                }
                else
                {
                    if (ShouldShowRequestPermissionRationale(selectedPermission))
                    {
                        Snackbar.Make(FindViewById(Resource.Id.drawer_layout), "Aplikaation käyttö vaatii GPS paikanninta.", Snackbar.LengthIndefinite)
                            .SetAction("OK", v => RequestPermissions(PermissionLocation, RequestLocationId))
                            .Show();
                    }
                    else
                    {
                        RequestPermissions(PermissionLocation, RequestLocationId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RoutesActivity - IsLocationProviderEnabled(): Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Criteria with no accuracy or power requirement accept any enabled provider, so the first
        /// one in the returned order is used. This only picks the provider; OnResume requests
        /// updates from it.
        /// </summary>
        private void InitLocationManager()
        {
            Log(Level.TRACE, "RoutesActivity - InitLocationManager()");
            try
            {
                locationProvider = null;
                Criteria criteriaForGPSProvide = new Criteria
                {
                    Accuracy = Accuracy.NoRequirement,
                    PowerRequirement = Power.NoRequirement,
                };

                IList<string> acceptableLocationProviders = locationManager.GetProviders(criteriaForGPSProvide, enabledOnly: true);

                if (acceptableLocationProviders.Any())
                {
                    locationProvider = acceptableLocationProviders.First();
                }
                else
                {
                    locationProvider = string.Empty;
                }

                Log(Level.DEBUG, "RoutesActivity - InitLocationManager(): Using " + locationProvider);
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RoutesActivity - InitLocationManager(): Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Logs out without forgetting the user; the log line records the configured inactivity
        /// hours.
        /// </summary>
        public void LogoutAutomaticallyByTimer()
        {
            Log(Level.TRACE, $"RoutesActivity - LogoutAutomaticallyByTimer(). Constants.LogoutTimeInHoursIfDriverAppNotUsed: {Constants.LogoutTimeInHoursIfDriverAppNotUsed}");
            Logout(false);
        }
        #endregion


        /// <summary>
        /// Only the latest fix is kept, for GetLocation.
        /// </summary>
        public void OnLocationChanged(Location location)
        {
            currentLocation = location;
        }

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
        }

        
        /// <summary>
        /// Returning false means the message is not handled here.
        /// </summary>
        bool Android.OS.Handler.ICallback.HandleMessage(Message msg)
        {
            return false;
        }
        public static bool ExceptionTest { get; set; }

        public string PreviousFragmentName { get; set; }

        public void HwScannerInit(AndroidX.AppCompat.App.AppCompatActivity activity)
        {
            ScanningManager.InitHwScanner();
        }
        /// <summary>
        /// PreviousFragmentName gets the type name of the fragment shown before, or an empty string
        /// for the first one.
        /// </summary>
        private void KeepTrackOfFragments(AndroidX.Fragment.App.Fragment fragment)
        {
            PreviousFragmentName = currentFragment != null ? currentFragment.GetType().Name : "";
            currentContentFragment = fragment.GetType().Name;
            currentFragment = fragment;
        }

        /// <summary>
        /// Raised from the CurrentNetWorkState setter on any change, before the specific online or
        /// offline event.
        /// </summary>
        public event NetworkChangedDel NetworkChanged;

        public event Action NetworkWentOnline;
        public event Action NetworkWentOffline;
        /// <summary>
        /// Static flag, reset to false when the network comes back online.
        /// </summary>
        public static bool UserNotifiedNoNetWork { get; set; }
        /// <summary>
        /// True only when the active network is of the Wi-Fi type.
        /// </summary>
        public bool IsWifiAvailable
        {
            get
            {
                var activeNetwork = mConnectivityManager.ActiveNetworkInfo;
                var isWifi = activeNetwork.Type == ConnectivityType.Wifi;

                return isWifi;
            }
        }
        /// <summary>
        /// Events fire only when the value changes, and before the field is written, so handlers
        /// that read this property still see the old state. Example: going from NetworkOff to
        /// NetworkOn raises NetworkChanged(NetworkOn), then NetworkWentOnline, and only then stores
        /// NetworkOn.
        /// </summary>
        public NetWorkState CurrentNetWorkState
        {
            get { return netWorkState; }
            set
            {
                if (netWorkState != value)
                {
                    NetworkChanged?.Invoke(value);
                    if (value == NetWorkState.NetworkOn)
                    {
                        NetworkWentOnline?.Invoke();
                    }
                    else if (value == NetWorkState.NetworkOff)
                    {
                        NetworkWentOffline?.Invoke();
                    }
                }
                netWorkState = value;
            }
        }


        /// <summary>
        /// Back online: the no-network notice flag is cleared, a toast is shown, and routes not
        /// fetched earlier are fetched. Each call adds one more handler.
        /// </summary>
        public void SetupOnlineEventHandlers()
        {
            NetworkWentOnline += () => 
            {
                RoutesActivity.UserNotifiedNoNetWork = false;
                Android.Widget.Toast.MakeText(this, GetString(Resource.String.driver_is_online), Android.Widget.ToastLength.Long).Show();
                CalvaTo.Managers.RoutesUpdateMngr.Instance.HandleUnfetchRoutes();
            };
        }

        /// <summary>
        /// Runs on a new task and blocks it in steps: stored failed visits first, waiting up to a
        /// minute, then route ends through the request order manager, then approved forgets. Routes
        /// marked finished or forgettable during this call were not in the lists already read, so
        /// they go out in a later call.
        /// </summary>
        public void SendUnsendRequests() 
        {
            mRequestOrderManager.CheckCleanState();

            new Task( () => 
            {
                try
                {
                    // if have failed visits, send those first
                    var fvs = dbMG.GetAllFailedVisitsNonRealm();
                    if (null != fvs && fvs.Count > 0) 
                    {
                        var sendTask = new Task(() => { });

                        // On success each visit is removed from the database; sendTask is started
                        // by the overload once the sends are issued.
                        SendFailedVisitRequests(fvs, (success,fVs) =>
                        {
                            if(success == true)
                            {
                                dbMG.RemoveFailedVisitFromDatabase(fVs);
                            }
                        }, sendTask); 
                        sendTask.Wait(new TimeSpan(0,1,0));
                    }

                    // Read before CheckForAllVisitsDoneRoutes runs, so routes it marks now are not
                    // in this list.
                    var jEndsLst = dbMG.GetJsonRoutes((rr)=> rr.NeedToSendRouteEnd); 
                    CheckForAllVisitsDoneRoutes();
                    var jFrgLst = dbMG.GetJsonRoutes((rr) => rr.NeedToRouteForget);
                    var totalRouteEndCount = jEndsLst == null ? 0 : jEndsLst.Count();
                    var totalRouteForgetCount = jFrgLst == null ? 0 : jFrgLst.Count();
                    // Started and finished routes with no pending start, end or forget are flagged
                    // for forgetting. jFrgLst was already read, so they are handled in a later
                    // call.
                    var endedNotFinalizedLst = dbMG.GetJsonRoutes((rr)=>rr.Started != null && rr.Finished != null && 
                                                                        rr.NeedToSendRouteStarted == false &&
                                                                        rr.NeedToSendRouteEnd == false && rr.NeedToRouteForget == false); 
                    endedNotFinalizedLst.ForEach((jenf) => dbMG.SetNeedToRouteForget(jenf, true));
                    var sendSuccess = true;

                    var requestTasks = new List<Task>();

                    // End resends are started inside Utils.RunOnHandlerThread; each one adds a
                    // task that ResendEndRoute starts after its request has completed.
                    Utils.RunOnHandlerThread(() =>
                    {
                        if (totalRouteEndCount > 0)
                        {
                            // send saved ends to middle ware.
                            jEndsLst.ForEach(jr =>
                            {
                                Task waitTask = new Task(() => { });
                                requestTasks.Add(waitTask);
                                ResendEndRoute(jr, waitTask, (r)=>{ 
                                    if(!r){ sendSuccess = false; }
                                });
                            });
                            
                        }
                    }, dbMG, 10000);
                    
                    // The end resends are waited for only inside this branch. It waits with no
                    // time limit for every approval, up to one minute for the end resends, and
                    // then for the forget result. A disapproved end never starts its task, so that
                    // wait runs the full minute.
                    if(totalRouteForgetCount > 0)
                    {
                        List<Task> collectForgets = new List<Task>();
                        var approvedForgets = new List<JsonRoute>();
                        jFrgLst.ForEach((fr) =>
                        {
                            Task waitTask = new Task(() => { });
                            collectForgets.Add(waitTask);
                            mRequestOrderManager.ApproveForgetRoute(fr, (approval) => 
                            {
                                if (approval == true)
                                {
                                    approvedForgets.Add(fr);
                                }
                                if (waitTask.IsCompleted == false)
                                {
                                    waitTask.Start();
                                }
                                
                            }, false);
                        });
                        Task.WaitAll(collectForgets.ToArray());
                        totalRouteForgetCount = approvedForgets.Count();
                        Task.WaitAll(requestTasks.ToArray(), new TimeSpan(0,1,0));
                        if ( approvedForgets != null && approvedForgets.Count > 0)
                        {
                            Task waitForgetting = new Task(() => { });
                            ForgetRoutes(approvedForgets, (result) =>
                            {
                                if (result == false)
                                {
                                    sendSuccess = result; //Communication error, no reason to try rest route endings.
                                }
                                if(waitForgetting.IsCompleted == false)
                                {
                                    waitForgetting.Start();
                                }   
                            }, false);

                            waitForgetting.Wait();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Utils.Log(ex);
                    throw;
                }
            }).Start();
        }
        /// <summary>
        /// Forget-only version of the last step of SendUnsendRequests, run on the caller's thread.
        /// It waits without limit for approvals but only 200 ms for the forget result, so it can
        /// return while ForgetRoutes is still running.
        /// </summary>
        public void TrySendRouteForgets() 
        {
            try
            {
                var sendSuccess = true;
                var requestTasks = new List<Task>();
                var jFrgLst = dbMG.GetJsonRoutes((rr) => rr.NeedToRouteForget);
                var totalRouteForgetCount = jFrgLst == null ? 0 : jFrgLst.Count();

                if (totalRouteForgetCount > 0)
                {
                    List<Task> collectForgets = new List<Task>();
                    var approvedForgets = new List<JsonRoute>();
                    jFrgLst.ForEach((fr) =>
                    {
                        Task waitTask = new Task(() => { });
                        collectForgets.Add(waitTask);
                        mRequestOrderManager.ApproveForgetRoute(fr, (approval) =>
                        {
                            if (approval == true)
                            {
                                approvedForgets.Add(fr);
                            }
                            if (waitTask.IsCompleted == false)
                            {
                                waitTask.Start();
                            }

                        }, false);
                    });
                    Task.WaitAll(collectForgets.ToArray());
                    totalRouteForgetCount = approvedForgets.Count();
                    // requestTasks is empty here, so this wait returns at once.
                    Task.WaitAll(requestTasks.ToArray(), new TimeSpan(0, 1, 0));
                    if (approvedForgets != null && approvedForgets.Count > 0)
                    {
                        Task waitForgetting = new Task(() => { });
                        ForgetRoutes(approvedForgets, (result) =>
                        {
                            if (result == false)
                            {
                                sendSuccess = result; //Communication error, no reason to try rest route endings.
                            }
                            if (waitForgetting.IsCompleted == false)
                            {
                                waitForgetting.Start();
                            }
                        }, false);

                        waitForgetting.Wait(200);
                    }
                }
            }
            catch(Exception ex)
            {
                Utils.Log(ex);
            }
            
            
        }


        /// <summary>
        /// Routes that are started but not finished and have no visits left are finished now.
        /// Finished is stamped with the current time and NeedToSendRouteEnd is set on the object,
        /// while the location and database writes are queued on the database handler.
        /// </summary>
        private void CheckForAllVisitsDoneRoutes()
        {
            var zeroVisitsStatedAndNotFiniEnds = dbMG.GetJsonRoutes((rr) => (rr.Started != null && rr.Finished == null && rr.Visits.Count == 0 && rr.Finished == null)); 

            foreach(var nvr in zeroVisitsStatedAndNotFiniEnds)
            {
                nvr.Finished = new JsonTimedEvent();
                nvr.Finished.DT = Utils.GetDateNow();
                nvr.NeedToSendRouteEnd = true;
                dbMG.Handler.Post(() =>
                {
                    Utils.HandleLocation(nvr.Finished, "Wgs84");
                    dbMG.SetRouteFinished(nvr);
                    dbMG.SaveRouteSendNeeds(nvr, needToSendStart: nvr.NeedToSendRouteStarted, needToSendEnd :true, needToSendForget: nvr.NeedToRouteForget);
                });         
            }
        }
        /// <summary>
        /// Sends the start again. On success the flag is cleared on the object and in the database,
        /// and true is returned.
        /// </summary>
        private async Task<bool> ResendStartRoute(JsonRoute jr, Action<Dictionary<string,object>> resultHandler)
        {
            var startResult = await StartRoute(jr);
            var approve = startResult.ContainsKey("success"); 
            if(approve)
            {
                Log(Level.DEBUG, "Resend Start route success !!");
                jr.NeedToSendRouteStarted = false;

                dbMG.SetNeedToSendRouteStarted(jr,false);
                return approve;
            }
            return false;
        }
        /// <summary>
        /// Only an approved end is sent. Its result goes through HandleRouteEndResult, then
        /// resultHandler, and then waitTask is started. A disapproved end calls neither
        /// resultHandler nor waitTask.
        /// </summary>
        private void  ResendEndRoute(JsonRoute jr, Task waitTask, Action<bool> resultHandler)
        {
            mRequestOrderManager.ApproveEndRoutePendingOrAddNeed(jr, async (approval) => 
            {
                if (approval == true)
                {
                    var endResult = await routesMG.SendRouteStatus(jr);
                    HandleRouteEndResult(endResult, jr);
                    if (endResult != null && endResult.ContainsKey("success"))
                    {
                        resultHandler(true);
                    }
                    else
                    {
                        resultHandler(false);
                    }

                    waitTask.Start();
                }
            });
        }

        /// <summary>
        /// For routes the server asked to forget, no start or end needs to be sent any more; both
        /// flags are cleared so later resend rounds skip them.
        /// </summary>
        private void ForgetFromServer(List<JsonRoute> routes)
        {
            foreach(var r in routes)
            {
                r.NeedToSendRouteEnd = false;
                dbMG.SetNeedToSendRouteEnd(r, false);
                dbMG.SetNeedToSendRouteStarted(r, false);
            }
        }

        #region HandleBarCodes
        /// <summary>
        /// SignatureActivity OK handler. It clears SignatureActivity's OK handlers first, so a
        /// later OK does not run this again. The signature parts are kept in the Temp properties so
        /// a retry can resend with the same signature. The whole session is then posted as
        /// delivered, closing the scanner on success.
        /// </summary>
        private async void SendWithSignAsync((string, string, string, List<string>) args)
        {
            SignatureActivity.ClearOkHandlers();
            TempNameClarification = args.Item1;
            TempContentType = args.Item2;
            TempAutographDataAsBase64String = args.Item3;
            await PostCodesActions(PostCodesCallType.DeliveredScanEnd, _sessionBarcodes, emptyBufferOnSuccess: true, emptySessionBufferOnSuccess:true , status: ScannedPackageStatus.DeliveredPackage, 
                                    nameClarification: args.Item1, contentType: args.Item2, autographDataAsBase64String: args.Item3, closeScanningView: true, tryAgainAction: PostRetryCallback);
        }

        /// <summary>
        /// Read by NotSentBarcodesCount. Each PostCodesActions call sets it at the start, and it is
        /// CodeCheck until the first call.
        /// </summary>
        private PostCodesCallType MCurrentPostCodesCallType { get; set; }

        /// <summary>
        /// Handles one scan. Duplicates, blanks, codes containing "Unknown encoding" and
        /// out-of-mode scans are dropped, while a running send or a wrong barcode type shows a
        /// message. A new code goes into both dictionaries; the first code of a burst beeps and
        /// opens a 500 ms window, after which the batch is filtered for unit loads and listed in a
        /// confirmation dialog. Yes posts it as a code check, whose response drives the follow-up
        /// dialogs.
        /// </summary>
        private async Task HandleScanResultAsync((string Barcode, string BarCodeType) pair)
        {
            string barcode = pair.Item1;
            
            // CodeAlreadyHandledUtil decides, on the raw untrimmed code, whether this arrival is a
            // repeat to skip.
            if( this.CodeAlreadyHandledUtil.AlreadyHandledHandling(barcode)){
                return; 
            }
            barcode = barcode.Trim();

            bool alreadyRead = IsBarCodeAlreadyRead(barcode);

            // A code already in the session shows a toast and is then dropped by the next check.
            if (alreadyRead)
            {
                Current.RunOnUiThread(() =>
                {
                    Android.Widget.Toast.MakeText(Current, "Viivakoodi on jo luettu", ToastLength.Long).Show();
                });
            }
            
            if ( confirmationDlgOpen == true 
                    || doingReportHandling == true
                    || String.IsNullOrWhiteSpace(barcode) 
                    || barcode.Contains("Unknown encoding")
                    || ScanMode != EScanMode.ScanPackageBarcodes
                    || alreadyRead
                )
            {
                return;
            }

            if( SendingBarcodesToBackend )
            {
                ShowScannerNotification2("Uusia viivakoodeja ei voi vielä lukea. Odota, että tiedot on lähetetty.", ScanningManager.InfoMessageType.Success);
                return;
            }
            
            // The scanner's format string is checked against the code; on a mismatch an error is
            // shown and the code is not stored.
            if( UtilBC.IsInvalidType(barcode, pair.Item2))
            {
                ShowScannerNotification2(String.Format( GetString(Resource.String.txt_invalid_barcode_type_ext_format), barcode ), ScanningManager.InfoMessageType.Error);
                return;
            }

            Package pkg = new Package { PackageIdentity = barcode, DateTimeScanned = Utils.GetDateNow() };

            // TryAdd leaves an existing entry untouched, so a repeat within the batch keeps its
            // first scan time.
            _threadSafeScannedPackagesDictionary.TryAdd(barcode, pkg);
            _sessionBarcodes.TryAdd(barcode, pkg);

            // While a window is open the code is only collected, and the call that opened the
            // window shows the dialog. Example: A at 0 ms beeps and waits, B at 200 ms is stored
            // and returns, and at 500 ms one dialog lists A and B.
            if ( _waitingForMoreBarcodes) 
            {
                return;
            }

            Utils.PlayBeep(Utils.BeepType.Freq500);
            if( _waitingForMoreBarcodes == false)
            {
                _waitingForMoreBarcodes = true;
                await Task.Delay(500);
                _waitingForMoreBarcodes = false;
                // From here on, further scans are refused until the post finishes or the batch is
                // cancelled.
                SendingBarcodesToBackend = true;
            }
            
            // A unit-load code in the batch replaces the rest of the batch.
            ApplyUnitLoadFilteringOnScannedBarcodes();
            
            // This comma-and-space list is the batch text shown in dialogs and passed to back
            // handling; removeFoundCode edits it by splitting on the same separator.
            string barCodes = String.Join(", ", _threadSafeScannedPackagesDictionary.Keys.ToArray());
            var isFreeReadReturn = (mFreeScanMode == ScannedPackageStatus.DriverReturnPickup);
            string txtMarkTxt = isFreeReadReturn ? "Merkitäänkö lähetykset noudetuksi?" : GetString(Resource.String.txt_unknown_handling);
            string txtScanFormat = isFreeReadReturn ? "Luetut viivakoodit:\n\n{0}.\n\nMerkitäänkö lähetykset noudetuksi?" : GetString(Resource.String.txt_exemple_format);
            // Blocks new scans until a button or back handling clears it.
            confirmationDlgOpen = true;

            // Runs with the CodeCheck response and is also stored as the retry action. PPA codes
            // are handled first. In delivered mode a unit load with expected parcels is handled by
            // its type: a branch load asks whether to mark all parcels delivered, while route and
            // terminal loads have their code removed, with a refusal dialog if that code was
            // scanned. Other cases only drop route and terminal load codes, and unknown codes and
            // signatures follow.
            Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> handleCodeCheckResponse = async (success1, notFounds1, needSignature, ppaPkgsBarcodes, unitLdInfo) =>
            {
                HandlePpaPkgs(ppaPkgsBarcodes, notFounds1, needSignature, unitLdInfo, barCodes);

                // Removes a code from the session, from the captured barCodes text and from
                // needSignature. Example: "A, LPKY1, B" without LPKY1 becomes "A, B".
                Action<string> removeFoundCode = (code) => 
                {
                    _sessionBarcodes.TryRemove(code, out Package pkg1);
                    var codes = barCodes.Split(", ").ToList();
                    codes.Remove(code);
                    barCodes = String.Join(", ", codes);
                    needSignature.Remove(code);
                };

                // With UnitLoadJson null, the lifted comparison against 0 is false, so such
                // responses take the else branch.
                if ( ScannedPackageStatus.DeliveredPackage == mFreeScanMode && unitLdInfo != null && unitLdInfo.UnitLoadJson?.expectedParcels.Count > 0 ) 
                {
                    var ult = await unitLdInfo.UnitLoadJson.GetUnitLoadType();

                    if (ult == BackendManager.ResponseModelGetUnitLoad.UnitLoadType.Branch)
                    {
                        string txt2 = $"Skannattu koodi liittyy kuljetusyksikköön {unitLdInfo.UnitLoadCode}, joka sisältää {unitLdInfo.PackageCount} kollia. Merkitäänkö kaikki perille viedyksi?";

                        var o1 = new Dictionary<string, Action>() { { "Kyllä", async () =>
                        {
                            // Sent codes other than the unit-load code leave the session, and the
                            // unit-load code is added with the scan time from PostCodesActions if
                            // it is missing. It needs a signature when any sent code does;
                            // otherwise the backend is asked about the expected parcels. The
                            // delivered flow then starts for that code.
                            var code = unitLdInfo.UnitLoadCode;
                            unitLdInfo.SendCodes.Where(sc => sc.Item1 != code).ToList().ForEach(sc => {
                                _sessionBarcodes.TryRemove(sc.Item1, out Package _);
                            });
                            if (_sessionBarcodes.ContainsKey(code) == false)
                            {
                                _sessionBarcodes.TryAdd(code, new Package
                                {
                                    PackageIdentity = code,
                                    DateTimeScanned = unitLdInfo.ScannTime
                                });
                            }
                            if (unitLdInfo.SendCodes.Any( sc => needSignature.Contains(sc.Item1) )  == false)
                            {
                                var up = _sessionBarcodes[code];
                                up.AutographNecessary = await UnitloadCheckSign(unitLdInfo);
                            }
                            else // some include child needs signature -> ulcode signs!!
                            {
                                _sessionBarcodes[code].AutographNecessary = true;
                            }
                            HandleDeliveredPackages(code);
                        } }, { "Ei", () => 
                        {
                            // The unit-load code leaves the session and its response is cached for
                            // CheckUnitLoadItegrity, then reporting and signing continue.
                            _sessionBarcodes.TryRemove(unitLdInfo.UnitLoadCode, out Package _);
                            RememberUnitLoad(unitLdInfo.UnitLoadCode, unitLdInfo.UnitLoadJson);
                            ReportingAndSigning(notFounds1, needSignature, barCodes);
                        } } };

                        QuestionFragment qf1 = new QuestionFragment("", txt2, o1, null, false);
                        var ft2 = SupportFragmentManager.BeginTransaction();
                        qf1.Show(ft2, "questionFragment");
                    }
                    else if (ult == BackendManager.ResponseModelGetUnitLoad.UnitLoadType.Route ||  ult == BackendManager.ResponseModelGetUnitLoad.UnitLoadType.Terminal)
                    {
                        // The refusal dialog appears only when the unit-load code itself is in the
                        // batch text; either way the code is removed before the flow continues.
                        var allreadyScanned = barCodes.Split(", ").FirstOrDefault((bc) => bc.Equals(unitLdInfo.UnitLoadCode));
                        if (allreadyScanned != null)
                        {
                            var qf1 = QuestionFragment.From("", $"Kuljetusyksikölle\n {allreadyScanned} \nvapaa luenta ei ole sallittu", 
                                                                new(string, Action)[] { ("Ok",()=> { }) });
                            var ft2 = SupportFragmentManager.BeginTransaction();
                            qf1.Show(ft2, "questionFragment");
                        }
                        removeFoundCode(unitLdInfo.UnitLoadCode); // remove unitload barcode
                        ReportingAndSigning(notFounds1, needSignature, barCodes);
                    }
                }
                else 
                {
                    if (unitLdInfo != null && unitLdInfo.UnitLoadJson != null)
                    {
                        var ult = await unitLdInfo.UnitLoadJson.GetUnitLoadType();
                        if ( ult == BackendManager.ResponseModelGetUnitLoad.UnitLoadType.Terminal
                                || ult == BackendManager.ResponseModelGetUnitLoad.UnitLoadType.Route)
                        {
                            removeFoundCode(unitLdInfo.UnitLoadCode);
                        }
                    }

                    ReportingAndSigning( notFounds1, needSignature, barCodes);
                }
            };

            // Yes posts the batch as a code check: unit-load lookup on, scanner kept open, only
            // the batch cleared on success, and the response handled by handleCodeCheckResponse.
            // No removes the batch codes from the session, clears the batch and lets scanning go
            // on. Back discards the whole session.
            QuestionFragment qf = new QuestionFragment(txtMarkTxt, String.Format( txtScanFormat, barCodes), new Dictionary<string,Action>() { 
                { GetString(Resource.String.txt_yes),
                    async () =>
                        {
                            confirmationDlgOpen = false;
                            await PostCodesActions(
                                PostCodesCallType.CodeCheck, _threadSafeScannedPackagesDictionary, emptyBufferOnSuccess: true, emptySessionBufferOnSuccess: false, status: null,
                                nameClarification: null, contentType: null, autographDataAsBase64String: null, closeScanningView: false,
                                tryAgainAction: handleCodeCheckResponse, responseHandler: handleCodeCheckResponse, setCoords: false, bypassUnitLoad: false
                            );
                        } 
                    } , { GetString(Resource.String.txt_no), () => 
                        {
                            confirmationDlgOpen = false;
                            _threadSafeScannedPackagesDictionary.ToList().ForEach(kvp => 
                            {
                                _sessionBarcodes.Remove(kvp.Key, out Package _);
                            });
                            _threadSafeScannedPackagesDictionary.Clear();

                            SendingBarcodesToBackend = false;
                        } 
                    } }
                    , () => BackButtonHandling(barCodes), false
                );

            var transaction = this.SupportFragmentManager.BeginTransaction();
            qf.Show(transaction, "questionFragment");
        }

        /// <summary>
        /// PPA codes are dropped from the session and from needSignatures. When a unit load is
        /// known, every expected parcel that shares the unit load of a matching PPA parcel is
        /// removed, so the unit-load prompt no longer counts them. An information dialog then lists
        /// the PPA codes, worded singular or plural by count. Errors are only logged.
        /// </summary>
        private void HandlePpaPkgs(List<string> ppaPkgsBarcodes, List<string> notFounds1, List<string> needSignatures, UnitLoadInfo unitLdInfo, string barCodes)
        {
            try
            {
                if (ppaPkgsBarcodes == null || ppaPkgsBarcodes.Count == 0)
                {
                    return;
                }

                
                foreach (string ppaPkgBC in ppaPkgsBarcodes)
                {
                    _sessionBarcodes.TryRemove(ppaPkgBC, out Package _);
                    needSignatures.Remove(ppaPkgBC);
                    
                    if (unitLdInfo != null)
                    {
                        var match = unitLdInfo.UnitLoadJson?.expectedParcels?.FirstOrDefault((pkg) => pkg.parcelIdent == ppaPkgBC);
                        if (match != null)
                        {
                            // ToList takes a snapshot, so removing from expectedParcels inside the
                            // loop does not disturb the enumeration.
                            var ulds = unitLdInfo.UnitLoadJson?.
                                expectedParcels?.
                                Where((ep) => ep.unitLoadIdent == match.unitLoadIdent)?.ToList();
                            foreach(var pu in ulds)
                            {
                                unitLdInfo.UnitLoadJson?.expectedParcels.Remove(pu);
                            }
                        }
                    }
                }

                barCodes = String.Join(",", _sessionBarcodes.Keys);

                string ptxt = ppaPkgsBarcodes.Count > 1 ? Current.Resources!.GetString(Resource.String.txt_ppa_pkgs_scannd) 
                                            : Current.Resources!.GetString(Resource.String.txt_ppa_pkg_scannd);

                var ppaBcTxt = String.Join(", ", ppaPkgsBarcodes);

                var ppaTxt = String.Format(ptxt, ppaBcTxt);

                QuestionFragment.AskQ("PPA", ppaTxt,
                            new Dictionary<string, Action> { { 
                                "Jatka skannausta", 
                                () =>
                                {
                                 // continue scanning by user request
                                } } },
                            Current);
            }
            catch(Exception ex){
                Utils.Log(ex);
            }
        }

        /// <summary>
        /// If the batch holds a code starting with "LPKY", the batch is cut to that one code and
        /// the other batch codes leave the session too. Example: batch {A, LPKY9, B} becomes
        /// {LPKY9}, with A and B removed from the session. With several such codes, FirstOrDefault
        /// picks one by the dictionary's enumeration order.
        /// </summary>
        private void ApplyUnitLoadFilteringOnScannedBarcodes()
        {
            var ulItem = _threadSafeScannedPackagesDictionary.FirstOrDefault( (pkg) => pkg.Key.StartsWith("LPKY") );
            if(ulItem.Key != null)
            {
                foreach(var codePair in _threadSafeScannedPackagesDictionary)
                {
                    if(codePair.Key != ulItem.Key)
                    {
                        _sessionBarcodes.TryRemove(codePair.Key, out Package _);
                    }
                }
                _threadSafeScannedPackagesDictionary.Clear();
                _threadSafeScannedPackagesDictionary.TryAdd(ulItem.Key, ulItem.Value);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key; that is caught and logged, so the first cached
        /// entry for a code stays.
        /// </summary>
        private void RememberUnitLoad(string code, BackendManager.ResponseModelGetUnitLoad um)
        {
            try
            {
                UnitLoadCache.Add(code, um);
            }
            catch(Exception ex)
            {
                Utils.Log(ex);
            }
        }

        /// <summary>
        /// ConcurrentDictionary.Keys is a snapshot, so removing entries during the loop is allowed.
        /// Example: conDict {LPKY1, P1, P2}, with LPKY1 cached as expecting P1, leaves {LPKY1, P2};
        /// codes without a cache entry are untouched.
        /// </summary>
        private void CheckUnitLoadItegrity(ConcurrentDictionary<string, Package> conDict)
        {
            // go through dictionary and check inserted ul scan doesn't have unscanned packages
            foreach (string ul in conDict.Keys.Where((k) => k.StartsWith("LPKY")))
            {
                var match = UnitLoadCache.FirstOrDefault((ulC) => ulC.Key == ul);
                if (match.Key != null)
                {
                    foreach (var scanned in match.Value.expectedParcels)
                    {
                        conDict.Remove(scanned.parcelIdent, out Package sentCheck);
                    }
                }
            }
        }
        /// <summary>
        /// Asks the backend for the status of every expected parcel, stamped with the current time,
        /// and returns true when at least one of them requires a signature.
        /// </summary>
        private async Task<bool> UnitloadCheckSign(UnitLoadInfo unitLdInfo)
        {
            var pkgObjs = unitLdInfo.UnitLoadJson.expectedParcels.Select( ep => Package.GetPackage(ep.parcelIdent, Utils.GetDateNow()) ).ToArray();
            var statusResp = (await BackendManager.DriverPostParcelStatusAsync(pkgObjs)).BackendResponseDataModel as ResponseModelPackageStatus;
            var signaturePkgs = statusResp.Packages.Where((p) => p.RequiresSignature).ToList();
            return signaturePkgs.Count() > 0;
        }
        /// <summary>
        /// Unknown codes get a dialog: scan them again, or report them with photos through
        /// BarcodeReporting, where a discarded code leaves the session and a reported one replaces
        /// its entry, flagged for signature. Signature flags are set on needSignature codes right
        /// away, without waiting for the dialog.
        /// </summary>
        private void ReportingAndSigning(List<string> notFounds1, List<string> needSignature, string barcodes)
        {
            if (needSignature == null)
            {
                needSignature = new List<string>();
            }
            if (notFounds1.Count > 0)
            {
                // The signature note is added only to the single-code message.
                var txtNeedsSign = (needSignature != null && needSignature.Count > 0) ? "(vaatii allekirjoituksen)" : "";
                doingReportHandling = true;
                var barCodeHeader1 = (notFounds1.Count == 1) ? "Tuntematon viivakoodi" : "Tuntemattomia viivakoodeja";
                var scanReportMsg = (notFounds1.Count == 1) ? "Skannaa uudestaan tai ilmoita tuntematon kolli  " + txtNeedsSign 
                                                                : "Skannaa uudestaan tai ilmoita tuntemattomat kollit";
                var reportTitle = (notFounds1.Count == 1) ? "Ilmoita tuntematon kolli"
                                                            : "Ilmoita tuntemattomat kollit";

                var badBarcode = String.Join(", ", notFounds1);
                scanReportMsg = scanReportMsg + ": " + badBarcode;
                
                QuestionFragment qfMark = new QuestionFragment(barCodeHeader1, scanReportMsg,
                    new Dictionary<string, Action> {
                        { "Skannaa uudestaan", 
                            () =>
                            {
                                ScannAgain(notFounds1, needSignature);
                            }
                        },
                        { reportTitle,
                            () =>
                            {
                                BarcodeReporting rb = new BarcodeReporting(this, remBarcode => 
                                {
                                    _sessionBarcodes.TryRemove(remBarcode, out Package _);
                                }, 
                                barcodePkg => 
                                {
                                    barcodePkg.AutographNecessary = true;
                                    _sessionBarcodes.TryRemove(barcodePkg.PackageIdentity, out Package _);
                                    _sessionBarcodes.TryAdd(barcodePkg.PackageIdentity, barcodePkg);
                                }); 
                                // Reporting ends by clearing doingReportHandling and dismissing
                                // the question dialog; mandatorySignature is passed as whether any
                                // code in this response needs a signature.
                                rb.ReportUnknownPkgs(notFounds1, FreeScanImageCaptureRequestCode, () =>
                                {
                                    doingReportHandling = false;
                                    var frmt = SupportFragmentManager.FindFragmentByTag("questionFragment");
                                    if (frmt != null)
                                    {
                                        (frmt as QuestionFragment).Dismiss();
                                    }
                                }, barCodes =>
                                {
                                    return BackButtonHandling(barcodes);
                                }, needSignature.Count > 0);
                            }
                        },
                    },
                    () =>
                    {
                        return BackButtonHandling(barcodes);
                    },
                    false
                );
                var transaction = this.SupportFragmentManager.BeginTransaction();
                qfMark.Show(transaction, "questionFragment");
            }
            if (needSignature != null)
            {
                foreach (string code in needSignature)
                {
                    // The indexer throws KeyNotFoundException for a code not in the session.
                    // removeFoundCode and HandlePpaPkgs drop a code from needSignature whenever
                    // they drop it from the session.
                    var pkg = _sessionBarcodes[code];
                    if (pkg != null)
                    {
                        pkg.AutographNecessary = true;
                    }
                }
            }
        }

        /// <summary>
        /// Discards the whole scan session: the flags are reset, a toast names the discarded batch,
        /// both dictionaries are emptied and sending is unblocked. Returns false to the dialog that
        /// called it.
        /// </summary>
        public bool BackButtonHandling(string txt)
        {
            try {
            confirmationDlgOpen = false;
            doingReportHandling = false;
            Android.Widget.Toast.MakeText(this, "Luenta hylättiin (" + txt + ")", ToastLength.Long).Show();
            _sessionBarcodes.ToList().ForEach((kvp) =>
            {
                _sessionBarcodes.Remove(kvp.Key, out Package pkg);
            });
            _threadSafeScannedPackagesDictionary.Clear();
            _sessionBarcodes.Remove(txt, out Package pkg2);
            SendingBarcodesToBackend = false;
            return false; 
            }
            catch(Exception) {
                throw;
            }
        }
        #endregion

        #region BarCodeReporting

        /// <summary>
        /// Walks a list of unknown codes one at a time. Each code gets a dialog to take a label
        /// photo or discard the code, and a photo leads to a report fragment whose result adds the
        /// package and moves on to the next code. The static Current lets
        /// RoutesActivity.OnActivityResult route camera results to the instance that started them.
        /// </summary>
        public class BarcodeReporting 
        {
            /// <summary>
            /// Index of the next code to show. It is incremented right after a dialog is shown, so
            /// callbacks find the current code at index minus one.
            /// </summary>
            private int mReportBarCodeInd = 0;
            private List<string> mReportBarCodeList = null;
            private bool mDoingReportHandling;
            private bool mMandatorySignature;
            private Action mReportingFinishedAction;
            private Func<string, bool> mBackBtnFunc;

            public static BarcodeReporting Current;

            public RoutesActivity mRouteAct { get; private set; }
            public Action<string> MRemoveBarcode { get; }
            public Action<Package> MActAddBarcode { get; }
            public Android.Net.Uri MActCurrentCapturedImage { get; private set; }

            private String mCurrentCaptureImageBarcode = String.Empty;

            /// <summary>
            /// Constructing an instance makes it the static Current, replacing any earlier one.
            /// </summary>
            public BarcodeReporting(RoutesActivity act, Action<string> removeBarcode, Action<Package> addBarcodePkg)
            {
                mRouteAct = act;
                MRemoveBarcode = removeBarcode;
                MActAddBarcode = addBarcodePkg;
                Current = this;
            }

            /// <summary>
            /// Resets the walk and starts with the first code. afterAction runs once after the last
            /// code, backBtnFunc handles back from the report fragment, and mandatorySignature is
            /// copied onto each reported package.
            /// </summary>
            public void ReportUnknownPkgs(List<string> barcodes, int requestCode, Action afterAction = null, Func<string, bool> backBtnFunc = null, bool mandatorySignature = false)
            {
                mReportingFinishedAction = afterAction;
                mBackBtnFunc = backBtnFunc;
                mDoingReportHandling = true;
                mReportBarCodeInd = 0;
                mReportBarCodeList = barcodes;
                mMandatorySignature = mandatorySignature;
                HandleReportBarcodes(requestCode);
            }

            /// <summary>
            /// Past the last code the walk ends and the finish action runs once. Example with two
            /// codes: index 0 shows the first code and becomes 1, its result shows the second and
            /// makes the index 2, and the next call finds 2 &gt; 1 and finishes.
            /// </summary>
            private void HandleReportBarcodes(int requestCode)
            {
                if (mReportBarCodeInd > (mReportBarCodeList.Count - 1))
                {
                    mDoingReportHandling = false;
                    mReportingFinishedAction?.Invoke();
                    mReportingFinishedAction = null;
                    return;
                }

                Android.App.AlertDialog.Builder date = new Android.App.AlertDialog.Builder(this.mRouteAct);
                // Not cancelable, so one of the two buttons has to be chosen.
                date.SetCancelable(false);

                string bc = mReportBarCodeList[mReportBarCodeInd];
                date.SetMessage("Ota kuva kollilapusta: " + bc);
                date.SetPositiveButton("Kuvan ottoon", (s, e0) =>
                {
                    CaptureImage(bc, requestCode);
                });

                // Discard removes the current code, read at index minus one because the index was
                // already advanced, and moves on.
                date.SetNegativeButton("Hylkää luenta", (s, e0) =>
                {
                    string barCode = mReportBarCodeList[(mReportBarCodeInd - 1)];
                    MRemoveBarcode(barCode);

                    HandleReportBarcodes(requestCode);
                });

                date.Show();

                mReportBarCodeInd++;
            }

            /// <summary>
            /// Stores the code for a cancelled-capture result. If camera permission is granted, it
            /// creates an image file, shares it through the app's FileProvider and starts the
            /// camera app with that file as output. Without permission only the request is started,
            /// and no capture happens this time. Errors are logged and shown in a dialog.
            /// </summary>
            public void CaptureImage(string barcode, int requestCode)
            {
                try
                {
                    mCurrentCaptureImageBarcode = barcode;

                    Intent imageCaptureIntent = new Intent(MediaStore.ActionImageCapture);

                    if (mRouteAct.CheckCameraPermission())
                    {
                        var photoFile = CalvaTo.Utils.CreateImageFile("lp_kolli_", mRouteAct);
                        // The authority must match the FileProvider declared for the package, the
                        // package name followed by ".fileprovider".
                        MActCurrentCapturedImage = global::AndroidX.Core.Content.FileProvider.GetUriForFile(mRouteAct, mRouteAct.ApplicationContext.PackageName + ".fileprovider", photoFile);
                        imageCaptureIntent.PutExtra(MediaStore.ExtraOutput, MActCurrentCapturedImage);
                        Utils.Log(CalvaTo.NLog.Level.TRACE, $"Starting to take picture with phones default camera app, requestCode: {requestCode}");

                        mRouteAct.StartActivityForResult(imageCaptureIntent, requestCode);
                    }
                }
                catch (Exception ex)
                {

                    Utils.Log(ex);
                    Android.App.AlertDialog.Builder dialog = new Android.App.AlertDialog.Builder(mRouteAct);
                    dialog.SetCancelable(true);
                    dialog.SetTitle(mRouteAct.Resources.GetString(Resource.String.error));
                    dialog.SetMessage(ex.Message);
                    dialog.Show();
                }
            }

            /// <summary>
            /// On OK the saved image is compressed and a report fragment opens for the current
            /// code, with extra terminal-service text for request codes 2 and 3. The fragment's
            /// result builds the package, advances the walk and adds the package. On cancel, free
            /// scan discards the code and moves on, while unload scan only unpauses the unload
            /// screen.
            /// </summary>
            public void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
            {
                try
                {
                    if (resultCode == Result.Ok)
                    {
                        // we'll just handle the first response, in the same order as sent.
                        Android.Graphics.Bitmap compressedImage = CalvaTo.Managers.ImgCompressionMngr.Current.Compress(MActCurrentCapturedImage, mRouteAct);

                        var curBc = String.Empty;
                        try
                        {
                            curBc = mReportBarCodeList[(mReportBarCodeInd - 1)];
                        }
                        catch (Exception ex)
                        {
                            Utils.Log(ex);
                        }
                        var isUnloadRep = (requestCode == FreeScanImageCaptureRequestCode || requestCode == UnloadScanImageCaptureRequestCode);
                        var addTxt = isUnloadRep == true ? Application.Context.GetString(Resource.String.txt_call_terminal_service) : null;
                        ReportFragment frag = new ReportFragment(MActCurrentCapturedImage, compressedImage, curBc, (repBarcode, base64tagImg, additionalText, contentType) =>
                            {
                                var pkg = Package.GetPackage(repBarcode, additionalText, base64tagImg, contentType);
                                pkg.AutographNecessary = mMandatorySignature;
                                HandleReportBarcodes(requestCode);
                                MActAddBarcode(pkg);
                            }, addTxt, () =>
                            {
                                var barCodes = string.Join(',', mReportBarCodeList.ToArray());
                                return mBackBtnFunc(barCodes);
                            });
                        // Uses the platform FragmentManager rather than the SupportFragmentManager
                        // that the rest of this activity uses.
                        var transaction = this.mRouteAct.FragmentManager.BeginTransaction();
                        frag.Show(transaction, "reportFragment");
                    }
                    else if (resultCode == Result.Canceled)
                    {
                        if (requestCode == FreeScanImageCaptureRequestCode)
                        {
                            Android.Widget.Toast.MakeText(mRouteAct, "Luenta hylättiin (" + mCurrentCaptureImageBarcode + ")", ToastLength.Long).Show();
                            MRemoveBarcode(mCurrentCaptureImageBarcode);
                            HandleReportBarcodes(requestCode);
                        }
                        else if (requestCode == UnloadScanImageCaptureRequestCode)
                        {
                            CalvaTo.Fragments.UnloadCargoFragment.Paused = false;
                        }
                    }

                }
                catch (Exception ex)
                {
                    Utils.HandleShowError(ex, "Virhe otetun kuvan käsittelyssä");
                    Utils.Log(CalvaTo.NLog.Level.ERROR, "Error handling activity result, with barcode reporting");
                    Utils.Log(ex);
                }
            }
        }
        #endregion
        /// <summary>
        /// Last handled back press. It starts at MinValue, so the first press always passes the
        /// debounce.
        /// </summary>
        private System.DateTime LastHandled { get; set; } = System.DateTime.MinValue;
        /// <summary>
        /// 100 ms debounce window for back presses.
        /// </summary>
        private TimeSpan BackButtonSpan { get; set; } = new TimeSpan( 0,0,0,0,100);
        /// <summary>
        /// Handlers added by RegisterFragmentBackBtnHandler, at most one per fragment class.
        /// </summary>
        List<(AndroidX.Fragment.App.Fragment, Func<Task<bool>>)> backButtonHandlers = new List<(AndroidX.Fragment.App.Fragment, Func<Task<bool>>)>();
        /// <summary>
        /// Unit-load details gathered by PostCodesActions and passed to the code-check response
        /// handler.
        /// </summary>
        public class UnitLoadInfo
        {
            public string UnitLoadCode { get; set; }
            public BackendManager.ResponseModelGetUnitLoad UnitLoadJson { get; set; }
            public List<(string, Package)> SendCodes { get; set; }
            public string ScannTime { get; set;}

            public List<ResponseModelPackageStatus.JsonPackagePlanOrderInfo> Packages { get; set; }
            /// <summary>
            /// The larger of the two counts reported for the unit load; for example, 3 from the
            /// status response and 5 from the unit-load response give 5.
            /// </summary>
            public int PackageCount { get; set; }
            /// <summary>
            /// A missing code yields a default tuple whose Item1 is null, hence false.
            /// </summary>
            public bool PostPackagesContainsUnitload(string unitLoadBarcode){
                return SendCodes.FirstOrDefault( (t) => t.Item1 == unitLoadBarcode ).Item1 != null;
            }

            public bool ReqSign { get; set; }

            public UnitLoadInfo()
            {
            }
        }

        public enum EDriverAppFragment
        {
            MobileVisionBarCodeScanner = 0
        }

        /// <summary>
        /// With None, scans are ignored; only ScanPackageBarcodes lets HandleScanResultAsync store
        /// codes.
        /// </summary>
        public enum EScanMode
        {
            None = 0,
            ScanPackageBarcodes = 1
        }

        /// <summary>
        /// The scanner calls in this class use ScanningManager.InfoMessageType, not this enum.
        /// </summary>
        public enum InfoMessageType
        {
            Success = 0,
            Error = 1,
            Info = 2
        }

        /// <summary>
        /// NetworkOn is 0, so it is the default value of netWorkState.
        /// </summary>
        public enum NetWorkState
        {
            NetworkOn = 0,
            NetworkOff = 1
        }

        public delegate void NetworkChangedDel(NetWorkState networkOn);

        /// <summary>
        /// PostCodesActions casts these to int and sends that number as the status. NotSet marks
        /// that no free-scan mode has been chosen.
        /// </summary>
        public enum ScannedPackageStatus
        {
            NotSet = -1,
            DeliveredPackage = 392,
            DriverReturnPickup = 596,
            GroundLoading = 120,
            UnloadToTerminal = 761,
            DeliveryLoading = 742
        }

        /// <summary>
        /// Chosen by ScanPackageBarcodes; it picks delivered or return-pickup handling.
        /// </summary>
        private ScannedPackageStatus mFreeScanMode = ScannedPackageStatus.NotSet;

        /// <summary>
        /// The current batch awaiting confirmation and the code check; the constructor arguments
        /// are a concurrency level of 10 and an initial capacity of 100.
        /// </summary>
        ConcurrentDictionary<string, Package> _threadSafeScannedPackagesDictionary = new ConcurrentDictionary<string, Package>(10, 100);
        /// <summary>
        /// All codes kept in this scan session; the end-of-session sends post this dictionary.
        /// </summary>
        ConcurrentDictionary<string, Package> _sessionBarcodes = new ConcurrentDictionary<string, Package>(10, 100);

        /// <summary>
        /// CodeCheck posts the batch for lookup, and the other three mark the end of a session.
        /// NotSentBarcodesCount counts the batch for the first and the session for the rest.
        /// </summary>
        public enum PostCodesCallType
        {
            CodeCheck,
            DeliveredScanEnd,
            ReturnPickupEnd,
            DropVisitEnd
        }

        /// <summary>
        /// Signature parts from the last signed send, reused by SendWithSignRetryHandler.
        /// </summary>
        private string TempNameClarification { get; set; }
        private string TempContentType { get; set; }
        private string TempAutographDataAsBase64String { get; set; }
        /// <summary>
        /// Overwritten by every PostCodesActions call with its tryAgainAction, and handed to the
        /// error handler.
        /// </summary>
        private System.Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> PostRetryCallback { get; set; }
        
        private CodeAlreadyHandledUtil CodeAlreadyHandledUtil {get;set;} = new CodeAlreadyHandledUtil(2000);

        
        /// <summary>
        /// If any session code needs a signature, the signature screen is set up and started from a
        /// pool task. OK handlers are cleared before SendWithSignAsync is attached,
        /// AllowExitWithoutSigning is answered with false, and the no-signature action drops all
        /// scan state.
        /// </summary>
        public void CheckSessionCodes()
        {
            if ( _sessionBarcodes.Where( kvp => kvp.Value.AutographNecessary).Count() > 0 )
            {
                Task.Run(() => 
                {
                    SignatureActivity.ClearOkHandlers();
                    SignatureActivity.OnOKButtonPressed += SendWithSignAsync;
                    SignatureActivity.AllowExitWithoutSigning += ()=>{ return false; } ;
                    SignatureActivity.NoSignatureMessage = "Hylätäänkö viivakoodit (Kyllä) vai palataan allekirjoitukseen (Ei)";
                    SignatureActivity.NoSignatureAction += ()=>
                    {
                        _threadSafeScannedPackagesDictionary.Clear();
                        _sessionBarcodes.Clear();
                        UnitLoadCache.Clear();
                    };
                    SignatureActivity.SignMode = SignatureActivity.SignatureMode.FreeScannAndExep;
                    Intent intent = new Intent(this, typeof(SignatureActivity));
                    this.StartActivity(intent);
                });
            }
        }

        /// <summary>
        /// Ends a scan session. An empty session only ends scanning. Delivered sessions go through
        /// signature handling, return pickups are posted at once with coordinates and the sender
        /// kept as the retry callback, and other modes do nothing.
        /// </summary>
        public async void HandleScanningEnd()
        {
            if( _sessionBarcodes.Count == 0)
            {
                // no sent barcodes
                ScanningManager.EndScanning();
                return;
            }

            var barcodes = string.Join(", ", _sessionBarcodes.Keys.ToList());

            switch ( this.mFreeScanMode )
            {
                case ScannedPackageStatus.DeliveredPackage:
                    HandleDeliveredPackages(barcodes);
                    break;
                case ScannedPackageStatus.DriverReturnPickup:
                    {
                        Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> responseHandler = 
                            async (s,l,l2,l3,um) =>
                            {
                                await PostCodesActions(PostCodesCallType.ReturnPickupEnd, _sessionBarcodes 
                                                , emptyBufferOnSuccess: true, emptySessionBufferOnSuccess : true, status: ScannedPackageStatus.DriverReturnPickup
                                                , nameClarification: null, contentType: null, autographDataAsBase64String: null, closeScanningView: true
                                                , tryAgainAction: PostRetryCallback, setCoords: true
                                            );
                            };

                        // Stored before the call, so a failed post can retry with the same
                        // handler; the arguments are ignored.
                        PostRetryCallback = responseHandler; 
                        responseHandler(true, null, null, null, null);
                    }

                    break;
            }
        }

        /// <summary>
        /// Posts the session as delivered: directly when no code needs a signature, otherwise after
        /// a dialog where choosing to take a signature opens SignatureActivity. barcodes is used
        /// only in the dialog text. A successful send empties the unit-load cache.
        /// </summary>
        private void HandleDeliveredPackages(string barcodes)
        {
            // Sends a given code set with signature parts and saves those parts in the Temp
            // properties for a retry.
            System.Action<string,string,string,ConcurrentDictionary<string, Package>> SendWithSignAct = 
                async (string nameClarification, string contentType, string autographDataAsBase64String,  ConcurrentDictionary<string, Package> scodes) =>
                { 
                    SignatureActivity.ClearOkHandlers();
                    TempNameClarification = nameClarification;
                    TempContentType = contentType;
                    TempAutographDataAsBase64String = autographDataAsBase64String;
                    var res = await PostCodesActions(PostCodesCallType.DeliveredScanEnd, scodes , emptyBufferOnSuccess: true, emptySessionBufferOnSuccess : true, status: ScannedPackageStatus.DeliveredPackage,
                                            nameClarification: nameClarification, contentType: contentType, autographDataAsBase64String: autographDataAsBase64String, closeScanningView: true, tryAgainAction: PostRetryCallback, setCoords: true);
                    if( res.Item1 == true ) 
                    {
                        UnitLoadCache.Clear();
                    }
                };

            // Retry path for signed sends: it resends the current session with the saved signature
            // parts.
            Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> SendWithSignRetryHandler = 
                (s,l,l2,l3,um) => 
                {
                    SendWithSignAct(TempNameClarification, TempContentType, TempAutographDataAsBase64String, _sessionBarcodes);                                
                };

            Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> responseHandler = 
                async (s,l,l2,l3,um) => 
                {
                    var res = await PostCodesActions(PostCodesCallType.DeliveredScanEnd, _sessionBarcodes 
                                    , emptyBufferOnSuccess: true, emptySessionBufferOnSuccess : true, status: ScannedPackageStatus.DeliveredPackage
                                    , nameClarification: null, contentType: null, autographDataAsBase64String: null, closeScanningView: true
                                    , tryAgainAction: PostRetryCallback, setCoords: true);
                    if( res.Item1 == true ) 
                    {
                        UnitLoadCache.Clear();
                    }
                };

            var isOneOrMoreNeedSignature = _sessionBarcodes.Any( (b) => b.Value.AutographNecessary );
            if( isOneOrMoreNeedSignature == false )
            {
                PostRetryCallback = responseHandler;
                responseHandler(true, null, null, null, null);
                return;
            }
            
            var txt = "Otetaanko allekirjoitus viivakoodeille: " + String.Join(", ", new string[]{ barcodes });

            QuestionFragment qfMark = new QuestionFragment("Allekirjoituksen otto", txt,
                    new Dictionary<string, Action> {
                        { "Palaa skannaukseen", () =>
                            {
                                // pass no signing, continue scanning
                            }
                        },
                        { "Ota allekirjoitus", () =>
                        { 
                            // Before the signature screen opens, the retry callback is switched to
                            // the signed path and the handlers are reset.
                            PostRetryCallback = SendWithSignRetryHandler;
                            SignatureActivity.ClearOkHandlers();
                            SignatureActivity.AllowExitWithoutSigning += ()=>{ return false; } ;
                            SignatureActivity.NoSignatureMessage = "Hylätäänkö viivakoodit (Kyllä) vai palataan allekirjoitukseen (Ei)";
                            SignatureActivity.NoSignatureAction += ()=>
                            {
                                _threadSafeScannedPackagesDictionary.Clear();
                                _sessionBarcodes.Clear();
                            };
                            SignatureActivity.OnOKButtonPressed += (tup => 
                            {
                                // On OK the session is copied and emptied. The copy and the
                                // signature screen's list go to Utils.RemoveFromDict, the expected
                                // parcels of cached unit loads are removed, and the copy is sent.
                                ConcurrentDictionary<string, Package> newScanned = new ConcurrentDictionary<string, CalvaTo.DataModels.Package>(_sessionBarcodes);
                                _sessionBarcodes.Clear();
                                Utils.RemoveFromDict(newScanned, tup.Item4);
                                CheckUnitLoadItegrity(newScanned);
                                SendWithSignAct(tup.Item1, tup.Item2, tup.Item3, newScanned);
                            });
                            SignatureActivity.SignMode = SignatureActivity.SignatureMode.FreeScannAndExep;
                            // Tells the signature screen how many codes the session holds, with 0
                            // as the second value.
                            SignatureActivity.SignStats = 
                                (_sessionBarcodes.Count(), 0);
                            System.Collections.Generic.List<Package> sendJsonPackages = new System.Collections.Generic.List<Package>();
                            sendJsonPackages = _sessionBarcodes.Select( (sbc) => sbc.Value ).ToList();
                            SignatureActivity.Barcodes = sendJsonPackages;
                            Intent intent = new Intent(this, typeof(SignatureActivity));
                            this.StartActivity(intent);
                        } 
                    } 
                }
            , null, false);

            var transaction = this.SupportFragmentManager.BeginTransaction();
            qfMark.Show(transaction, "questionFragment");
        }


        /// <summary>
        /// Posts a set of codes and returns success, the unknown codes, the codes needing a
        /// signature, the PPA codes, the unit-load info, and whether a responseHandler was given.
        /// Failures show an error with the retry callback and leave success false. On success the
        /// buffers are cleared as flagged, the response lists are built, and responseHandler runs
        /// before the optional scanner close.
        /// </summary>
        internal async Task<(bool, List<string>, List<string>, List<string>, UnitLoadInfo, bool)> 
                    PostCodesActions(PostCodesCallType postCodesCallType 
                    , ConcurrentDictionary<string,Package> packages
                    , bool emptyBufferOnSuccess  // _threadSafeScannedPackagesDictionary
                    , bool emptySessionBufferOnSuccess  // _sessionBarcodes
                    , ScannedPackageStatus? status
                    , string nameClarification
                    , string contentType
                    , string autographDataAsBase64String
                    , bool closeScanningView
                    , Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> tryAgainAction = null
                    , Action<bool, List<string>, List<string>, List<string>, UnitLoadInfo> responseHandler = null
                    , bool setCoords = false
                    , bool bypassUnitLoad = true
                )
        {
            Utils.Log(Level.INFO, "Starting to post parcel codes");
            var bypassReturn = responseHandler != null;
            // Recorded first, so NotSentBarcodesCount and retries reflect this call while it is in
            // flight.
            MCurrentPostCodesCallType = postCodesCallType;
            PostRetryCallback = tryAgainAction;
            var success = false;
            List<string> notFoundPkgs = new List<string>();
            List<string> pkgsNeedSignature = new List<string>();
            List<string> ppaPkgs = new List<string>();
            UnitLoadInfo unitLoadInfo = null;
            
            ShowScannerMessage(GetString(Resource.String.txt_sending_current_barcodes), ScanningManager.InfoMessageType.Success);

            // Scan time of a unit-load code in this send, kept for the unit-load info.
            string sendUnitDateTimeScanned = null;
            var ulPair = packages.FirstOrDefault( p => p.Key.StartsWith("LPKY"));
            if(ulPair.Key != null)
            {
                sendUnitDateTimeScanned = ulPair.Value.DateTimeScanned;
            }
            // The status goes out as its numeric enum value, or null for a code check.
            var postTask = BackendManager.DriverPostParcelStatusAsync(packages, (int?)status, nameClarification, contentType, autographDataAsBase64String, true, setCoords);
                
            // The continuation body is async, so the outer task is unwrapped and this await
            // finishes after the inner work, with the returned values set.
            await postTask.ContinueWith(async (task) =>
            {
                // Cancelled and faulted posts unblock scanning and show an error with retry,
                // without calling responseHandler.
                if (postTask.IsCanceled)
                {
                    SendingBarcodesToBackend = false;
                    Utils.Log(Level.ERROR, "BackendManager.DriverPostParcelStatusAsync cancelled.");
                    HandleScanningBarcodesException(packages.Values.ToArray(), "Yhteysvirhe", "", false, true, PostRetryCallback);
                }
                else if (postTask.IsFaulted)
                {
                    SendingBarcodesToBackend = false;
                    // Flatten unwraps nested AggregateExceptions. Every inner exception is logged,
                    // but only the first picks the message: a DictionaryExp with a title uses its
                    // title and detail, while an HttpRequestException or anything else uses a
                    // fixed title with its own message.
                    var exceptions = postTask.Exception.Flatten().InnerExceptions;
                    foreach ( var c in exceptions )
                    {
                        Utils.Log(c);
                    }
                    var excp = exceptions.FirstOrDefault();
                    if (excp != null)
                    {
                        string title = null;
                        string message = null;

                        if (excp is CalvaTo.DictionaryExp)
                        {
                            var pr = (excp as CalvaTo.DictionaryExp).Problem;
                            if( pr.ContainsKey("title"))
                            {
                                pr.TryGetValue("title", out title);
                                pr.TryGetValue("detail", out message);
                                HandleScanningBarcodesException(packages.Values.ToArray(), title, message, false, true, PostRetryCallback);
                            }
                            else
                            {
                                HandleScanningBarcodesException(packages.Values.ToArray(), null, null, false, true, PostRetryCallback);       
                            }
                        }
                        else if(excp is HttpRequestException)
                        {
                            var httpExp = excp as HttpRequestException;
                            title = "Yhteysvirhe";
                            message = httpExp.Message;
                            HandleScanningBarcodesException(packages.Values.ToArray(), title, message, false, true, PostRetryCallback);
                        }
                        else
                        {
                            title = "Tuntematon virhe";
                            message = excp.Message;
                            HandleScanningBarcodesException(packages.Values.ToArray(), title, message, false, true, PostRetryCallback);
                        }
                    }
                }
                else
                {
                    var result = task.Result;
                    success = result.ResultType == DriverBackendResult.ResultTypeEnum.Success;
                    SendingBarcodesToBackend = false;

                    if (success)
                    {
                        // Snapshot taken before clearing, because packages can be one of the two
                        // buffers emptied next; the Yes button passes the batch dictionary itself.
                        var sendCodes = packages.Select( p => (p.Key, p.Value)).ToList(); 
                        // Barcodes sent to middleware successfully, remove them from lists.
                        if (emptyBufferOnSuccess == true)
                        {
                            _threadSafeScannedPackagesDictionary.Clear();

                        }
                        if( emptySessionBufferOnSuccess == true )
                        {
                            _sessionBarcodes.Clear();
                        }
                        
                        var resultModel = result.BackendResponseDataModel;
                        var responsePackages = (resultModel as ResponseModelPackageStatus).Packages;
                        BackendManager.ResponseModelGetUnitLoad um = null;
                        // Only code checks look up unit loads. The first LPKY code in the response
                        // is fetched, and its scan time comes from the sent LPKY code or else from
                        // a sent package linked to it. The count is the larger of the two reports:
                        // 3 and 5 give 5, and a missing unit-load response counts as 0.
                        if(bypassUnitLoad == false)
                        {
                            var lpkyPkge = responsePackages.FirstOrDefault((p) => p.PackageIdentity.StartsWith("LPKY"));
                            if (lpkyPkge != null)
                            {
                                um = null;
                                var ulr = await BackendManager.GetUnitLoad(lpkyPkge.PackageIdentity).ConfigureAwait(true);
                                um = ulr.Item2;
                                string unitdt = null;
                                if (sendUnitDateTimeScanned != null)
                                {
                                    unitdt = sendUnitDateTimeScanned;
                                }
                                else
                                {
                                    var linkedPkg = responsePackages.FirstOrDefault((rp) => rp.UnitLoadIdent == lpkyPkge.PackageIdentity);
                                    if (linkedPkg != null)
                                    {
                                        unitdt = sendCodes.FirstOrDefault((sc) => sc.Item1 == linkedPkg.PackageIdentity).Item2.DateTimeScanned;
                                    }
                                }
                                unitLoadInfo = new UnitLoadInfo()
                                {
                                    UnitLoadCode = lpkyPkge.PackageIdentity,
                                    PackageCount = new List<int>() { lpkyPkge.AttachedParcelCount, um?.attachedParcelCount ?? 0 }.Max(),
                                    UnitLoadJson = um,
                                    SendCodes = sendCodes.ToList(),
                                    ScannTime = unitdt,
                                    ReqSign = lpkyPkge.RequiresSignature
                                };
                            }
                        }
                        

                        // Unit-load codes are left out of the unknown and signature lists, while
                        // PPA is matched by cargo name for every package.
                        notFoundPkgs = (from responsePackage in responsePackages where ((responsePackage.OrderExists == false) && !responsePackage.PackageIdentity.StartsWith("LPKY") ) select responsePackage.PackageIdentity).ToList();
                        pkgsNeedSignature = (from responsePackage in responsePackages where ((responsePackage.RequiresSignature == true) && !responsePackage.PackageIdentity.StartsWith("LPKY")) select responsePackage.PackageIdentity).ToList();
                        ppaPkgs = (from responsePackage in responsePackages where ((responsePackage.CargoName == "PPA")) select responsePackage.PackageIdentity).ToList();

                        responseHandler?.Invoke(success, notFoundPkgs, pkgsNeedSignature, ppaPkgs, unitLoadInfo);

                        // End calls close the scanner and confirm with a toast; code checks keep
                        // it open.
                        if (closeScanningView)
                        {
                            ScanningManager.TryCloseScanningFragment();

                            var txt = "Tiedot lähetettiin.";
                            ShowScannerNotification2(txt, ScanningManager.InfoMessageType.Success, true);
                        }
                    }
                    else
                    {
                        // A non-success result reports the current batch values with the retry
                        // callback.
                        HandleScanningBarcodesException(_threadSafeScannedPackagesDictionary.Values.ToArray()
                                                        , isBackendRelatedException: SendingBarcodesToBackend, retryHandler: PostRetryCallback);
                    }

                }
                    
            }).Unwrap().ConfigureAwait(true);
            
            // On the failure paths the lists stay empty and the unit-load info stays null.
            return (success, notFoundPkgs, pkgsNeedSignature, ppaPkgs, unitLoadInfo, bypassReturn);
        }


        #region scanningStuff
        /// <summary>
        /// Unit-load responses the user declined to mark as a whole, keyed by code. Cleared when a
        /// scan session starts, after a successful delivered send, and when the signature screen is
        /// abandoned in CheckSessionCodes.
        /// </summary>
        private Dictionary<string, BackendManager.ResponseModelGetUnitLoad> UnitLoadCache = new Dictionary<string, BackendManager.ResponseModelGetUnitLoad>(); 
        #endregion

    }
}
