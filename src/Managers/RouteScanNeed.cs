using System.Collections.Generic;
using System.Linq;
using static CalvaTo.UnitsScanFragment;

namespace CalvaTo.Managers
{
    /// <summary>
    /// Which parcels the visits of the selected route still need scanned: at a pick-up (Load) the
    /// planned parcels of the visit pairs picked there, at a drop (Unload) those dropped there. A
    /// parcel with an exception for that task is handled and needs no scan; unplanned parcels are
    /// never needed. The route's own visits and parcels hold the state.
    /// </summary>
    public class RouteScanNeed
    {
        public static RouteScanNeed Instance { get; private set; }

        /// <summary>
        /// The visit being worked on; the scan colours of its lists are read for it.
        /// </summary>
        public static int? CurrentVisitId { get; set; }

        private readonly JsonRoute route;

        private RouteScanNeed(JsonRoute route)
        {
            this.route = route;
        }

        /// <summary>
        /// Makes the route the one whose scan need Instance tells.
        /// </summary>
        public static RouteScanNeed GetRouteScanNeed(JsonRoute route)
        {
            Instance = new RouteScanNeed(route);
            return Instance;
        }

        /// <summary>
        /// Counts of one visit: planned parcels to scan and scanned, at loading and at unloading.
        /// </summary>
        public class EntityScanStatus
        {
            public int LoadNeeded { get; set; }
            public int LoadScanned { get; set; }
            public int LoadStillNeeded { get; set; }
            public int UnloadNeeded { get; set; }
            public int UnloadScanned { get; set; }
            public int UnloadStillNeeded { get; set; }

            public string ToString(JsonVisit visit)
            {
                string txt = visit?.PlaceName ?? "";
                if (LoadNeeded > 0)
                {
                    txt += $"\nLastaus: {LoadScanned}/{LoadNeeded} skannattu, {LoadStillNeeded} käsittelemättä";
                }
                if (UnloadNeeded > 0)
                {
                    txt += $"\nPurku: {UnloadScanned}/{UnloadNeeded} skannattu, {UnloadStillNeeded} käsittelemättä";
                }
                if (LoadNeeded == 0 && UnloadNeeded == 0)
                {
                    txt += "\nEi skannattavia kolleja";
                }
                return txt;
            }
        }

        private IEnumerable<JsonVisit> Visits => route?.Visits ?? new List<JsonVisit>();

        private IEnumerable<JsonVisitPair> Pairs => route?.VisitPairs?.Where(vp => vp != null) ?? new List<JsonVisitPair>();

        private static string TaskOf(ScanMode mode) => mode == ScanMode.Load ? "pick" : "drop";

        public bool GetVisit(out JsonVisit visit, int visitId)
        {
            visit = Visits.FirstOrDefault(v => v.VisitId == visitId);
            return visit != null;
        }

        /// <summary>
        /// The parcels of a visit in a mode: planned and unplanned ones of its visit pairs, and at
        /// unloading also the unplanned ones added on the visit itself.
        /// </summary>
        private List<JsonPlannedPackage> VisitPackages(int? visitId, ScanMode mode)
        {
            var pairs = Pairs.Where(vp => mode == ScanMode.Load ? vp.pickVisitId == visitId : vp.dropVisitId == visitId);
            var pkgs = pairs.SelectMany(vp => (vp.planPkgs ?? new List<JsonPlannedPackage>()).Concat(vp.unplPkgs ?? new List<JsonPlannedPackage>())).ToList();
            JsonVisit visit;
            if (visitId != null && GetVisit(out visit, visitId.Value) && visit.Packages != null)
            {
                pkgs.AddRange(visit.Packages.Where(p => p.Unplanned && !pkgs.Contains(p)));
            }
            return pkgs;
        }

        private IEnumerable<JsonPlannedPackage> AllPackages()
        {
            return Pairs.SelectMany(vp => (vp.planPkgs ?? new List<JsonPlannedPackage>()).Concat(vp.unplPkgs ?? new List<JsonPlannedPackage>()))
                .Concat(Visits.SelectMany(v => v.Packages ?? new List<JsonPlannedPackage>()));
        }

        /// <summary>
        /// A planned parcel with a cargo and a scan need in the mode (PickNeed or DropNeed 0 means
        /// none) needs a scan unless it has an exception for the mode's task, on itself or among
        /// the exceptions given. Whether it is scanned already is not looked at.
        /// </summary>
        public bool NeedsScann(JsonPlannedPackage pkg, ScanMode mode, List<JsonException> exceptions)
        {
            if (pkg == null || pkg.Unplanned || pkg.PackageIdentity == null || pkg.CargoName == null)
            {
                return false;
            }
            int? need = mode == ScanMode.Load ? pkg.PickNeed : pkg.DropNeed;
            if (need == 0)
            {
                return false;
            }
            string task = TaskOf(mode);
            var excepted = (exceptions ?? new List<JsonException>()).Where(e => e.PackageIdent == pkg.PackageIdentity)
                .Concat(pkg.Exceptions ?? new List<JsonException>());
            return !excepted.Any(e => e.Code != null && e.Code != "0000" && (e.Task == null || e.Task == task));
        }

