using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalvaTo.Fragments;
using static CalvaTo.ResponseModelPackageStatus;

namespace CalvaTo.Managers
{
    /// <summary>
    /// Overflow at the terminal: parcels read in a session are kept with their delivery info; when
    /// reading ends they are shown grouped by delivery place, and the overflow formed for them
    /// is sent as their arrival at the working terminal.
    /// </summary>
    public class OverflowMngr
    {
        private static OverflowMngr instance;
        public static OverflowMngr Instance => instance ??= new OverflowMngr();

        private OverflowMngr()
        {
        }

        /// <summary>
        /// Set while overflow reading goes on; the end of reading then shows the parcels.
        /// </summary>
        public bool HandlingScanningEnds { get; set; }

        /// <summary>
        /// Every parcel read for overflow that has not been removed.
        /// </summary>
        public List<JsonPackagePlanOrderInfo> Pkgs { get; } = new List<JsonPackagePlanOrderInfo>();

        /// <summary>
        /// The parcels of this session, for which the overflow is formed.
        /// </summary>
        public List<JsonPackagePlanOrderInfo> SessionPkgs { get; } = new List<JsonPackagePlanOrderInfo>();

        public void StartSession()
        {
            SessionPkgs.Clear();
            HandlingScanningEnds = true;
        }

        /// <summary>
        /// Looks the code up; a known parcel read for the first time in the session is kept.
        /// </summary>
        public async Task AddScannedAsync(string barcode)
        {
            var trmAct = TerminalActivity.Current;
            if (SessionPkgs.Any(p => p.PackageIdentity == barcode))
            {
                trmAct.ShowScannerMessage($"{barcode} on jo luettu", ScanningManager.InfoMessageType.Info);
                return;
            }
            var resp = await BarcodeInfoMngr.Instance.FetchInfo(barcode);
            var pkg = resp?.Packages?.FirstOrDefault(p => p.PackageIdentity == barcode);
            if (pkg == null || !pkg.OrderDoesExist)
            {
                Utils.PlayBeep(Utils.BeepType.Freq1000);
                trmAct.ShowScannerMessage($"Tuntematon lähetys {barcode}", ScanningManager.InfoMessageType.Error);
                return;
            }
            Pkgs.Add(pkg);
            SessionPkgs.Add(pkg);
            Utils.PlayBeep(Utils.BeepType.Freq500);
            trmAct.ShowScannerMessage($"{barcode}: {pkg.DeliveryPlaceName} ({SessionPkgs.Count} kpl)", ScanningManager.InfoMessageType.Success);
        }

        public void RemovePkg(JsonPackagePlanOrderInfo pkg)
        {
            Pkgs.Remove(pkg);
        }

        /// <summary>
        /// Runs when reading ends: the session's parcels grouped by delivery place, to form the
        /// overflow, read more or cancel.
        /// </summary>
        public void OkButtonHandler()
        {
            if (!HandlingScanningEnds)
            {
                return;
            }
            HandlingScanningEnds = false;
            var items = SessionPkgs
                .GroupBy(p => (p.DeliveryPlaceName, p.DeliveryAddress, p.DeliveryPostCode, p.DeliveryBranch))
                .Select(g => new OverflowListItem(g.ToList(), g.Key))
                .ToList();
            var act = (AndroidX.AppCompat.App.AppCompatActivity)Utils.GetActiveActivity();
            act.RunOnUiThread(() => new OverflowFragment(items).Show(act.SupportFragmentManager, "overflowFragment"));
        }

        /// <summary>
        /// The overflow's parcels stay at the working terminal: they are sent as arrived there.
        /// </summary>
        public async void SendOverFlowForSessionPkgs()
        {
            var act = Utils.GetActiveActivity();
            var packages = SessionPkgs.Select(p => DataModels.Package.GetPackage(p.PackageIdentity, Utils.GetDateNow())).ToArray();
            var terminal = PlacesMngr.Instance.WorkingTerminal;
            if (terminal == null)
            {
                Utils.ShowAlert("Valitse ensin työterminaali kollien vastaanotossa", act);
                return;
            }
            try
            {
                var result = await TerminalManager.Instance().PostParcelBarcodesAsync(packages, (int)TerminalActivity.ScannedPackageStatus.UnloadToTerminal, terminal.Id);
                if (result.ResultType == TerminalManagerResult.ResultTypeEnum.Success)
                {
                    foreach (var p in SessionPkgs)
                    {
                        Pkgs.Remove(p);
                    }
                    Utils.ShowToast($"Ylivuoto muodostettu {packages.Length} kollille", Android.Widget.ToastLength.Long);
                    SessionPkgs.Clear();
                    return;
                }
                Utils.ShowAlert($"Ylivuodon lähetys epäonnistui ({result.Message})", act);
            }
            catch (System.Exception e)
            {
                Utils.HandleWebReqExp(e, true);
            }
        }
    }
}
