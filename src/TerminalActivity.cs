/*
 * Runs the terminal side of the app. It shows a main menu of buttons and three stacked fragment
 * containers, and only the topmost container that holds a fragment is visible. Every scanned code
 * enters through HandleScanResult and is routed in HandleScanResultAsync: a pending single-shot
 * action comes first, and otherwise the code goes by EScanMode to parcel read-in, attaching,
 * detaching or overflow. During read-in, codes gather in a concurrent dictionary and a
 * Handler-posted runnable sends them every five seconds through PostParcelBarcodesAsync. A failed
 * send stops these timed sends until a send succeeds. A SemaphoreSlim makes each parcel code wait
 * while a unit load suggestion for the previous one is still open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using Microsoft.Maui.ApplicationModel;

using Google.Android.Material.Navigation;

using CalvaTo.DataModels;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.NLog;
using CalvaTo.utils;

namespace CalvaTo
{
    /// <summary>
    /// The terminal side: parcels read in with a status at the working terminal, unit loads made,
    /// activated, removed and printed, parcels attached to and detached from unit loads, free
    /// exceptions and overflow. The drawer switches to the driver side.
    /// </summary>
    [Activity(Label = "@string/appName", ScreenOrientation = ScreenOrientation.Portrait)]
    public class TerminalActivity : AppCompatLogger
    {
        /// <summary>
        /// Set in OnCreate and again in OnResume, so it points to the terminal activity that was
        /// created or resumed most recently.
        /// </summary>
        public static TerminalActivity Current { get; private set; }
        /// <summary>
        /// Static, so it outlives a recreated activity. OnCreate starts polling only while it is
        /// false, StartPollThread sets it once the first poll is posted, and OnDestroy sets it back
        /// to false.
        /// </summary>
        public static bool PollThreadRunning { get; internal set; }

        public ITerminalManager terminalManager;
        /// <summary>
        /// Created in OnCreate with the parameterless Handler constructor, so it posts to the
        /// looper of the thread that created it, which is the UI thread. StartPollThread posts the
        /// polling runnable here.
        /// </summary>
        public Handler pollHandler;
        /// <summary>
        /// Set in OnCreate from the monotonic nanosecond clock divided by 1,000,000, giving
        /// milliseconds. For example, 5,000,000,000 ns becomes 5000. It is not wall-clock time.
        /// </summary>
        public long PreviousNanoTimeInMilliSeconds { get; set; }
        public long ElapsedTimeFromLastUserAction { get; set; }

        public EScanMode ScanMode { get; set; } = EScanMode.None;
        /// <summary>
        /// Checked before ScanMode. SingleShot overrides any mode, and Parcel and UnitLoad track
        /// the two steps of an attach.
        /// </summary>
        public ScanSequence CurrentSequence { get; set; } = ScanSequence.None;
        /// <summary>
        /// Holds the step before the latest change. MngrScannBarcode updates it, and so do the
        /// attach steps when they move between Parcel and UnitLoad.
        /// </summary>
        public ScanSequence PrevSequence { get; set; } = ScanSequence.None;
        /// <summary>
        /// Allows one holder at a time (initial and maximum count 1). It is created lazily in
        /// MngrScannBarcode and replaced on every ScanPackageBarcodes. HandlePackageBarcodeAsync
        /// takes it, and it is given back through ReleaseScanning or by the suggestion handler,
        /// which receives it.
        /// </summary>
        public SemaphoreSlim SemaphoreSlim { get; set; }
        /// <summary>
        /// Set just before a single-shot scan. HandleScanResultAsync reads it once, after which the
        /// state is reset, and ReturnToMainFragment clears it.
        /// </summary>
        public Action<string> SingleShotAction { get; set; }
        /// <summary>
        /// The same instance is passed to each new UnitLoadSuggestionHandler, so the status, place
        /// and last scan time written here are the ones the suggestions see.
        /// </summary>
        public BarcodeScanningUserInputs Inputs { get; } = new BarcodeScanningUserInputs();
        /// <summary>
        /// Null until the first ScanPackageBarcodes, then replaced by a new handler on each read-in
        /// session.
        /// </summary>
        public UnitLoadSuggestionHandler UnitLoadSuggestionHandler { get; private set; }
        public ParcelAttachManager AttachManager { get; } = new ParcelAttachManager();
        /// <summary>
        /// Written by KeepTrackOfFragments with the type name of the fragment that was current
        /// before the latest change. It falls back to "TerminalWorkFragment" when no fragment was
        /// current.
        /// </summary>
        public string PreviousFragmentName { get; set; } = "";
        internal CreatePlatformFromPackageFragment CreatePlatformFromPackageFragment { get; private set; }
        public PackageReceivingFragment PackageReceivingFragment { get; private set; }
        /// <summary>
        /// Forwards to the static Current of the scanner fragment, so it is null while no such
        /// fragment exists.
        /// </summary>
        public HwScannerFragment HwScannerFragment => HwScannerFragment.Current;
        /// <summary>
        /// True only when a hardware scanner exists and is also marked for use on the terminal
        /// side.
        /// </summary>
        public bool HwScannerAvailable => ScanningManager.HwScannerAvailable && ScanningManager.HwScannerInUseTerminal;

        /// <summary>
        /// The overlay buttons belong to the scanner container. UpdateContainers hides them
        /// whenever no scanner fragment is present.
        /// </summary>
        public Button ovlBtnCancel;
        public Button ovlBtnTryAgain;
        public TextView OverLayInfoBar { get; private set; }

        /// <summary>
        /// Read from the "menus" intent extra, defaulting to false. It decides whether the driver
        /// side can be opened, and it is passed on when switching to that side.
        /// </summary>
        private bool menus;
        private string currentContentFragment = "";
        /// <summary>
        /// The fragment most recently shown through ShowFragmentOnTarget, or the last fragment
        /// found after a pop; null on the main menu.
        /// </summary>
        private AndroidX.Fragment.App.Fragment currentFragment;
        private LinearLayout mainMenu;
        private View mainContent;
        private View scanContent;
        private View suggestContent;
        private AndroidX.DrawerLayout.Widget.DrawerLayout drawerLayout;

        /// <summary>
        /// Codes read in this scan session and not yet sent, keyed by barcode.
        /// </summary>
        private readonly ConcurrentDictionary<string, Package> barcodes = new ConcurrentDictionary<string, Package>();
        /// <summary>
        /// Created in OnCreate on the UI thread. The timed send runnable is posted to it.
        /// </summary>
        private Handler sendHandler;
        /// <summary>
        /// Non-null only while timed sending is scheduled. StopTimedBarcodesSending removes it from
        /// the handler and sets it to null.
        /// </summary>
        private Java.Lang.Runnable sendRunnable;
        /// <summary>
        /// Set after any failed send and cleared by a successful one or by a new read-in session.
        /// While it is true the timer skips its sends, so codes go out again only through the
        /// try-again button.
        /// </summary>
        private bool lastSendFailed;

        /// <summary>
        /// Codes are sent this often while parcels are read in.
        /// </summary>
        private const int SendIntervalMs = 5000;

        /// <summary>
        /// Chooses the branch in HandleScanResultAsync. None and FreeException have no branch
        /// there, so a code read in these modes is ignored unless the sequence is SingleShot.
        /// </summary>
        public enum EScanMode
        {
            None = 0,
            ScanPackageBarcodes = 1,
            AttachParcel = 2,
            DetachParcel = 3,
            FreeException = 4,
            Overflow = 5
        }

        /// <summary>
        /// What the next code is read for: one code for a waiting action, or the parcel and then
        /// the unit load of an attach.
        /// </summary>
        public enum ScanSequence
        {
            None = 0,
            SingleShot = 1,
            /// <summary>
            /// The next code must be a parcel; during an attach, a unit load code read at this step
            /// is refused.
            /// </summary>
            Parcel = 2,
            /// <summary>
            /// The parcel is already kept in AttachManager, and the next code must be a unit load
            /// code.
            /// </summary>
            UnitLoad = 3
        }

        /// <summary>
        /// The parcel status sent with the codes read in; the values are the backend's status codes.
        /// </summary>
        public enum ScannedPackageStatus
        {
            /// <summary>
            /// Cast straight to int when sent, so the number itself goes to the backend.
            /// ScanPackageBarcodes sets a real status before a session starts.
            /// </summary>
            NotSet = -1,
            DeliveredPackage = 392,
            DriverReturnPickup = 596,
            GroundLoading = 120,
            UnloadToTerminal = 761,
            DeliveryLoading = 742
        }

        /// <summary>
        /// Scanner title on a coloured background (a colour resource).
        /// </summary>
        public class ColorTitle
        {
            public string Title { get; set; }
            /// <summary>
            /// A colour resource id, not a colour value.
            /// </summary>
            public int Colour { get; set; }

            public ColorTitle(string title, int colour)
            {
                Title = title;
                Colour = colour;
            }
        }

        /// <summary>
        /// The parcel whose unit load is read next when a parcel is attached.
        /// </summary>
        public class ParcelAttachManager
        {
            /// <summary>
            /// Set by the first attach step and read by the second. Clear runs after a successful
            /// attach and in ReturnToMainFragment. The same instance is handed to the scanner's UI
            /// notifications, so the scanner can show what is held.
            /// </summary>
            public string ParcelBarcode { get; set; }
            /// <summary>
            /// Set just before the attach request and sent together with ParcelBarcode.
            /// </summary>
            public string UnitLoadBarcode { get; set; }

            public void Clear()
            {
                ParcelBarcode = null;
                UnitLoadBarcode = null;
            }
        }

        #region lifecycle
        /// <summary>
        /// Current is set before base.OnCreate, so anything that runs during creation already finds
        /// this instance. The Handlers are built here, on the UI thread, so their posts run there
        /// too. Every fragment the menu buttons use exists before a button can be tapped.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            Log(Level.TRACE, "OnCreate() - TerminalActivity");
            Current = this;
            base.OnCreate(savedInstanceState);
            // Microsoft.Maui.ApplicationModel setup for this activity and its saved state.
            Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.activity_terminal);

            terminalManager = TerminalManager.Instance();
            menus = Intent.GetBooleanExtra("menus", false);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = GetString(Resource.String.appName);

            drawerLayout = FindViewById<AndroidX.DrawerLayout.Widget.DrawerLayout>(Resource.Id.drawer_layout);
            NavigationView navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            IMenu menu = navigationView.Menu;
            // The driver side is offered to a user who is both driver and terminal user.
            menu.FindItem(Resource.Id.nav_login).SetVisible(menus);
            // The terminal item is hidden because this is already the terminal side. Its handler
            // still shows a toast if it is ever chosen.
            menu.FindItem(Resource.Id.nav_login_terminal).SetVisible(false);
            menu.FindItem(Resource.Id.publishments).SetVisible(false);
            menu.FindItem(Resource.Id.republishMiddleware).SetVisible(false);
            menu.FindItem(Resource.Id.stubDataToggle).SetVisible(false);
            menu.FindItem(Resource.Id.deleteSignData).SetVisible(false);
            menu.FindItem(Resource.Id.camDiagnostic).SetVisible(false);
            navigationView.NavigationItemSelected += NavigationView_NavigationItemSelected;

            mainMenu = FindViewById<LinearLayout>(Resource.Id.trm_main_menu);
            mainContent = FindViewById(Resource.Id.MainContentFragment);
            scanContent = FindViewById(Resource.Id.fragmentalue);
            suggestContent = FindViewById(Resource.Id.unit_load_suggest);
            OverLayInfoBar = FindViewById<TextView>(Resource.Id.trm_overlay_infobar);
            ovlBtnTryAgain = FindViewById<Button>(Resource.Id.trm_overlay_try_again);
            ovlBtnCancel = FindViewById<Button>(Resource.Id.trm_overlay_cancel);
            // Try again resends the codes still kept. Cancel ends scanning and also clears the
            // scanner UI's data.
            ovlBtnTryAgain.Click += async (s, e) => await OverlayTryAgainAsync();
            ovlBtnCancel.Click += (s, e) => EndScanningWithScanner(true);

            FindViewById<Button>(Resource.Id.trm_btn_receive).Click += (s, e) => ShowPackageReceiving();
            // A null argument means "start by reading a code". These methods are called back later
            // with the code that was read.
            FindViewById<Button>(Resource.Id.trm_btn_unitload).Click += (s, e) => CreatePlatformHandler(null);
            FindViewById<Button>(Resource.Id.trm_btn_activate_akl).Click += (s, e) => ActivateAklUnitload(null);
            FindViewById<Button>(Resource.Id.trm_btn_remove_unitload).Click += (s, e) => RemoveUnitLoad(null);
            FindViewById<Button>(Resource.Id.trm_btn_attach).Click += (s, e) => AttachParcel(null);
            FindViewById<Button>(Resource.Id.trm_btn_detach).Click += (s, e) => DetachParcel(null);
            FindViewById<Button>(Resource.Id.trm_btn_free_exception).Click += (s, e) => ShowFreeException();
            FindViewById<Button>(Resource.Id.trm_btn_overflow).Click += (s, e) => StartOverFlowScan();

            // The same receiving fragment instance is shown every time the receive button is
            // pressed.
            PackageReceivingFragment = new PackageReceivingFragment();
            CreatePlatformFromPackageFragment = new CreatePlatformFromPackageFragment();
            TrmUnitLoadMngr.CreateUnitLoadForRouteFragment = new CreateUnitLoadForRouteFragment();
            TrmUnitLoadMngr.CreateUnitLoadForTerminalFragment = new CreateUnitLoadForTerminalFragment();
            TrmUnitLoadMngr.CreateUnitLoadsForSittingFragment = new CreateUnitLoadsForSittingFragment();

            sendHandler = new Handler();
            pollHandler = new Handler();
            // Nanoseconds divided by 1,000,000; see the property.
            PreviousNanoTimeInMilliSeconds = Java.Lang.JavaSystem.NanoTime() / 1000000;
            // Polling starts only once while the static flag is set, so a recreated activity does
            // not post a second poll.
            if (!PollThreadRunning)
            {
                StartPollThread();
            }
            // The main screen's name, used as the previous screen before any fragment is shown.
            PreviousFragmentName = "TerminalWorkFragment";
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Becomes Current again after another activity may have replaced it.
            Current = this;
            // Marks the terminal side as logged in and the driver side as not, before the toolbar
            // messages are refreshed.
            LoginFragment.LoggedInToTerminalSide = true;
            LoginFragment.LoggedInToDriverSide = false;
            Managers.MessagingMngr.Instance.RefreshMessagesToToolbar();
        }

        protected override void OnDestroy()
        {
            // Removes the send runnable so it is no longer called on the handler once the activity
            // is gone.
            StopTimedBarcodesSending();
            // Lets the next OnCreate start polling again.
            PollThreadRunning = false;
            base.OnDestroy();
        }

        /// <summary>
        /// The photo of a free exception comes back here.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Uses RoutesActivity's request code, so a photo taken for an exception on this side
            // is handled by the same exception manager.
            if (requestCode == RoutesActivity.ExceptionBaseImageCaptureRequestCode)
            {
                ExceptionManager.current.HandleImageCaptureResult(requestCode, resultCode, data);
            }
        }

        public override void OnBackPressed()
        {
            // Back is handled in this order: close the drawer, cancel an active read-in, pop one
            // screen, and only on the main menu ask whether to log out.
            if (drawerLayout.IsDrawerOpen(AndroidX.Core.View.GravityCompat.Start))
            {
                drawerLayout.CloseDrawer(AndroidX.Core.View.GravityCompat.Start);
                return;
            }
            // While codes are read in, back goes through the scanner's cancel handling, which
            // sends what is left or asks about unsent codes.
            if (ScanMode == EScanMode.ScanPackageBarcodes && HwScannerFragment.Current != null && HwScannerFragment.Current.IsVisible)
            {
                new ScanningManager.CancelHandler(this) { ScannFragment = HwScannerFragment.Current }.BtnCancel_Click(this, EventArgs.Empty, this);
                return;
            }
            if (SupportFragmentManager.BackStackEntryCount > 0)
            {
                ShowPreviousFragment();
                return;
            }
            // Yes logs out and closes the activity; No only dismisses the dialog.
            YesNoDialog alert = new YesNoDialog(GetString(Resource.String.warning), GetString(Resource.String.confirm_logout), (senderAlert, args) =>
            {
                new LoginFragment().Logout(false);
                Finish();
            }, (senderAlert, args) =>
            {
            }, this);
            alert.Show();
        }

        public void StartPollThread()
        {
            // The first poll runs 60,000 ms (one minute) after this call. The flag is set after
            // the runnable has been posted.
            RunOnUiThread(() =>
            {
                pollHandler.PostDelayed(new TrmRunnableClassForPolling(this), 60000);
                PollThreadRunning = true;
            });
        }

        /// <summary>
        /// One poll as the terminal app: the messages of the poll reply go to the messages list and
        /// the toolbar.
        /// </summary>
        public async Task PollMessagesAsync(bool fromPolling = false)
        {
            var pollResult = await new BackendConnection.Sender.PollRequest("TERMINAL_APP").SendPollRequest();
            // A null reply, or one without a "success" entry, is ignored: no messages are
            // processed and the toolbar is not refreshed.
            if (pollResult != null && pollResult.ContainsKey("success"))
            {
                // The cast requires the "success" value to be a ListOfRoutes; any other type
                // throws InvalidCastException to the caller.
                var routesList = (ListOfRoutes)pollResult["success"];
                await Managers.MessagingMngr.Instance.MsgUpdateMngr.ProcessMessagesFromPollResp(routesList.MsgHeaders, routesList.MsgHeadersTag, false);
                // After the awaits this may continue on another thread, so the toolbar update is
                // posted to the UI thread.
                RunOnUiThread(() => Managers.MessagingMngr.Instance.RefreshMessagesToToolbar());
            }
        }

        /// <summary>
        /// Assigned in OnCreateOptionsMenu, so it is null until the toolbar menu has been created.
        /// </summary>
        public TextView MsgCountBadge { get; private set; }

        /// <summary>
        /// Of the toolbar's items the terminal has the messages with their unread count.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The shared action bar menu is inflated, and the items that belong only to the driver
            // side are hidden.
            MenuInflater.Inflate(Resource.Menu.actionbarmenu, menu);
            menu.FindItem(Resource.Id.sign).SetVisible(false);
            menu.FindItem(Resource.Id.freeScanDelivered).SetVisible(false);
            menu.FindItem(Resource.Id.freeScanReturnPickup).SetVisible(false);
            var badgeView = menu.FindItem(Resource.Id.messages).ActionView;
            // The badge is the messages item's action view, so tapping it opens the messages
            // directly. OnOptionsItemSelected handles the same item when it is selected through
            // the menu instead.
            badgeView.Click += (s, e) => Managers.MessagingMngr.Instance.ShowUI();
            MsgCountBadge = badgeView.FindViewById<TextView>(Resource.Id.badge_counter);
            Managers.MessagingMngr.Instance.RefreshMessagesToToolbar();
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.messages)
            {
                Managers.MessagingMngr.Instance.ShowUI();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        private void NavigationView_NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            switch (e.MenuItem.ItemId)
            {
                case Resource.Id.nav_login:
                    var intent = new Android.Content.Intent(this, typeof(RoutesActivity));
                    // The flag is passed on so the driver side can offer the way back here.
                    intent.PutExtra("menus", menus);
                    StartActivity(intent);
                    // Only one side is open at a time.
                    Finish();
                    break;
                case Resource.Id.nav_login_terminal:
                    Toast.MakeText(this, "Terminaali jo valittuna.", ToastLength.Short).Show();
                    break;
                case Resource.Id.errorreports:
                    // Error reports go into the scanner container, which covers the main content
                    // while it is shown.
                    ShowFragmentOnTarget(Resource.Id.fragmentalue, new ErrorReportFragment(), "errorReportFragment");
                    break;
                case Resource.Id.logout:
                    YesNoDialog alert = new YesNoDialog(GetString(Resource.String.warning), GetString(Resource.String.confirm_logout), (senderAlert, args) =>
                    {
                        new LoginFragment().Logout(false);
                        Finish();
                    }, (senderAlert, args) =>
                    {
                    }, this);
                    alert.Show();
                    break;
            }
            // The drawer is closed after every choice, including ids without a case.
            drawerLayout.CloseDrawer(AndroidX.Core.View.GravityCompat.Start);
        }
        #endregion

        #region fragments
        /// <summary>
        /// Shows the fragment in one of the screen's containers with a back stack entry. The
        /// scanner container covers the main content, the unit load suggestion covers both.
        /// </summary>
        public void ShowFragmentOnTarget(int target, AndroidX.Fragment.App.Fragment fragment, string tag = null)
        {
            // Replace removes whatever the target container held. The tag falls back to the
            // fragment's type name. Commit runs later, so FindFragmentById would not yet see the
            // new fragment; UpdateContainers is therefore posted to run after the transaction.
            RunOnUiThread(() =>
            {
                var ft = SupportFragmentManager.BeginTransaction();
                ft.Replace(target, fragment, tag ?? fragment.GetType().Name);
                ft.AddToBackStack(null);
                ft.Commit();
                KeepTrackOfFragments(fragment);
                PostUpdateContainers();
            });
        }

        /// <summary>
        /// Goes back one step, e.g. from the scanner to the screen that started it.
        /// </summary>
        public void ShowPreviousFragment()
        {
            // PopBackStackImmediate completes the pop before returning, so the containers can be
            // updated at once. With an empty stack nothing is popped, and only the tracking is
            // read again.
            RunOnUiThread(() =>
            {
                SupportFragmentManager.PopBackStackImmediate();
                currentFragment = SupportFragmentManager.Fragments.LastOrDefault();
                currentContentFragment = currentFragment?.GetType().Name ?? "";
                UpdateContainers();
            });
        }

        /// <summary>
        /// Clears every screen and scan state and shows the main menu.
        /// </summary>
        public void ReturnToMainFragment()
        {
            RunOnUiThread(() =>
            {
                // Each call pops one entry and returns false when the stack is empty, so the empty
                // loop body pops everything.
                while (SupportFragmentManager.PopBackStackImmediate())
                {
                }
                // Fragments that no back stack entry covers are removed one by one. CommitNow
                // applies each removal immediately.
                foreach (var f in SupportFragmentManager.Fragments)
                {
                    SupportFragmentManager.BeginTransaction().Remove(f).CommitNow();
                }
                ScanMode = EScanMode.None;
                CurrentSequence = ScanSequence.None;
                SingleShotAction = null;
                AttachManager.Clear();
                // Scanning hides the action bar, so it is shown again here and gets its title
                // back.
                SupportActionBar.Show();
                SupportActionBar.Title = GetString(Resource.String.appName);
                // With null, the previous name becomes the fragment current until now, and nothing
                // is tracked as current.
                KeepTrackOfFragments(null);
                UpdateContainers();
            });
        }

        /// <summary>
        /// Example: A is shown and then B, so PreviousFragmentName becomes "A" and currentFragment
        /// becomes B. If nothing was current, the previous name is "TerminalWorkFragment".
        /// </summary>
        private void KeepTrackOfFragments(AndroidX.Fragment.App.Fragment fragment)
        {
            PreviousFragmentName = currentFragment != null ? currentFragment.GetType().Name : "TerminalWorkFragment";
            currentContentFragment = fragment?.GetType().Name ?? "";
            currentFragment = fragment;
        }

        private void PostUpdateContainers()
        {
            new Handler().Post(UpdateContainers);
        }

        /// <summary>
        /// Only the topmost container in use is shown; the main menu when none is.
        /// </summary>
        private void UpdateContainers()
        {
            // Example: with a suggestion and a scanner both present, only the suggestion container
            // shows. With only a scanner, the scanner shows. With no fragment anywhere, the main
            // menu shows.
            bool suggest = SupportFragmentManager.FindFragmentById(Resource.Id.unit_load_suggest) != null;
            bool scan = SupportFragmentManager.FindFragmentById(Resource.Id.fragmentalue) != null;
            bool content = SupportFragmentManager.FindFragmentById(Resource.Id.MainContentFragment) != null;
            suggestContent.Visibility = suggest ? ViewStates.Visible : ViewStates.Gone;
            scanContent.Visibility = scan && !suggest ? ViewStates.Visible : ViewStates.Gone;
            mainContent.Visibility = content && !scan && !suggest ? ViewStates.Visible : ViewStates.Gone;
            mainMenu.Visibility = !content && !scan && !suggest ? ViewStates.Visible : ViewStates.Gone;
            // The overlay bar and its buttons belong to the scanner, so they are hidden whenever
            // the scanner container is empty.
            if (!scan)
            {
                OverLayInfoBar.Visibility = ViewStates.Gone;
                ovlBtnCancel.Visibility = ViewStates.Gone;
                ovlBtnTryAgain.Visibility = ViewStates.Gone;
            }
        }

        private void ShowPackageReceiving()
        {
            // The title stays until ReturnToMainFragment puts the app name back.
            SupportActionBar.Title = "Kollien vastaanotto";
            ShowFragmentOnTarget(Resource.Id.MainContentFragment, PackageReceivingFragment, nameof(PackageReceivingFragment));
        }

        private void ShowFreeException()
        {
            SupportActionBar.Title = "Vapaa poikkeama";
            // The form gets a function returning this activity and a new empty sign list each
            // time, so entries from an earlier exception are not carried over.
            FreeExceptionFragment.ActivityInUse = () => this;
            FreeExceptionFragment.SignList = new List<(string, string, string, string)>();
            // The scanner replaces the form in the same container, so the form shows the scanned
            // codes when it comes back.
            ShowFragmentOnTarget(Resource.Id.fragmentalue, new FreeExceptionFragment(), "freeExceptionFragment");
        }

        /// <summary>
        /// The list replaces nothing: the asking fragment is hidden under it and shown again when
        /// an item is chosen, so its fields keep what was typed.
        /// </summary>
        public void GetListSelection<T>(AndroidX.Fragment.App.Fragment caller, ListViewSelectFragment<T> fragment, List<T> items, ListViewSelectFragment<T>.ReturnHandlerWithItem handler)
        {
            // ItemSelected pops the entry added below. Popping undoes both the Hide and the Add,
            // so the caller is visible again. caller.Id is the id of the container the caller sits
            // in.
            fragment.Items = items;
            fragment.ItemReturnWithItem = handler;
            fragment.ItemSelected = () => SupportFragmentManager.PopBackStack();
            SupportFragmentManager.BeginTransaction()
                .Hide(caller)
                .Add(caller.Id, fragment, "ListViewSelectFragment")
                .AddToBackStack(null)
                .Commit();
        }

        /// <summary>
        /// The list takes the asking fragment's place; back (or a chosen item) brings the asking
        /// fragment back anew, so it reads the choice again when it starts.
        /// </summary>
        public void GetListSelectionBackStack<T>(AndroidX.Fragment.App.Fragment caller, ListViewSelectFragment<T> fragment, List<T> items, ListViewSelectFragment<T>.ReturnHandlerWithItem handler, string backStackName)
        {
            // Replace removes the caller's view. The entry is named with backStackName, and
            // popping it recreates the caller.
            fragment.Items = items;
            fragment.ItemReturnWithItem = handler;
            fragment.ItemSelected = () => SupportFragmentManager.PopBackStack();
            SupportFragmentManager.BeginTransaction()
                .Replace(caller.Id, fragment, "ListViewSelectFragment")
                .AddToBackStack(backStackName)
                .Commit();
        }
        #endregion

        #region scanning
        /// <summary>
        /// Codes that are still waiting. A successful send removes the codes it sent.
        /// </summary>
        public int NotSentBarcodesCount => barcodes.Count;
        /// <summary>
        /// True from the start of a send until its finally block. The timer skips a round while it
        /// is true, so timed sends never overlap.
        /// </summary>
        public bool SendingBarcodesToBackend { get; private set; }

        /// <summary>
        /// Starts (or continues) reading codes in the given mode; each code goes to
        /// HandleScanResult.
        /// </summary>
        public void MngrScannBarcode(string title, EScanMode scanMode = EScanMode.ScanPackageBarcodes, ScanSequence scanSeq = ScanSequence.None, ColorTitle ct = null)
        {
            // The sequence in force before this call is saved in PrevSequence.
            ScanMode = scanMode;
            PrevSequence = CurrentSequence;
            CurrentSequence = scanSeq;
            // Created here if no read-in session made one, so HandlePackageBarcodeAsync always has
            // a semaphore to wait on.
            if (SemaphoreSlim == null)
            {
                SemaphoreSlim = new SemaphoreSlim(1, 1);
            }
            RunOnUiThread(() =>
            {
                // The action bar is hidden while scanning. It is shown again by a single-shot
                // result, EndScanningWithScanner, EndCameraScanningWithMLKitScanner and
                // ReturnToMainFragment.
                SupportActionBar.Hide();
                // HandleScanResult is passed in as the callback for each code read.
                ScanningManager.StartScan(title, HandleScanResult, true, null, ct);
                // StartScan does not resume a scanner already shown, which a failure's try-again
                // buttons paused.
                if (HwScannerFragment != null && HwScannerFragment.IsVisible)
                {
                    HwScannerFragment.ContinueScanning();
                }
            });
        }

        /// <summary>
        /// Reads one code with the hardware scanner's title; used by the screens that wait for it.
        /// </summary>
        public void Scann(string title)
        {
            // Keeps the current mode and step; only the title changes.
            MngrScannBarcode(title, ScanMode, CurrentSequence);
        }

        public void HandleScanResult((string barcode, string barcodeType) scanRes)
        {
            // The code type is dropped. Handling moves to the UI thread because the result
            // callback may arrive on another thread.
            RunOnUiThread(async () => await HandleScanResultAsync(scanRes.barcode));
        }

        private async Task HandleScanResultAsync(string barcode)
        {
            Log(Level.INFO, $"TerminalActivity - scanned {barcode} in {ScanMode} {CurrentSequence}");
            // The action is copied before the state is reset, and it is invoked only after the
            // scanner is popped. If the action starts another scan, its new state is not
            // overwritten, and its screens open above the screen where the scan began.
            if (CurrentSequence == ScanSequence.SingleShot)
            {
                var action = SingleShotAction;
                CurrentSequence = ScanSequence.None;
                ScanMode = EScanMode.None;
                SupportActionBar.Show();
                ShowPreviousFragment();
                action?.Invoke(barcode);
                return;
            }
            // Modes without a case here (None, FreeException) ignore the code.
            switch (ScanMode)
            {
                case EScanMode.ScanPackageBarcodes:
                    await HandlePackageBarcodeAsync(barcode);
                    break;
                case EScanMode.AttachParcel:
                    AttachParcel(barcode);
                    break;
                case EScanMode.DetachParcel:
                    DetachParcel(barcode);
                    break;
                case EScanMode.Overflow:
                    await OverflowMngr.Instance.AddScannedAsync(barcode);
                    break;
            }
        }

        /// <summary>
        /// A code read in is kept for sending, then checked for a unit load suggestion: a new unit
        /// load for a big shipment, or a suitable unit load to attach the parcel to. The
        /// semaphore keeps the next code waiting until the suggestion is answered.
        /// </summary>
        private async Task HandlePackageBarcodeAsync(string barcode)
        {
            // A code read while a suggestion is open waits here. The wait ends when
            // ReleaseScanning runs, or when the suggestion handler that was given the semaphore
            // lets it go.
            await SemaphoreSlim.WaitAsync();
            try
            {
                // In attach mode the code goes to the suggestion handler together with the
                // semaphore. It is not added to the codes to send.
                if (UnitLoadSuggestionHandler != null && UnitLoadSuggestionHandler.UnitLoadAttachModeOn)
                {
                    await UnitLoadSuggestionHandler.Attach(barcode, SemaphoreSlim);
                    return;
                }
                // TryAdd ignores a duplicate key, so a code read twice keeps its first entry and
                // timestamp and is sent only once. The success message below still appears for the
                // duplicate.
                barcodes.TryAdd(barcode, Package.GetPackage(barcode, Utils.GetDateNow()));
                ShowScannerMessage($"{barcode} luettu", ScanningManager.InfoMessageType.Success);
                Inputs.LastBarcodeScanningDateTime = Utils.GetDateNow();

                // Of the returned values, only requestedDelivery, canSuggestNew, hasSuitable and
                // suggestForPkgOrUnknown are used here.
                var (suggestOn, canSuggestNew, found, hasSuitable, suggestForPkgOrUnknown, requestedDelivery, requestedDeliveryDT, services) =
                    await UnitLoadSuggestionHandler.ShouldSuggestUnitLoad(barcode);
                if (requestedDelivery)
                {
                    ShowScannerMessage($"{barcode}: toivottu toimitusaika {requestedDeliveryDT}", ScanningManager.InfoMessageType.Info);
                }
                // Order of precedence: a new unit load suggestion first, then an attach
                // suggestion, otherwise the next code is let through. Each early return keeps the
                // semaphore held until the chosen path releases it.
                if (canSuggestNew)
                {
                    UnitLoadSuggestionHandler.DoSuggestUnitLoad(this, barcode, create =>
                    {
                        if (create)
                        {
                            // The dialog dismisses itself; its back stack entry goes here, so the
                            // scanner shows again.
                            UnitLoadSuggestionHandler.CreateUnitLoad(barcode, () =>
                            {
                                ShowPreviousFragment();
                                ReleaseScanning();
                            });
                        }
                        else
                        {
                            ReleaseScanning();
                        }
                    });
                    return;
                }
                if (hasSuitable || suggestForPkgOrUnknown)
                {
                    // The semaphore goes along with the suggestion, so whether the next code is
                    // let through is up to that path.
                    UnitLoadSuggestionHandler.SuggestUnitLoadAttaching(SemaphoreSlim, this, barcode);
                    return;
                }
                ReleaseScanning();
            }
            catch (Exception e)
            {
                Utils.Log(e);
                ReleaseScanning();
            }
        }

        /// <summary>
        /// The maximum count is 1, so a second Release would throw SemaphoreFullException.
        /// Releasing only at count 0 makes repeated calls harmless. Example: after a callback has
        /// already released, CurrentCount is 1 and this call does nothing.
        /// </summary>
        private void ReleaseScanning()
        {
            if (SemaphoreSlim.CurrentCount < 1)
            {
                SemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Starts reading parcels in at the working terminal with the chosen status; the codes are
        /// sent every few seconds and when reading ends.
        /// </summary>
        public void ScanPackageBarcodes(ScannedPackageStatus status, int placeId, PackageReceivingFragment receivingFragment)
        {
            // Status and place are set before the suggestion handler is built, because it shares
            // Inputs. Clearing the codes keeps an earlier session's codes from going out with the
            // new status.
            Inputs.ScannedPackageStatus = status;
            Inputs.SelectedPlaceId = placeId;
            barcodes.Clear();
            lastSendFailed = false;
            // A fresh semaphore discards any hold left over from an earlier session.
            SemaphoreSlim = new SemaphoreSlim(1, 1);
            UnitLoadSuggestionHandler = new UnitLoadSuggestionHandler(Inputs, this, receivingFragment);
            // The timer starts before the scanner opens, so the first send comes one interval
            // after the session starts.
            StartTimedBarcodesSending();
            MngrScannBarcode("Lue kollilappu", EScanMode.ScanPackageBarcodes);
        }

        public void StartTimedBarcodesSending()
        {
            // Stopping first ensures at most one send runnable is ever scheduled.
            StopTimedBarcodesSending();
            // The runnable reposts itself after the awaited send, so the next round starts 5000 ms
            // after the send ends, not after it started.
            sendRunnable = new Java.Lang.Runnable(async () =>
            {
                // A round is skipped when no codes are waiting, when the last send failed (a
                // failure waits for try again), or when a send is already running.
                if (NotSentBarcodesCount > 0 && !lastSendFailed && !SendingBarcodesToBackend)
                {
                    await PostParcelBarcodesAsync();
                }
                sendHandler.PostDelayed(sendRunnable, SendIntervalMs);
            });
            sendHandler.PostDelayed(sendRunnable, SendIntervalMs);
        }

        public void StopTimedBarcodesSending()
        {
            if (sendRunnable != null)
            {
                sendHandler.RemoveCallbacks(sendRunnable);
                sendRunnable = null;
            }
        }

        /// <summary>
        /// Sends the codes read so far with the chosen status and place. A refused send keeps the
        /// codes and shows the reason with the try again buttons.
        /// </summary>
        public async Task<bool> PostParcelBarcodesAsync()
        {
            // Only a snapshot is sent and then removed. Codes read during the send stay in the
            // dictionary for the next round.
            var packages = barcodes.Values.ToArray();
            if (packages.Length == 0)
            {
                // With nothing to send, it reports success without making a request.
                return true;
            }
            SendingBarcodesToBackend = true;
            string error = null;
            bool connection = false;
            try
            {
                var result = await terminalManager.PostParcelBarcodesAsync(packages, (int)Inputs.ScannedPackageStatus, Inputs.SelectedPlaceId);
                if (result.ResultType == TerminalManagerResult.ResultTypeEnum.Success)
                {
                    foreach (var p in packages)
                    {
                        barcodes.TryRemove(p.PackageIdentity, out _);
                    }
                    lastSendFailed = false;
                    ShowScannerMessage($"{packages.Length} koodia lähetetty", ScanningManager.InfoMessageType.Success);
                    return true;
                }
                // A result other than success that threw no exception is reported with the number
                // of codes filled into the text.
                error = string.Format(GetString(Resource.String.backend_does_not_respond), packages.Length);
            }
            catch (DictionaryExp dex)
            {
                var title = dex.GetProblemByKey("title");
                var detail = dex.GetProblemByKey("detail");
                // The detail is added only when it has text. For example, title "A" with an empty
                // detail gives "A".
                error = string.IsNullOrWhiteSpace(detail) ? title : title + " " + detail;
            }
            catch (HttpRequestException)
            {
                connection = true;
                error = string.Format(GetString(Resource.String.connection_problem_barcodes), packages.Length);
            }
            catch (Exception e)
            {
                Utils.Log(e);
                error = string.Format(GetString(Resource.String.cannot_send_barcodes), packages.Length);
            }
            finally
            {
                // Runs on every path, including the successful return, so the timer is never
                // blocked by a stale flag.
                SendingBarcodesToBackend = false;
            }
            // After any failure all the codes are kept and the timer stops sending. Sending
            // resumes with a successful try again or with a new session.
            lastSendFailed = true;
            Log(Level.ERROR, $"PostParcelBarcodesAsync - {error}");
            Utils.PlayBeep(Utils.BeepType.Freq1000);
            RunOnUiThread(() =>
            {
                ShowScannerMessage(error + " Yritä uudelleen.", ScanningManager.InfoMessageType.Error);
                // The try-again buttons are shown for the current mode. The overlay's try again
                // calls this method again.
                ScanningManager.ShowTryAgainButtons(true, ScanMode);
            });
            return false;
        }

        private async Task OverlayTryAgainAsync()
        {
            // The buttons are hidden first so a second tap cannot start another send while this
            // one runs. A failure shows them again.
            ovlBtnTryAgain.Visibility = ViewStates.Gone;
            ovlBtnCancel.Visibility = ViewStates.Gone;
            await PostParcelBarcodesAsync();
        }

        public void ShowScannerMessage(string txt, ScanningManager.InfoMessageType msgType)
        {
            RunOnUiThread(() => ScanningManager.ShowScannerMessage(txt, msgType, termUsage: true));
        }

        /// <summary>
        /// Ends reading codes: the codes not sent are dropped and the screen goes back to where
        /// reading started.
        /// </summary>
        public void EndScanningWithScanner(bool clearUIDatas)
        {
            // The timer is stopped before the codes are cleared, so no round can run against a
            // half-cleared set.
            RunOnUiThread(() =>
            {
                StopTimedBarcodesSending();
                barcodes.Clear();
                if (UnitLoadSuggestionHandler != null)
                {
                    // Attach mode is switched off so the next session reads codes normally.
                    UnitLoadSuggestionHandler.UnitLoadAttachModeOn = false;
                }
                SupportActionBar.Show();
                ScanningManager.HwScannerManager?.EndScann();
                ScanningManager.EndScanningWithScanner(true, clearUIDatas);
            });
        }

        public void StartCameraScanningWithMLKitScanner(ScanningManager.ScanParams scannParams)
        {
            RunOnUiThread(() =>
            {
                // An existing camera fragment is reused unless it is missing or disposed. A new
                // one hands each code to the scan parameters' barcode filter on the UI thread.
                var fragment = MLKit.MLKitScannFragment.Current;
                if (fragment == null || fragment.IsDisposed())
                {
                    fragment = new MLKit.MLKitScannFragment(args =>
                    {
                        RunOnUiThread(() => scannParams.BarcodeFilter.BarcodeChecks((args.Barcode, args.BarcodeFormat2Str())));
                    }, true, scannParams.CancelHandler);
                }
                fragment.SetTitleText(scannParams.title);
                // A camera screen already on view just resumes with the new title; otherwise it is
                // shown in the scanner container.
                if (fragment.IsVisible)
                {
                    fragment.ContinueScanning();
                }
                else
                {
                    SupportActionBar.Hide();
                    ShowFragmentOnTarget(Resource.Id.fragmentalue, fragment, "mlKitScannFragment");
                }
            });
        }

        public void EndCameraScanningWithMLKitScanner()
        {
            RunOnUiThread(() =>
            {
                // Does nothing unless the camera screen is on view. Otherwise it stops the camera,
                // goes back one screen and clears the mode.
                var f = MLKit.MLKitScannFragment.Current;
                if (f != null && f.IsVisible)
                {
                    SupportActionBar.Show();
                    f.Stop();
                    ShowPreviousFragment();
                    ScanMode = EScanMode.None;
                }
            });
        }

        public void BarCodesClear()
        {
            // Drops the unsent codes without ending the session or stopping the timer.
            barcodes.Clear();
        }

        /// <summary>
        /// Error with the code it concerns; the button continues reading from the given step.
        /// </summary>
        public void ShowErrorNContinue(string msg, string barcode, ScanSequence sequence, Action continueAction, int buttonTextResId)
        {
            // The dialog cannot be cancelled, so the user has to press the button. The button sets
            // the step before running the continuation, so reading resumes at that step. The
            // message and the code appear on separate lines.
            RunOnUiThread(() =>
            {
                Utils.PlayBeep(Utils.BeepType.Freq1000);
                new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                    .SetTitle(GetString(Resource.String.error_notification_title))
                    .SetMessage(msg + "\n" + barcode)
                    .SetCancelable(false)
                    .SetPositiveButton(GetString(buttonTextResId), (s, e) =>
                    {
                        CurrentSequence = sequence;
                        continueAction?.Invoke();
                    })
                    .Show();
            });
        }

        public void ShowErrorNotification(string title, string msg, string buttonText)
        {
            RunOnUiThread(() =>
            {
                // The button only closes the dialog.
                new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                    .SetTitle(title)
                    .SetMessage(msg)
                    .SetPositiveButton(buttonText, (s, e) => { })
                    .Show();
            });
        }
        #endregion

        #region unit loads
        /// <summary>
        /// The ways to make unit loads: for a parcel's delivery place, for a constant route, for a
        /// terminal, for a sitting, or for every terminal and route at once.
        /// </summary>
        public void CreatePlatformHandler(object sender)
        {
            // ReturnToMainFragment runs first and clears every screen and scan state, so making a
            // unit load always starts from the main menu. The sender is not used.
            RunOnUiThread(() =>
            {
                ReturnToMainFragment();
                var items = new[] { "Kollista", "Reitille", "Terminaalille", "Kattaukselle", "Kaikille terminaaleille ja reiteille" };
                new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                    .SetTitle(GetString(Resource.String.TrmReceiveMobilePackage_createUnitLoadForPlatform))
                    .SetItems(items, (s, e) =>
                    {
                        // e.Which is the index of the chosen item: 0 is from a parcel, 1 a route,
                        // 2 a terminal, 3 a sitting, and 4 prints for every terminal and route.
                        switch (e.Which)
                        {
                            case 0:
                                // The fragment's Mode is set to Scann before the manager's action
                                // runs.
                                CreatePlatformFromPackageFragment.Mode = CreatePlatformFromPackageFragment.CreateMode.Scann;
                                TrmUnitLoadMngr.Instance.PostSpecificActions();
                                break;
                            case 1:
                                TrmUnitLoadMngr.Instance.RouteSpecificActions();
                                break;
                            case 2:
                                TrmUnitLoadMngr.Instance.TerminalSpecificActions();
                                break;
                            case 3:
                                TrmUnitLoadMngr.Instance.SittingSpecificActions();
                                break;
                            case 4:
                                TrmUnitLoadMngr.Instance.PrintAllApplicableUnitLoads();
                                break;
                        }
                    })
                    .SetNegativeButton("Peruuta", (s, e) => { })
                    .Show();
            });
        }

        /// <summary>
        /// With no code, reads the code of a pre-printed (AKL) unit load; with one, checks it and
        /// offers the activation.
        /// </summary>
        public void ActivateAklUnitload(string unitLoadCode)
        {
            // Without a code, package types are fetched in the background without waiting for
            // them, and one code is read. The single-shot action calls this method again with that
            // code.
            if (unitLoadCode == null)
            {
                Task.Run(async () => await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync(b => { }, false));
                SingleShotAction = code => ActivateAklUnitload(code);
                MngrScannBarcode("Lue AKL-kuljetusyksikön koodi", EScanMode.None, ScanSequence.SingleShot);
                return;
            }
            // With a code, the unit load is fetched and the result is handed to BarcodeInfoMngr on
            // the UI thread.
            BarcodeInfoMngr.Instance.FetchUnitLoadInfo(unitLoadCode, result =>
            {
                RunOnUiThread(() => BarcodeInfoMngr.Instance.HandleAklFetchResult(unitLoadCode, result));
            }, false);
        }

        public void ShowActivateAklFragment(string unitLoadCode, BackendManager.ResponseModelGetUnitLoad unitLoad)
        {
            // The fragment reads these static fields, so they are set before it is created and
            // shown. The trolley type is set after the response model.
            ActivateAKLFragment.AklUnitLoad = unitLoadCode;
            ActivateAKLFragment.RespModel = unitLoad;
            ActivateAKLFragment.TrySetTrolleyTypeForAkl();
            RunOnUiThread(() =>
            {
                SupportActionBar.Title = "AKL-aktivointi";
                ShowFragmentOnTarget(Resource.Id.MainContentFragment, new ActivateAKLFragment(), nameof(ActivateAKLFragment));
            });
        }

        /// <summary>
        /// With no code, reads the code of the unit load to remove; with one, fetches it and asks
        /// before removing a unit load that has parcels.
        /// </summary>
        public void RemoveUnitLoad(string unitLoadCode)
        {
            // Without a code, one code is read and this method is called again with it.
            if (unitLoadCode == null)
            {
                SingleShotAction = code => RemoveUnitLoad(code);
                MngrScannBarcode("Lue poistettavan kuljetusyksikön koodi", EScanMode.None, ScanSequence.SingleShot);
                return;
            }
            BarcodeInfoMngr.Instance.FetchUnitLoadInfo(unitLoadCode, result =>
            {
                // A failed fetch does nothing here. A successful one passes the code and the
                // fetched akl value on to the removal.
                if (result.ok)
                {
                    TrmUnitLoadMngr.Instance.RemoveUnitLoad(unitLoadCode, result.akl);
                }
            });
        }

        /// <summary>
        /// Attaching reads a parcel, then the unit load it goes to; reading goes on with the next
        /// parcel until it is cancelled.
        /// </summary>
        public void AttachParcel(string barcode)
        {
            if (barcode == null)
            {
                // After a failed attach the step is still UnitLoad, so reading resumes there with
                // the parcel kept. Otherwise reading starts with a parcel.
                var seq = CurrentSequence == ScanSequence.UnitLoad ? ScanSequence.UnitLoad : ScanSequence.Parcel;
                MngrScannBarcode(seq == ScanSequence.Parcel ? "Lue kiinnitettävä kolli" : "Lue kuljetusyksikkö", EScanMode.AttachParcel, seq);
                // The scanner's UI notifications get the same AttachManager instance, so they see
                // what it holds.
                ScanningManager.ScannUINotifs.ParcelAttachManager = AttachManager;
                return;
            }
            if (CurrentSequence != ScanSequence.UnitLoad)
            {
                // A unit load code at the parcel step is refused, so a parcel is always read
                // first.
                if (Utils.IsUnitloadBarcode(barcode))
                {
                    ShowScannerMessage("Lue ensin kolli, sitten kuljetusyksikkö", ScanningManager.InfoMessageType.Error);
                    return;
                }
                // The parcel is kept and the step moves to UnitLoad. The title shows the parcel
                // code.
                AttachManager.ParcelBarcode = barcode;
                PrevSequence = CurrentSequence;
                CurrentSequence = ScanSequence.UnitLoad;
                ScanningManager.SetScanningTitle($"Kolli {barcode}: lue kuljetusyksikkö", true, AttachManager);
                return;
            }
            // At the unit load step a code that is not a unit load code is refused. The step stays
            // UnitLoad, so another code can be read.
            if (!Utils.IsUnitloadBarcode(barcode))
            {
                ShowScannerMessage("Skannattu koodi ei ole kuljetusyksikön koodi", ScanningManager.InfoMessageType.Error);
                return;
            }
            AttachManager.UnitLoadBarcode = barcode;
            // The attach request runs on the UI thread through an async lambda, so its messages
            // can be shown directly.
            RunOnUiThread(async () =>
            {
                try
                {
                    var result = await terminalManager.AttachParcelAsync(AttachManager.ParcelBarcode, AttachManager.UnitLoadBarcode);
                    if (result.ResultType == TerminalManagerResult.ResultTypeEnum.Success)
                    {
                        Utils.PlayBeep(Utils.BeepType.Freq500, true);
                        ShowScannerMessage(GetString(Resource.String.kollin_yksikk_n_kiinnitys_onnistui) + $": {AttachManager.ParcelBarcode} → {AttachManager.UnitLoadBarcode}", ScanningManager.InfoMessageType.Success);
                        // After success the step goes back to Parcel and the codes are cleared, so
                        // the next parcel can be read at once.
                        PrevSequence = CurrentSequence;
                        CurrentSequence = ScanSequence.Parcel;
                        AttachManager.Clear();
                        ScanningManager.SetScanningTitle("Lue kiinnitettävä kolli", true, AttachManager);
                        return;
                    }
                    // A failure leaves the step at UnitLoad and keeps both codes.
                    ShowAttachFailure(GetString(Resource.String.kollin_yksikk_n_kiinnitys_ep_onnistui) + $" ({result.Message})");
                }
                catch (DictionaryExp dex)
                {
                    ShowAttachFailure($"{dex.GetProblemByKey("title")} {dex.GetProblemByKey("detail")}");
                }
                catch (Exception e)
                {
                    Utils.Log(e);
                    ShowAttachFailure(GetString(Resource.String.kollin_yksikk_n_kiinnitys_ep_onnistui));
                }
            });
        }

        /// <summary>
        /// Shared by attach and detach failures: an error beep, the message, and the try-again
        /// buttons for the current mode.
        /// </summary>
        private void ShowAttachFailure(string msg)
        {
            Utils.PlayBeep(Utils.BeepType.Freq1000, true);
            ShowScannerMessage(msg, ScanningManager.InfoMessageType.Error);
            ScanningManager.ShowTryAgainButtons(true, ScanMode);
        }

        /// <summary>
        /// Detaching reads parcels and takes each off its unit load.
        /// </summary>
        public void DetachParcel(string barcode)
        {
            // Without a code, reading starts. Each later code is detached at once, with no step to
            // keep between codes.
            if (barcode == null)
            {
                MngrScannBarcode("Lue irrotettava kolli", EScanMode.DetachParcel, ScanSequence.Parcel);
                return;
            }
            RunOnUiThread(async () =>
            {
                try
                {
                    var result = await terminalManager.DetachParcelAsync(barcode);
                    // The response is cast before the result type is checked. Its fields are read
                    // only on success.
                    var resp = (ResponseModelDetachParcel)result.BackendResponseDataModel;
                    if (result.ResultType == TerminalManagerResult.ResultTypeEnum.Success)
                    {
                        Utils.PlayBeep(Utils.BeepType.Freq500, true);
                        ShowScannerMessage($"Kolli {resp.ParcelIdent} irrotettu kuljetusyksiköstä {resp.UnitLoadIdent}", ScanningManager.InfoMessageType.Success);
                        return;
                    }
                    ShowAttachFailure($"Irrotus epäonnistui ({result.Message})");
                }
                catch (DictionaryExp dex)
                {
                    ShowAttachFailure($"{dex.GetProblemByKey("title")} {dex.GetProblemByKey("detail")}");
                }
                catch (Exception e)
                {
                    Utils.Log(e);
                    ShowAttachFailure("Irrotus epäonnistui");
                }
            });
        }
        #endregion

        #region overflow
        /// <summary>
        /// Reads parcels for an overflow; the scanner's cancel shows what was read.
        /// </summary>
        private void StartOverFlowScan()
        {
            // A session is opened in OverflowMngr before the scanner starts. Each code read then
            // goes to AddScannedAsync through HandleScanResultAsync.
            OverflowMngr.Instance.StartSession();
            ContinueOverFlowScan();
        }

        /// <summary>
        /// Resumes reading in overflow mode without opening a new session, so the codes already
        /// read stay in the current session.
        /// </summary>
        public void ContinueOverFlowScan()
        {
            MngrScannBarcode("Lue ylivuodon kollit", EScanMode.Overflow);
        }
        #endregion
    }
}