        public List<JsonPlannedPackage> GetStillNeededScans(JsonVisit visit, ScanMode mode)
        {
            if (visit == null)
            {
                return new List<JsonPlannedPackage>();
            }
            JsonVisit own;
            var exceptions = GetVisit(out own, visit.VisitId ?? 0) ? own.Exceptions : visit.Exceptions;
            return VisitPackages(visit.VisitId, mode)
                .Where(p => NeedsScann(p, mode, exceptions) && !p.IsScanned(mode))
                .GroupBy(p => p.PackageIdentity).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// The mode is the visit's own when not given: unloading for PURKU, loading otherwise.
        /// </summary>
        public bool NeedsPlannedScannings(JsonVisit visit, ScanMode? mode = null)
        {
            var m = mode ?? (visit?.ActionEvent == ActionEvent.PURKU ? ScanMode.Unload : ScanMode.Load);
            return GetStillNeededScans(visit, m).Count > 0;
        }

        /// <summary>
        /// A visit that both loads and unloads: the half already done needs nothing more.
        /// </summary>
        public bool NeedsLoadUnloadVisitPlannedScannings(JsonVisit visit, ScanMode mode)
        {
            bool done = mode == ScanMode.Load ? visit.IsLoadDone == true : visit.IsUnloadDone == true;
            return !done && NeedsPlannedScannings(visit, mode);
        }

        public bool PkgIsScanned(ScanMode mode, string pkgIdent, int visitId)
        {
            return VisitPackages(visitId, mode).Any(p => p.PackageIdentity == pkgIdent && p.IsScanned(mode));
        }

        public bool PkgNeedsScanning(ScanMode mode, string pkgIdent, int visitId)
        {
            JsonVisit visit;
            GetVisit(out visit, visitId);
            var pkgs = VisitPackages(visitId, mode).Where(p => p.PackageIdentity == pkgIdent).ToList();
            return pkgs.Any(p => NeedsScann(p, mode, visit?.Exceptions)) && !pkgs.Any(p => p.IsScanned(mode));
        }

        /// <summary>
        /// The current visit's parcel first, then any of the route's.
        /// </summary>
        public JsonPlannedPackage GetPackage(string pkgIdent)
        {
            var current = VisitPackages(CurrentVisitId, ScanMode.Unload).Concat(VisitPackages(CurrentVisitId, ScanMode.Load));
            return current.FirstOrDefault(p => p.PackageIdentity == pkgIdent) ?? AllPackages().FirstOrDefault(p => p.PackageIdentity == pkgIdent);
        }

        private static void SetScanned(JsonPlannedPackage pkg, ScanMode mode, bool scanned)
        {
            if (mode == ScanMode.Load)
            {
                pkg.Scanned = scanned;
            }
            else
            {
                pkg.UnloadScanned = scanned;
            }
        }

        /// <summary>
        /// Marks the parcel, and the route's parcels of the same identity, scanned in the mode. The
        /// visit is the one the scanning screen lists the parcel under (its drop when loading).
        /// </summary>
        public void MarkScanned(JsonPlannedPackage pkg, JsonVisit visit, ScanMode mode)
        {
            if (pkg == null)
            {
                return;
            }
            SetScanned(pkg, mode, true);
            foreach (var p in AllPackages().Where(p => p.PackageIdentity == pkg.PackageIdentity))
            {
                SetScanned(p, mode, true);
            }
        }

        public void MarkScanned(List<JsonPlannedPackage> pkgs, JsonVisit visit, ScanMode mode)
        {
            foreach (var p in pkgs)
            {
                MarkScanned(p, visit, mode);
            }
        }

        /// <summary>
        /// A unit load's parcels, each on the visit that holds it, and the unit load itself with
        /// all its parcels attached.
        /// </summary>
        public void MarkScanned(List<JsonPlannedPackage> pkgs, List<JsonVisit> visits, ScanMode mode, JsonPlannedPackage unitPkg = null)
        {
            foreach (var p in pkgs)
            {
                var visit = visits?.FirstOrDefault(v => VisitPackages(v.VisitId, mode).Any(vp => vp.PackageIdentity == p.PackageIdentity));
                MarkScanned(p, visit, mode);
            }
            if (unitPkg != null)
            {
                unitPkg.AllAttachedPackages = true;
                MarkScanned(unitPkg, null, mode);
            }
        }

        /// <summary>
        /// Adds an unplanned parcel to the visit pair once; false when the pair had it already.
        /// </summary>
        public bool MarkAndAddUnplannedScanned(JsonPlannedPackage pkg, JsonVisitPair pair, ScanMode mode)
        {
            pair.unplPkgs ??= new List<JsonPlannedPackage>();
            bool isNew = !pair.unplPkgs.Any(p => p != pkg && p.PackageIdentity == pkg.PackageIdentity);
            if (isNew && !pair.unplPkgs.Contains(pkg))
            {
                pair.unplPkgs.Add(pkg);
            }
            SetScanned(pkg, mode, true);
            return isNew;
        }

        /// <summary>
        /// Adds an unplanned parcel to the visit (and to the route's visit of the same id) once;
        /// false when it was there already or there is no visit.
        /// </summary>
        public bool MarkAndAddUnplannedScanned(JsonPlannedPackage pkg, JsonVisit visit, ScanMode mode)
        {
            if (visit == null)
            {
                return false;
            }
            JsonVisit own;
            var visits = new List<JsonVisit> { visit };
            if (GetVisit(out own, visit.VisitId ?? 0) && own != visit)
            {
                visits.Add(own);
            }
            if (visits.Any(v => v.Packages != null && v.Packages.Any(p => p.PackageIdentity == pkg.PackageIdentity)))
            {
                return false;
            }
            foreach (var v in visits)
            {
                v.Packages ??= new List<JsonPlannedPackage>();
                v.Packages.Add(pkg);
            }
            SetScanned(pkg, mode, true);
            return true;
        }

        public void RemoveScann(ScanMode mode, string pkgIdent)
        {
            foreach (var p in AllPackages().Where(p => p.PackageIdentity == pkgIdent))
            {
                SetScanned(p, mode, false);
            }
        }

        /// <summary>
        /// The unit load and its parcels lose the scan of the mode.
        /// </summary>
        public void RemoveUnitLoadScann(ScanMode mode, string unitLoadIdent)
        {
            foreach (var p in AllPackages().Where(p => p.PackageIdentity == unitLoadIdent || p.UnitLoadIdent == unitLoadIdent))
            {
                SetScanned(p, mode, false);
                if (p.PackageIdentity == unitLoadIdent)
                {
                    p.AllAttachedPackages = false;
                }
            }
        }

        /// <summary>
        /// The parcels of the unit load still not scanned in the mode, of those given (or of the
        /// route's when none are given).
        /// </summary>
        public List<JsonPlannedPackage> UnitLoadChecks(string unitLoadIdent, List<JsonPlannedPackage> pkgs, ScanMode mode)
        {
            if (unitLoadIdent == null)
            {
                return new List<JsonPlannedPackage>();
            }
            return (pkgs ?? AllPackages().ToList()).Where(p => p.UnitLoadIdent == unitLoadIdent && !p.IsScanned(mode)).ToList();
        }

        /// <summary>
        /// The route's visit gets the exception, in place of one of the same code for the same parcel.
        /// </summary>
        public void UpdateException(JsonVisit visit, JsonException exception)
        {
            JsonVisit own;
            if (visit == null || exception == null || !GetVisit(out own, visit.VisitId ?? 0))
            {
                return;
            }
            own.Exceptions ??= new List<JsonException>();
            own.Exceptions.RemoveAll(e => e != exception && e.Code == exception.Code && e.PackageIdent == exception.PackageIdent);
            if (!own.Exceptions.Contains(exception))
            {
                own.Exceptions.Add(exception);
            }
        }

        public void RemoveException(JsonVisit visit, JsonException exception)
        {
            JsonVisit own;
            if (visit == null || exception == null || !GetVisit(out own, visit.VisitId ?? 0) || own.Exceptions == null)
            {
                return;
            }
            own.Exceptions.RemoveAll(e => e == exception || (e.Code == exception.Code && e.PackageIdent == exception.PackageIdent));
        }

        /// <summary>
        /// Drops the route's visit exceptions of the parcel.
        /// </summary>
        public void RemoveVisitException(JsonVisit visit, JsonPlannedPackage pkg)
        {
            JsonVisit own;
            if (visit == null || pkg == null || !GetVisit(out own, visit.VisitId ?? 0) || own.Exceptions == null)
            {
                return;
            }
            own.Exceptions.RemoveAll(e => e.PackageIdent == pkg.PackageIdentity);
        }

        public EntityScanStatus GetVisitScanMap(JsonVisit visit)
        {
            var status = new EntityScanStatus();
            JsonVisit own;
            var exceptions = GetVisit(out own, visit.VisitId ?? 0) ? own.Exceptions : visit.Exceptions;
            foreach (var mode in new[] { ScanMode.Load, ScanMode.Unload })
            {
                var needed = VisitPackages(visit.VisitId, mode).Where(p => NeedsScann(p, mode, new List<JsonException>()))
                    .GroupBy(p => p.PackageIdentity).Select(g => g.First()).ToList();
                int scanned = needed.Count(p => p.IsScanned(mode));
                int still = GetStillNeededScans(visit, mode).Count;
                if (mode == ScanMode.Load)
                {
                    (status.LoadNeeded, status.LoadScanned, status.LoadStillNeeded) = (needed.Count, scanned, still);
                }
                else
                {
                    (status.UnloadNeeded, status.UnloadScanned, status.UnloadStillNeeded) = (needed.Count, scanned, still);
                }
            }
            return status;
        }

        public Dictionary<JsonVisit, EntityScanStatus> GetRouteScanMap()
        {
            return Visits.ToDictionary(v => v, v => GetVisitScanMap(v));
        }
    }
}
