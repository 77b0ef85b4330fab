/*
 * The scanning page of free scanning, where packages are collected by barcode without a planned
 * list. InitRecyclerView creates MPackages, publishes it to VisitMngr.PFreeScanningPackages and
 * binds it through the static FreeAdapter. The scan handler adds a new Package for each identity
 * not yet among the adapter's items. OnInstantiateItem reworks the inherited scanning layout once
 * and can start scanning at once when StartScannOnInstantion is set. UpdateTotals recounts
 * scanned, unknown and reported packages and calls UpdatePhases so other pages can react.
 */
using Android.Content;
using Android.Hardware.Camera2;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using System.Threading.Tasks;
using CalvaTo.Adapters;
using CalvaTo.DataModels;
using CalvaTo.utils;
using Android.Text;
using Package = CalvaTo.DataModels.Package;
using System.Linq;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// Wizard for sending exceptions and finishing delivered packages
    /// </summary>
    public partial class WizardFragment
    {
        internal partial class FreeScanningPhase : UnloadScanningPhase
        {
            /// <summary>
            /// Static, so it is shared by every instance and replaced by each InitRecyclerView
            /// call. OnInstantiateItem reads it without a null check, so it must be set before that
            /// runs.
            /// </summary>
            public static GenericAdapter<Package, FreePkgViewHolder> FreeAdapter;

            /// <summary>
            /// Cleared at the start of every FetchInfo, before DoFetchInfo runs.
            /// </summary>
            public List<string> SkipCodes { get; set; } = new List<string>();

            public LinearLayout FreeScanDeliveryAcceptBtns { get; set; }
            public LinearLayout FreeScanDeliveryAccept { get; set; }
            public TextView InfoQuestion { get; set; }
            public AppCompatButton ButtonNo { get; set; }
            public AppCompatButton ButtonYes { get; set; }
            /// <summary>
            /// Reset to false one second after ReEnableNoBtn is called.
            /// </summary>
            public bool ButtonNoClicked { get; set; }
            public int ExistingCount { get; private set; }
            public int UnknownCount { get; private set; }
            public int UnknownReported { get; private set; }
            public bool StartScannOnInstantion { get; internal set; }

            public override void OnSelected()
            {
            }

            public FreeScanningPhase(VisitMngr visitMngr, string name, Context context, List<JsonPlannedPackage> pDropVisitPackages, JsonVisit pVisit, int layoutId = Resource.Layout.unload_scanning_phase, bool addNxtPrev = false)
      : base(visitMngr, name, context, pDropVisitPackages, pVisit, layoutId, addNxtPrev)
            {
            }

            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
            {
                base.OnInstantiateItem(inflater, container);

                // FreeScanDeliveryAccept is assigned only below, so a non-null value means this
                // setup already ran. The base instantiation above still runs every time.
                if (FreeScanDeliveryAccept != null)
                {
                    return;
                }

                Totals.Text = "";
                TvPackagesToScan.Text = "Skannaa kollit";
                TvPackagesToScan.TextSize = 20;
                ButtonNoClicked = false;

                InfoQuestion = ScanningLayout.FindViewById<TextView>(Resource.Id.freeDeliveryInfoQuestion);
                FreeScanDeliveryAcceptBtns = ScanningLayout.FindViewById<LinearLayout>(Resource.Id.freeScanDeliveryAcceptBtns);
                FreeScanDeliveryAccept = ScanningLayout.FindViewById<LinearLayout>(Resource.Id.freeScanDeliveryAccept);
                ButtonNo = ScanningLayout.FindViewById<AppCompatButton>(Resource.Id.btnNo);
                ButtonYes = ScanningLayout.FindViewById<AppCompatButton>(Resource.Id.btnYes);

                // The accept area is shown only when the adapter already holds scanned items, for
                // example when the page is recreated after scanning.
                FreeScanDeliveryAccept.Visibility = FreeAdapter.Items.Count() > 0 ? ViewStates.Visible : ViewStates.Gone;
                InfoQuestion.Visibility = ViewStates.Gone;
                ButtonScan.Text = "SKANNAA";
                ButtonYes.Visibility = ViewStates.Gone;
                ButtonNo.Visibility = ViewStates.Gone;

                // The wizard's previous button is hidden, so the user cannot step back from this
                // page with it.
                View previousBtn = LL.FindViewWithTag("PreviousButtonTag");
                if (previousBtn != null)
                {
                    previousBtn.Visibility = ViewStates.Invisible;
                }
                UpdateTotals();

                // The flag is cleared before the scan is posted, so a later instantiation does not
                // start scanning again. The null sender makes ButtonScan_Click start the scan with
                // justResume set.
                if (StartScannOnInstantion)
                {
                    StartScannOnInstantion = false;
                    RoutesActivity.Current.RunOnUiThread(() => ButtonScan_Click(null, null));
                }
            }

            private void RemoveInvalids()
            {
                // Invalid packages are copied into a separate list first, because removing from
                // MPackages while enumerating the Where query over it would fail.
                var invalids = MPackages.Where(p => p.Invalid).ToList();
                if (invalids.Count > 0)
                {
                    foreach (var invalid in invalids)
                    {
                        MPackages.Remove(invalid);
                    }
                    FreeAdapter.NotifyDataSetChanged();
                    UpdateUIComponents();
                    Utils.ShowToast("kelpaamattomat koodit poistettiin");
                }
            }

            private void ReEnableNoBtn()
            {
#pragma warning disable CS4014
                // The task is started and not awaited, which is why the CS4014 warning is
                // suppressed. The flag is cleared from a background thread after a one-second
                // delay.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    // Reset each time "No" clicked
                    ButtonNoClicked = false;
                }).ConfigureAwait(false);
#pragma warning restore CS4014
            }

            public override void OnResume()
            {
                Refresh();
            }

            protected override void InitScanning()
            {
            }

            /// <summary>
            /// FetchInfo is async void and is not awaited, so UpdateTotals can run before
            /// DoFetchInfo has finished.
            /// </summary>
            public override void Refresh()
            {
                FetchInfo();
                UpdateTotals();
            }

            private void UpdateTotals()
            {
                // The total comes from the adapter's items and the other counts from MPackages.
                // Each falls back to 0 when its list is not yet set.
                int total = FreeAdapter?.Items?.Count() ?? 0;
                ExistingCount = MPackages?.Where(p => p.OrderExists)?.Count() ?? 0;
                UnknownCount = MPackages?.Where(p => !p.OrderExists)?.Count() ?? 0;
                UnknownReported = MPackages?.Where(p => p.UnknownReported)?.Count() ?? 0;
                if (Totals != null)
                {
                    string txt = $"Skannattu: {total}\n";
                    // Example: 5 scanned, 2 unknown and 1 reported gives "Skannattu:
                    // 5\nTuntemattomia: 2 (ilm: 1)". With no unknowns, only the scanned line is
                    // shown.
                    if (UnknownCount != 0 && UnknownReported == 0)
                    {
                        txt += $"Tuntemattomia: {UnknownCount}";
                    }
                    else if (UnknownCount != 0 && UnknownReported != 0)
                    {
                        txt += $"Tuntemattomia: {UnknownCount} (ilm: {UnknownReported})";
                    }

                    RoutesActivity.Current.RunOnUiThread(() =>
                    {
                        Totals.Text = txt;
                    });
                }
                // UpdatePhases is invoked even when Totals is not yet available.
                UpdatePhases?.Invoke();
            }

            #region RecyclerView

            public Action UpdatePhases { get; set; }
            public List<Package> MPackages { get; set; }

            protected override void InitRecyclerView()
            {
                layoutManager = new LinearLayoutManager(WizardFragment.Current.Activity);
                RecycleViewPackages.SetLayoutManager(layoutManager);
                // A fresh list is created on every call, so packages scanned earlier are not kept
                // across reinitialisation.
                MPackages = new List<Package>();

                // Shares this list through the manager's PFreeScanningPackages, which the
                // exception phase passes to its usage fragment.
                VisitMngr.PFreeScanningPackages = MPackages;

                FreeAdapter = new GenericAdapter<Package, FreePkgViewHolder>(MPackages, (viewHolder, item) =>
                {
                    viewHolder.Bind(item, WizardFragment.Current.Activity);
                },
                (ViewGroup parent, int viewType) =>
                {
                    return new FreePkgViewHolder(LayoutInflater
                       .From(parent.Context).Inflate(Resource.Layout.FreeScannUsageItemRow, parent, false), this);
                });

                RecycleViewPackages.SetAdapter(FreeAdapter);
                Refresh();
            }

            protected override void RecyclerAdapter_ItemClick(object sender, AdapterClickEventArgs e)
            {
            }

            #endregion

            #region Scanning

            public override void ButtonScan_Click(object sender, EventArgs e)
            {
                var txt = "Lue kollilappu";
                // Only the first item of the scanned pair is used, as the package identity.
                Action<(string, string)> handleScannedPair = (pair) =>
                {
                    RoutesActivity.Current.RunOnUiThread(() =>
                    {
                        // Duplicates are matched by PackageIdentity and ignored silently: no beep,
                        // no new row.
                        var exists = FreeAdapter.Items.Any(pkg => pkg.PackageIdentity == pair.Item1);
                        if (exists == false)
                        {
                            Utils.PlayBeep(Utils.BeepType.Freq500);

                            // A new package starts with only its identity and the scan time. The
                            // remaining details are filled in elsewhere.
                            var pkg = new Package()
                            {
                                PackageIdentity = pair.Item1,
                                DateTimeScanned = Utils.GetDateNow()
                            };

                            FreeAdapter.Items.Add(pkg);
                        
                            RoutesActivity.Current.RunOnUiThread(() => {
                                FreeAdapter.NotifyDataSetChanged();
                            });
                        
                            UpdateUIComponents();
                        }
                    });
                };
                bool shortScan = false;
                // A null sender means the scan was started from code rather than by a tap, which
                // selects the resume path of StartScan.
                bool startDirect = (sender == null);
                ScanningManager.StartScan(txt, handleScannedPair, shortScan, justResume: startDirect);
            }

            /// <summary>
            /// Being async void, callers cannot await this method, and DoFetchInfo's exceptions are
            /// not returned to them.
            /// </summary>
            public async void FetchInfo()
            {
                SkipCodes.Clear();
                await DoFetchInfo();
            }

            #endregion
        }
    }
}
