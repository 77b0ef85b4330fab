using System.Collections.Generic;
using System.Linq;
using CalvaTo.Managers;
using Xunit;
using static CalvaTo.UnitsScanFragment;

namespace CalvaTo.Tests
{
    /// <summary>
    /// The scan need rules the wizard and the load and unload screens rest on (RouteScanNeed).
    /// </summary>
    public class RouteScanNeedTests
    {
        private static JsonPlannedPackage Pkg(string ident, string cargo = "NEX", string unitLoad = null)
        {
            return new JsonPlannedPackage { PackageIdentity = ident, CargoName = cargo, UnitLoadIdent = unitLoad };
        }

        /// <summary>
        /// A pick-up (1) whose parcels go to two drops (2 and 3).
        /// </summary>
        private static (JsonRoute route, JsonVisit pick, JsonVisit drop1, JsonVisit drop2) Route()
        {
            var pick = new JsonVisit { VisitId = 1, PlaceName = "NOUTO", Packages = new List<JsonPlannedPackage>() };
            var drop1 = new JsonVisit { VisitId = 2, PlaceName = "TOIMITUS 1", Packages = new List<JsonPlannedPackage>() };
            var drop2 = new JsonVisit { VisitId = 3, PlaceName = "TOIMITUS 2", Packages = new List<JsonPlannedPackage>() };
            var route = new JsonRoute
            {
                RouteIdentity = "R1",
                Visits = new List<JsonVisit> { pick, drop1, drop2 },
                VisitPairs = new List<JsonVisitPair>
                {
                    new JsonVisitPair { pickVisitId = 1, dropVisitId = 2, planPkgs = new List<JsonPlannedPackage> { Pkg("A1"), Pkg("A2") } },
                    new JsonVisitPair { pickVisitId = 1, dropVisitId = 3, planPkgs = new List<JsonPlannedPackage> { Pkg("B1"), Pkg("U1", unitLoad: "LPKY1"), Pkg("U2", unitLoad: "LPKY1") } }
                }
            };
            return (route, pick, drop1, drop2);
        }

        [Fact]
        public void PlannedParcelsAreNeededAtTheirPickUpUntilScanned()
        {
            var (route, pick, drop1, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            Assert.Equal(new[] { "A1", "A2", "B1", "U1", "U2" }, rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            rsn.MarkScanned(route.VisitPairs[0].planPkgs[0], pick, ScanMode.Load);
            Assert.DoesNotContain("A1", rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            Assert.True(rsn.PkgIsScanned(ScanMode.Load, "A1", 1));
            Assert.False(rsn.PkgNeedsScanning(ScanMode.Load, "A1", 1));
            Assert.True(rsn.PkgNeedsScanning(ScanMode.Load, "A2", 1));
            // Unloading is another need, at the drop.
            Assert.Equal(new[] { "A1", "A2" }, rsn.GetStillNeededScans(drop1, ScanMode.Unload).Select(p => p.PackageIdentity));
            Assert.Empty(rsn.GetStillNeededScans(drop1, ScanMode.Load));
        }

        [Fact]
        public void AnExceptionForTheTaskHandlesTheParcel()
        {
            var (route, pick, drop1, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            rsn.UpdateException(drop1, new JsonException { Code = "E02", PackageIdent = "A1", Task = "drop" });
            Assert.Equal(new[] { "A2" }, rsn.GetStillNeededScans(drop1, ScanMode.Unload).Select(p => p.PackageIdentity));
            // A delivery exception does not handle the pick-up.
            rsn.UpdateException(pick, new JsonException { Code = "E02", PackageIdent = "A2", Task = "drop" });
            Assert.Contains("A2", rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            rsn.RemoveException(drop1, new JsonException { Code = "E02", PackageIdent = "A1" });
            Assert.Equal(new[] { "A1", "A2" }, rsn.GetStillNeededScans(drop1, ScanMode.Unload).Select(p => p.PackageIdentity));
        }

        [Fact]
        public void ParcelsWithoutScanNeedOrCargoAreNotNeeded()
        {
            var (route, pick, _, _) = Route();
            route.VisitPairs[0].planPkgs[0].PickNeed = 0;
            route.VisitPairs[0].planPkgs[1].CargoName = null;
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            Assert.DoesNotContain(rsn.GetStillNeededScans(pick, ScanMode.Load), p => p.PackageIdentity == "A1" || p.PackageIdentity == "A2");
        }

        [Fact]
        public void AnUnplannedParcelIsAddedOnceAndNeverNeeded()
        {
            var (route, _, drop1, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            var unplanned = new JsonPlannedPackage { PackageIdentity = "X9", CargoName = "Tuntematon", Unplanned = true };
            Assert.True(rsn.MarkAndAddUnplannedScanned(unplanned, drop1, ScanMode.Unload));
            Assert.True(unplanned.UnloadScanned);
            Assert.False(rsn.MarkAndAddUnplannedScanned(new JsonPlannedPackage { PackageIdentity = "X9", Unplanned = true }, drop1, ScanMode.Unload));
            Assert.Single(drop1.Packages, p => p.PackageIdentity == "X9");
            Assert.DoesNotContain(rsn.GetStillNeededScans(drop1, ScanMode.Unload), p => p.PackageIdentity == "X9");
            Assert.Same(unplanned, rsn.GetPackage("X9"));

            var pair = route.VisitPairs[0];
            var unplannedLoad = new JsonPlannedPackage { PackageIdentity = "X8", Unplanned = true };
            Assert.True(rsn.MarkAndAddUnplannedScanned(unplannedLoad, pair, ScanMode.Load));
            Assert.False(rsn.MarkAndAddUnplannedScanned(new JsonPlannedPackage { PackageIdentity = "X8", Unplanned = true }, pair, ScanMode.Load));
            Assert.Single(pair.unplPkgs);
        }

        [Fact]
        public void AUnitLoadScanMarksItsParcels()
        {
            var (route, pick, _, drop2) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            var parcels = rsn.UnitLoadChecks("LPKY1", null, ScanMode.Load);
            Assert.Equal(new[] { "U1", "U2" }, parcels.Select(p => p.PackageIdentity));
            var unitLoad = new JsonPlannedPackage { PackageIdentity = "LPKY1" };
            rsn.MarkScanned(parcels, new List<JsonVisit> { drop2 }, ScanMode.Load, unitLoad);
            Assert.True(unitLoad.AllAttachedPackages);
            Assert.Empty(rsn.UnitLoadChecks("LPKY1", null, ScanMode.Load));
            Assert.Equal(new[] { "A1", "A2", "B1" }, rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            rsn.RemoveUnitLoadScann(ScanMode.Load, "LPKY1");
            Assert.Equal(2, rsn.UnitLoadChecks("LPKY1", null, ScanMode.Load).Count);
            Assert.Empty(rsn.UnitLoadChecks(null, null, ScanMode.Load));
        }

        [Fact]
        public void AVisitThatLoadsAndUnloadsNeedsNothingForTheHalfDone()
        {
            var (route, pick, _, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            pick.ActionEvent = ActionEvent.LASTAUS;
            Assert.True(rsn.NeedsPlannedScannings(pick));
            Assert.True(rsn.NeedsLoadUnloadVisitPlannedScannings(pick, ScanMode.Load));
            pick.IsLoadDone = true;
            Assert.False(rsn.NeedsLoadUnloadVisitPlannedScannings(pick, ScanMode.Load));
            var map = rsn.GetRouteScanMap();
            Assert.Equal(5, map[pick].LoadNeeded);
            Assert.Contains("Lastaus: 0/5", map[pick].ToString(pick));
        }
    }
}
