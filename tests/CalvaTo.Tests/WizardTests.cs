/*
 * End-to-end and unit tests for a driver app's route wizard: loading at pick-ups and terminals,
 * delivering with a method and a signature, overflow, unloading with a signature and magazine
 * units, and the scan-need rules underneath. DriverRoute seeds a uniquely named driver, its
 * parcels and one route into the host fixture's shared backend state, holding that state's lock.
 * It then drives the app through text commands to the host shell and returns each command's output
 * for assertions. SentVisit polls the seeded route object until the backend has written a send
 * into it. RouteScanNeedTests build JSON routes in memory and need no host. WizardRuleTests mix
 * both kinds of test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Backend;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using Xunit;
using static CalvaTo.Managers.IExceptionDataUser;
using static CalvaTo.UnitsScanFragment;

namespace CalvaTo.Tests
{
    using Route = global::Backend.Route;

    /// <summary>
    /// A driver of the test's own with one route: a terminal where parcels A1, A2 (for the
    /// customer) and T1 (for the last terminal) are loaded, the customer where A1 (signature) and
    /// A2 are delivered, a pick-up of P1 and P2, and the last terminal where T1, P1 and P2 are
    /// unloaded. In a combined route the customer also loads C1 for the last terminal.
    /// </summary>
    public class DriverRoute
    {
        private readonly HostFixture host;
        /// <summary>
        /// A random six-character suffix makes each instance's driver, route name and list row
        /// unique among tests that share the host state. RowIndex looks up the route row by "Velho
        /// " plus this value.
        /// </summary>
        public readonly string Driver = "wiz" + Guid.NewGuid().ToString("N").Substring(0, 6);
        public readonly Route Route;
        /// <summary>
        /// Maps the test's parcel names to their generated idents. Scan looks names up here, so an
        /// unknown name throws KeyNotFoundException. Tests may add further names, such as U1 and
        /// U2, after construction.
        /// </summary>
        public readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        /// <summary>
        /// The visit ids (visit 1 to 4) are the route's own, as a backend's are.
        /// </summary>
        public readonly int Id0 = new Random().Next(100000, 900000) * 10;

        /// <summary>
        /// Id0 is a random integer times ten, so the four visit ids differ only in the last digit.
        /// For example, if Next returns 123456, Id0 is 1234560 and Id(3) is 1234563.
        /// </summary>
        public int Id(int visit) => Id0 + visit;

        /// <param name="ppa">A2 travels as PPA cargo, so its stop offers overflow.</param>
        /// <param name="platforms">The pick-up's parcels take a count of platforms (magazine units).</param>
        public DriverRoute(HostFixture host, bool ppa = false, bool platforms = false, bool combined = false)
        {
            this.host = host;
            // Takes the first seven hex characters of a new GUID and maps each one to '0' plus its
            // char code mod 10, so the code ends in seven decimal digits. For example, 'a' (97)
            // gives '7' and '3' (51) gives '1'.
            string code() => "6414" + Guid.NewGuid().ToString("N").Substring(0, 7).Select(c => (char)('0' + c % 10)).Aggregate("", (a, c) => a + c);
            // All six codes are generated and registered as backend parcels even when the route is
            // not combined. C1 only enters a visit pair when combined is set.
            foreach (var name in new[] { "A1", "A2", "T1", "P1", "P2", "C1" })
            {
                Codes[name] = code();
            }
            // Every visit shares the same planned times, address and info. Only the id, the place
            // name and the terminal flag vary, and the flag also chooses placeId.
            JsonObject Visit(int id, string place, bool terminal) => new JsonObject
            {
                ["visitId"] = id, ["placeId"] = terminal ? 7338 : 51658, ["placeName"] = place, ["isTerminal"] = terminal,
                ["planArriveDT"] = "2023-11-06T10:30:00", ["planDepartDT"] = "2023-11-06T10:45:00", ["address"] = "TESTITIE 1",
                ["postalCode"] = "30300", ["town"] = "FORSSA", ["info"] = ""
            };
            // The three visit pairs decide where each parcel is loaded and where it is unloaded.
            // Only the pick-up pair's AllowMagazineUnitInput follows the platforms option.
            Route = new Route
            {
                Ident = "W" + Guid.NewGuid().ToString("N").Substring(0, 9),
                Name = "Velho " + Driver,
                PlanStartDT = "2023-11-06T10:30:00",
                Driver = Driver,
                Visits = new List<JsonObject> { Visit(Id(1), "LÄHTÖTERMINAALI", true), Visit(Id(2), "ASIAKAS YKSI", false), Visit(Id(3), "NOUTOPAIKKA", false), Visit(Id(4), "PÄÄTETERMINAALI", true) },
                VisitPairs = new List<VisitPair>
                {
                    new VisitPair { PickVisitId = Id(1), DropVisitId = Id(2), Parcels = new List<string> { Codes["A1"], Codes["A2"] } },
                    new VisitPair { PickVisitId = Id(1), DropVisitId = Id(4), Parcels = new List<string> { Codes["T1"] } },
                    new VisitPair { PickVisitId = Id(3), DropVisitId = Id(4), Parcels = new List<string> { Codes["P1"], Codes["P2"] }, AllowMagazineUnitInput = platforms }
                }
            };
            if (combined)
            {
                // Adds a pair that loads at the customer (visit 2) for the last terminal, so the
                // customer stop both delivers and loads.
                Route.VisitPairs.Add(new VisitPair { PickVisitId = Id(2), DropVisitId = Id(4), Parcels = new List<string> { Codes["C1"] } });
            }
            // The backend serving the app reads and writes the same state, so every access to
            // host.State in this file holds this lock.
            lock (host.State)
            {
                host.State.Users.Add(new User { Ident = Driver, Password = "pw", IsDriver = true });
                foreach (var c in Codes)
                {
                    // Only A1 requires a signature. A2 is PPA cargo only when ppa is set, and
                    // every other parcel is NEX. All parcels share package type "10".
                    host.State.Parcels.Add(new Parcel { Ident = c.Value, CargoName = ppa && c.Key == "A2" ? "PPA" : "NEX", PackageType = "10", RequiresSignature = c.Key == "A1" });
                }
                // SentVisit later reads the backend's writes through this same Route instance's
                // Visits.
                host.State.Routes.Add(Route);
            }
        }

        /// <summary>
        /// Returns the shell's text output for the command; tests search this output and Screen's
        /// dump with Assert.Contains.
        /// </summary>
        public string Do(string command) => host.Shell.Do(command);

        public string Screen() => Do("screen");

        /// <summary>
        /// The row of the list showing the text; a list being refilled (the route list after a
        /// route update) is given a moment.
        /// </summary>
        public int RowIndex(string list, string text)
        {
            // Up to five attempts, each followed by a one-second shell wait and a 200 ms sleep.
            // When all fail it throws InvalidOperationException, which APpaStopIsMarkedAsOverflow
            // uses to show that a stop has left the list.
            for (int i = 0; i < 5; i++)
            {
                int row = FindRow(list, text);
                if (row >= 0)
                {
                    return row;
                }
                Do("wait 1");
                Thread.Sleep(200);
            }
            throw new InvalidOperationException($"no row \"{text}\" in {list}");
        }

        private int FindRow(string list, string text) => host.FindRow(list, text);

        /// <summary>
        /// Waits until the button is enabled again; the exception and summary screens enable
        /// theirs 1.5 s after a tap.
        /// </summary>
        public void WaitEnabled(string button)
        {
            // Stops as soon as no screen line starts with the button name and a space while ending
            // in "(disabled)", or after 100 checks 100 ms apart, about ten seconds. A timeout does
            // not throw; the caller's next tap simply meets whatever state the button is in.
            for (int i = 0; i < 100 && Screen().Split('\n').Any(l => l.Trim().StartsWith(button + " ") && l.EndsWith("(disabled)")); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Logs in, opens the route and starts it.
        /// </summary>
        public void Start()
        {
            Do("net on");
            Do("type login_username " + Driver);
            Do("type login_password pw");
            Do("tap login_button");
            Do("wait 2");
            // The row index follows '#' in the tap command to pick that row of the list.
            Do($"tap routes_recyclerview#{RowIndex("routes_recyclerview", "Velho " + Driver)}");
            Do("tap buttonSelectedRouteStart");
            Do("tap \"Aloita\"");
            Do("wait 2");
            // The start fetches the route twice at once (the poll's route list and the route
            // update); one can read the stored route between the other's clearing of its visits
            // and their rewrite, and the screen then shows no stops. Opening the route again
            // reads it whole.
            if (FindRow("selected_route_recyclerview", "TERMINAALI") < 0)
            {
                // Back returns to the route list so that the route can be opened again.
                Do("back");
                Do("wait 1");
                Do($"tap routes_recyclerview#{RowIndex("routes_recyclerview", "Velho " + Driver)}");
                Do("wait 1");
            }
        }

        /// <summary>
        /// Taps the visit's action button (the second one of a visit that loads and unloads).
        /// </summary>
        public string OpenVisit(string place, string button = "ListItemActionButton")
        {
            // The default button is a visit's first action. The result joins the tap's output with
            // a short wait's output, so callers can assert on the screen title that appears.
            return Do($"tap selected_route_recyclerview#{RowIndex("selected_route_recyclerview", place)}/{button}") + Do("wait 1");
        }

        public string Scan(params string[] names)
        {
            // Scans the named parcels one by one in the given order and joins all outputs into one
            // string.
            return string.Concat(names.Select(n => Do("scan " + Codes[n])));
        }

        /// <summary>
        /// The visit as the backend stored it, once a send has reached it.
        /// </summary>
        public JsonObject SentVisit(int visitId, string field = "departed")
        {
            // Up to 50 rounds, each checking under the lock and then waiting one shell second plus
            // 100 ms. The visit argument is 1 to 4 and is turned into the route's id by Id. The
            // returned clone cannot change under the caller when the backend writes again. Null
            // means the field never appeared, which UnscannedDeliveryIsRefused expects.
            for (int i = 0; i < 50; i++)
            {
                lock (host.State)
                {
                    var v = Route.Visits.First(x => (int)x["visitId"] == Id(visitId));
                    if (v[field] != null)
                    {
                        return (JsonObject)v.DeepClone();
                    }
                }
                Do("wait 1");
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// A null node gives an empty list. Each package's ident is read from "ident" and, when
        /// that is absent, from "packageIdentity".
        /// </summary>
        public static List<string> Idents(JsonNode packages) =>
            (packages?.AsArray() ?? new JsonArray()).Select(p => (string)p["ident"] ?? (string)p["packageIdentity"]).ToList();

        /// <summary>
        /// Loads the parcels at a pick-up through the wizard and marks the load done.
        /// </summary>
        public void PickUp(string place, params string[] names)
        {
            OpenVisit(place);
            // Reports the pick-up as possible, opens scanning, scans, and leaves scanning. The two
            // swipes reach the summary page whose ready button ends the load.
            Do("tap \"Nouto onnistuu\"");
            Do("tap buttonScanning");
            Scan(names);
            Do("tap btnBrarolixKorvaa");
            Do("swipe viewpager left");
            Do("swipe viewpager left");
            Do("tap buttonSummaryReady");
            Do("tap \"Merkitse lastaus valmiiksi\"");
        }

        /// <summary>
        /// Loads the first terminal's parcels (or the ones named) and marks the load done.
        /// </summary>
        public void LoadAtTerminal(params string[] names)
        {
            OpenVisit("LÄHTÖTERMINAALI");
            Do("tap buttonReScanning");
            // With no names given, the default covers the three parcels planned to load at the
            // first terminal.
            Scan(names.Length > 0 ? names : new[] { "A1", "A2", "T1" });
            Do("tap btnBrarolixKorvaa");
            Do("tap buttonLoadDone");
            Do("tap \"Merkitse lastaus valmiiksi\"");
            // Gives the send time to settle before the next stop is opened.
            Do("wait 3");
        }
    }

    /// <summary>
    /// Loading at a pick-up with the wizard, at a terminal, delivering with a
    /// delivery method and a signature (at a stop that loads too, in either order), unloading at a
    /// terminal, from the login screen.
    /// </summary>
    [Collection("host")]
    public class WizardJobTests
    {
        private readonly HostFixture host;
        private readonly DriverRoute r;

        /// <summary>
        /// Each test starts with a restarted shell and a freshly seeded route. Tests that need
        /// options seed another one and leave this one unused.
        /// </summary>
        public WizardJobTests(HostFixture host)
        {
            this.host = host;
            host.Shell.Restart();
            r = new DriverRoute(host);
        }

        [Fact]
        public void PickUpIsLoadedThroughTheWizard()
        {
            // Combined, so that the customer stop later also loads C1.
            var r = new DriverRoute(host, combined: true);
            r.Start();
            // The title counts the pick-up as the first of four stops.
            Assert.Contains("title TextView \"Nouto: NOUTOPAIKKA (1/4)\"", r.OpenVisit("NOUTOPAIKKA") + r.Screen());
            r.Do("tap \"Nouto onnistuu\"");
            r.Do("tap buttonScanning");
            r.Scan("P1", "P2");
            r.Do("tap btnBrarolixKorvaa");
            // Offline, the summary tells that the package types could not be fetched, and counts.
            r.Do("net off");
            r.Do("swipe viewpager left");
            Assert.Contains("dialog: Virhe / Toiminto epäonnistui yhteysongelman vuoksi.", r.Do("swipe viewpager left"));
            Assert.Contains("Skannauksia: 2/2", r.Screen());
            r.Do("tap \"OK\"");
            // The network comes back before the load is marked done, so the send can reach the
            // backend.
            r.Do("net on");
            r.Do("tap buttonSummaryReady");
            Assert.Contains("Merkitäänkö lastaus valmiiksi kohteessa", r.Screen());
            r.Do("tap \"Merkitse lastaus valmiiksi\"");
            // Waits until the backend has stored "departed" for visit 3.
            var visit = r.SentVisit(3);
            Assert.NotNull(visit);
            // Both sides are sorted, so only the set of idents matters.
            Assert.Equal(new[] { r.Codes["P1"], r.Codes["P2"] }.OrderBy(c => c), DriverRoute.Idents(visit["planPkgs"]).OrderBy(c => c));
            Assert.NotNull(visit["arrived"]);
            // A stop that also delivers keeps its delivery after the load and is sent once with both.
            r.LoadAtTerminal();
            // After the first terminal's load, C1 is loaded at the customer, and the app then asks
            // whether to unload there.
            r.PickUp("ASIAKAS YKSI", "C1");
            Assert.Contains("Lastaus on tehty. Puretaanko kohteessa?", r.Screen());
            r.Do("tap \"Kyllä\"");
            // The second action button of a stop that loads and unloads opens the delivery.
            r.OpenVisit("ASIAKAS YKSI", "ListItemActionButton2");
            r.Do("tap \"Toimitus onnistuu\"");
            r.Do("tap toScanParticularFragment");
            r.Scan("A1", "A2");
            r.Do("tap btnBrarolixKorvaa");
            r.Do("swipe viewpager left");
            r.Do("swipe viewpager left");
            // Picks a delivery method and then its place option before moving on to the summary.
            r.Do("tap \"Jätetty sovittuun paikkaan\"");
            r.Do("tap \"Pihalle\"");
            r.Do("swipe viewpager left");
            r.Do("tap btnReady");
            r.Do("tap \"Kyllä\"");
            visit = r.SentVisit(2);
            // A single send of visit 2 carries the two delivered parcels and the loaded one.
            Assert.Equal(new[] { r.Codes["A1"], r.Codes["A2"], r.Codes["C1"] }.OrderBy(c => c), DriverRoute.Idents(visit["planPkgs"]).OrderBy(c => c));
        }

        [Fact]
        public void TerminalStopIsLoadedInTheLoadScreen()
        {
            r.Start();
            r.OpenVisit("LÄHTÖTERMINAALI");
            // Three parcels are planned to load here: A1, A2 and T1.
            Assert.Contains("tvScannSum TextView \"0/3\"", r.Screen());
            r.Do("tap buttonReScanning");
            // T1 is left unscanned on purpose.
            r.Scan("A1", "A2");
            r.Do("tap btnBrarolixKorvaa");
            // A stop's product groups, and a group's parcels; back at the load screen, its total
            // counts the parcels scanned.
            r.Do($"tap recyclerViewStops#{r.RowIndex("recyclerViewStops", "ASIAKAS YKSI")}");
            Assert.Contains("packageText TextView \"NEX 2/2\"", r.Screen());
            r.Do("tap recyclerView#0");
            Assert.Contains("packageInfoDetails TextView \"Kolleja: 2, skannattu: 2\"", r.Screen());
            r.Do("back");
            r.Do("back");
            Assert.Contains("tvScannSum TextView \"2/3\"", r.Screen());
            r.Do("tap buttonLoadDone");
            // The load-end check names the parcel still unscanned.
            Assert.Contains("on kesken, skannaamatta: " + r.Codes["T1"], r.Screen());
            // The parcel still missing gets an exception on the load-end list; back leaves its
            // info screen.
            r.Do("tap \"Syötä poikkeamat\"");
            r.Do("tap recyclerViewInfoMain#0");
            r.Do("back");
            r.Do("tap recyclerViewInfoMain#0");
            // Chooses the spinner's item 1 as the exception type before typing its details.
            r.Do("select spinnerExceptions 1");
            r.Do("type textViewDetails Kulma murtunut");
            r.Do("tap buttonDoneLoading");
            // Dismisses the dialog and supplies a photo, then waits because the button stays
            // disabled for a while after the tap.
            r.Do("tap \"OK\"");
            r.Do("photo " + ExceptionJobTests.Photo());
            r.WaitEnabled("buttonDoneLoading");
            r.Do("tap buttonDoneLoading");
            Assert.Contains("Suorita purku kohteessa: LÄHTÖTERMINAALI", r.Screen());
            r.Do("tap \"Merkitse lastaus valmiiksi\"");
            var visit = r.SentVisit(1);
            Assert.NotNull(visit);
            Assert.Equal(new[] { r.Codes["A1"], r.Codes["A2"] }.OrderBy(c => c), DriverRoute.Idents(visit["planPkgs"]).OrderBy(c => c));
            // T1 is not among the loaded idents and carries the visit's only exception.
            Assert.Equal(r.Codes["T1"], (string)visit["exceptions"].AsArray().Single()["packageIdent"]);
        }

        [Fact]
        public void DeliveryIsMadeWithMethodAndSignature()
        {
            var r = new DriverRoute(host, combined: true);
            r.Start();
            r.LoadAtTerminal();
            r.OpenVisit("ASIAKAS YKSI", "ListItemActionButton2");
            r.Do("tap \"Toimitus onnistuu\"");
            r.Do("tap toScanParticularFragment");
            r.Scan("A1", "A2");
            r.Do("tap btnBrarolixKorvaa");
            r.Do("swipe viewpager left");
            r.Do("swipe viewpager left");
            // A1 requires a signature, so choosing this method opens the signature activity.
            Assert.Contains("activity: SignatureActivity", r.Do("tap \"Luovutettu vastaanottajalle\""));
            r.Do("type sgt_ClarificationRow Maija Vastaanottaja");
            // Before any stroke is drawn, btnOk answers with a dialog, which is dismissed before
            // drawing.
            Assert.Contains("dialog:", r.Do("tap btnOk"));
            r.Do("tap \"OK\"");
            // The stroke is given as a list of x,y points on the signature view.
            r.Do("draw signature 10,10 60,40 120,15 200,60");
            Assert.Contains("finished: SignatureActivity", r.Do("tap btnOk") + r.Do("wait 2"));
            r.Do("tap \"Seuraava\"");
            // Newlines are replaced with a literal \n so that one Contains call can match text
            // spread over two lines.
            Assert.Contains("Toimitustapa:\\nLuovutettu vastaanottajalle", r.Screen().Replace("\n", "\\n"));
            Assert.Contains("Aloitetaanko purku kohteessa ASIAKAS YKSI", r.Do("tap btnReady"));
            // The stop loads too: it stays for its load and is sent once with both.
            Assert.Contains("Lastataanko kohteessa ennen purkua?", r.Do("tap \"Kyllä\""));
            r.Do("tap \"Kyllä\"");
            r.PickUp("ASIAKAS YKSI", "C1");
            var visit = r.SentVisit(2);
            Assert.Equal(new[] { r.Codes["A1"], r.Codes["A2"], r.Codes["C1"] }.OrderBy(c => c), DriverRoute.Idents(visit["planPkgs"]).OrderBy(c => c));
            // The backend stores this method as the ident "HAND".
            Assert.Equal("HAND", (string)visit["deliveryMethodIdent"]);
            var ack = visit["customerAcknowledgements"].AsArray().Single();
            Assert.Equal("Maija Vastaanottaja", (string)ack["signerName"]);
            // "iVBOR" is how the base64 of a PNG file begins.
            Assert.StartsWith("iVBOR", (string)ack["signature"]["base64"]);
            // The strokes stay in the image sent.
            Assert.Contains(SkiaSharp.SKBitmap.Decode(Convert.FromBase64String((string)ack["signature"]["base64"])).Pixels, p => p.Red < 128);
        }

        [Fact]
        public void APpaStopIsMarkedAsOverflow()
        {
            // Only A2 is PPA cargo, so the customer stop offers overflow and the pick-up does not.
            var r = new DriverRoute(host, ppa: true);
            r.Start();
            r.LoadAtTerminal();
            Assert.DoesNotContain("Ylivuoto", r.OpenVisit("NOUTOPAIKKA") + r.Screen());
            r.Do("back");
            r.OpenVisit("ASIAKAS YKSI");
            r.Do("tap \"Ylivuoto\"");
            Assert.Contains("Merkitäänkö kollit ylivuodoksi?", r.Screen());
            // The second tap confirms the dialog's overflow choice.
            r.Do("tap \"Ylivuoto\"");
            Assert.NotNull(r.SentVisit(2));
            // Once marked as overflow and sent, the customer stop no longer appears in the route's
            // list.
            Assert.Throws<InvalidOperationException>(() => r.RowIndex("selected_route_recyclerview", "ASIAKAS YKSI"));
        }

        [Fact]
        public void TerminalStopIsUnloaded()
        {
            var r = new DriverRoute(host, platforms: true);
            lock (host.State)
            {
                // Visits[1] is the customer visit (Id(2)). It is marked departed in the backend
                // before the app fetches the route.
                r.Route.Visits[1]["departed"] = new JsonObject { ["dt"] = "2023-11-06T11:00:00" };
            }
            r.Start();
            r.LoadAtTerminal();
            r.OpenVisit("NOUTOPAIKKA");
            r.Do("tap \"Nouto onnistuu\"");
            // Two platforms (magazine units) picked up for the terminal.
            r.Do("tap recyclerViewStops#0");
            r.Do("tap buttonMagazineUnits");
            r.Do("wait 1");
            // Types a count of 2 into the field labelled "(LAVA)".
            r.Do("type \"(LAVA)\" 2");
            Assert.Contains("toast: Alustat tallennettu", r.Do("tap magazineUnitsSave"));
            r.Do("tap buttonMagazineUnits");
            r.Do("wait 1");
            // Reopening the magazine unit screen shows the saved count.
            Assert.Contains("EditText \"2\"", r.Screen());
            r.Do("back");
            r.Do("back");
            r.Do("tap buttonScanning");
            r.Scan("P1", "P2");
            r.Do("tap btnBrarolixKorvaa");
            r.Do("swipe viewpager left");
            r.Do("swipe viewpager left");
            r.Do("tap buttonSummaryReady");
            r.Do("tap \"Merkitse lastaus valmiiksi\"");
            r.Do("wait 3");
            r.OpenVisit("PÄÄTETERMINAALI");
            var screen = r.Screen();
            // Three parcels are to be unloaded here: T1, P1 and P2.
            Assert.Contains("unload_scanned_text_view TextView \"0/3\"", screen);
            // The unload screen's own menu: the signature.
            Assert.Contains("menu: Kuittaus", screen);
            Assert.Contains("activity: SignatureActivity", r.Do("menu Kuittaus"));
            r.Do("type sgt_ClarificationRow Teppo Terminaali");
            r.Do("draw signature 10,10 60,40 120,15 200,60");
            Assert.Contains("finished: SignatureActivity", r.Do("tap btnOk") + r.Do("wait 2"));
            r.Do("tap buttonScan");
            // All three planned parcels are scanned, so the unload can be ended without
            // exceptions.
            r.Scan("T1", "P1", "P2");
            r.Do("tap btnBrarolixKorvaa");
            Assert.Contains("Aloitetaanko purku kohteessa PÄÄTETERMINAALI", r.Do("tap buttonDoneLoading"));
            r.Do("tap \"Kyllä\"");
            // The route's last visit is sent: the route can be ended.
            Assert.Contains("buttonSelectedRouteEnd Button \"Lopeta reitti\"", r.Screen());
            var visit = r.SentVisit(4);
            Assert.NotNull(visit);
            Assert.Equal("Teppo Terminaali", (string)visit["customerAcknowledgements"].AsArray().Single()["signerName"]);
            var pkgs = visit["planPkgs"].AsArray();
            Assert.Equal(new[] { r.Codes["T1"], r.Codes["P1"], r.Codes["P2"] }.OrderBy(c => c), DriverRoute.Idents(pkgs).OrderBy(c => c));
            // Every unloaded package is stored with the task "drop".
            Assert.All(pkgs, p => Assert.Equal("drop", (string)p["task"]));
            var unit = visit["magazineUnits"].AsArray().Single();
            // The two units entered at the pick-up travel with this send as one entry with
            // typeCode "11", count 2 and task "pick".
            Assert.Equal(("11", 2, "pick"), ((string)unit["typeCode"], (int)unit["count"], (string)unit["task"]));
        }

        [Fact]
        public void AUnitLoadRowOpensItsParcelInfoOnce()
        {
            var r = new DriverRoute(host);
            // Both unit idents come from Id0 (Id0 and Id0 + 1), so they are unique to this route
            // instance.
            r.Codes["U1"] = "LPKY" + r.Id0;
            // A package of its own row that has no cargo name.
            r.Codes["U2"] = "LPKY" + (r.Id0 + 1);
            lock (host.State)
            {
                r.Route.Visits[1]["departed"] = new JsonObject { ["dt"] = "2023-11-06T11:00:00" };
                // U1 is an active unit load holding T1. U2 is a plain parcel with no cargo name,
                // added to the pair that runs from the first terminal to the last.
                host.State.UnitLoads.Add(new global::Backend.UnitLoad { Ident = r.Codes["U1"], PackageType = "20", IsActive = true });
                host.State.Parcels.Single(p => p.Ident == r.Codes["T1"]).UnitLoadIdent = r.Codes["U1"];
                host.State.Parcels.Add(new global::Backend.Parcel { Ident = r.Codes["U2"], PackageType = "20" });
                r.Route.VisitPairs[1].Parcels.Add(r.Codes["U2"]);
            }
            r.Start();
            // Loads U1 and U2 in place of T1, which travels inside U1.
            r.LoadAtTerminal("A1", "A2", "U1", "U2");
            r.PickUp("NOUTOPAIKKA", "P1", "P2");
            r.Do("wait 3");
            r.OpenVisit("PÄÄTETERMINAALI");
            r.Do("tap buttonScan");
            r.Scan("T1");
            // Marking the unit load's parcels binds its row again; one tap still opens one screen.
            r.Do("tap \"Kyllä\"");
            // Taps only the identity text of the first row; the assertion needs the info screen of
            // U1 to open.
            Assert.Contains("packageInfoTitle TextView \"" + r.Codes["U1"], r.Do("tap unloadList#0/productIdentity_tv") + r.Screen());
            r.Do("back");
            // One back returns straight to the unload screen, so only one info screen had been
            // opened.
            Assert.Contains("unload_scanned_text_view", r.Screen());
            // The list refreshed after the scans still finds that row's package.
            Assert.Contains($"productIdentity_tv TextView \"{r.Codes["U2"]} RULLAKKO\"", r.Screen());
        }

        [Fact]
        public void OpeningAScannedParcelsInfoAddsNoException()
        {
            r.Start();
            r.LoadAtTerminal();
            r.PickUp("NOUTOPAIKKA", "P1", "P2");
            r.Do("wait 3");
            r.OpenVisit("PÄÄTETERMINAALI");
            r.Do("tap buttonScan");
            r.Scan("T1");
            r.Do("tap btnBrarolixKorvaa");
            // Opens the info screen of T1's row after it has been scanned.
            r.Do($"tap unloadList#{r.RowIndex("unloadList", r.Codes["T1"])}/productIdentity_tv");
            r.Do("back");
            r.Do("menu Kuittaus");
            // The acknowledgement menu counts one acknowledged parcel and no exception.
            Assert.Contains("menu: Kuitatut: 1, Poikkeamat: 0", r.Screen());
        }

        [Fact]
        public void UnscannedDeliveryIsRefused()
        {
            r.Start();
            r.LoadAtTerminal();
            r.OpenVisit("ASIAKAS YKSI");
            r.Do("tap \"Toimitus onnistuu\"");
            // Moves to the summary with nothing scanned, after choosing a delivery method and
            // place.
            r.Do("swipe viewpager left");
            r.Do("swipe viewpager left");
            r.Do("tap \"Jätetty sovittuun paikkaan\"");
            r.Do("tap \"Pihalle\"");
            r.Do("swipe viewpager left");
            // Both planned parcels, A1 and A2, are counted as missing.
            Assert.Contains("Scannauksia/poikkeamia puuttuu: 2", r.Screen());
            r.Do("tap btnReady");
            Assert.Contains("2 kollia skannaamatta", r.Screen());
            // The refusal dialog's scan choice returns to the delivery's scan step.
            r.Do("tap \"Skannaa\"");
            Assert.Contains("Toimitus: ASIAKAS YKSI (2/", r.Screen());
            // Nothing was sent, so SentVisit gives up after its 50 rounds and returns null.
            Assert.Null(r.SentVisit(2));
        }
    }

    /// <summary>
    /// The scan need rules the wizard and the load and unload screens rest on (RouteScanNeed).
    /// </summary>
    public class RouteScanNeedTests
    {
        /// <summary>
        /// Builds a planned package whose cargo defaults to NEX and which belongs to no unit load
        /// unless one is given.
        /// </summary>
        private static JsonPlannedPackage Pkg(string ident, string cargo = "NEX", string unitLoad = null)
        {
            return new JsonPlannedPackage { PackageIdentity = ident, CargoName = cargo, UnitLoadIdent = unitLoad };
        }

        /// <summary>
        /// A pick-up (1) whose parcels go to two drops (2 and 3).
        /// </summary>
        private static (JsonRoute route, JsonVisit pick, JsonVisit drop1, JsonVisit drop2) Route()
        {
            // Visit 1 picks up parcels for visits 2 and 3. Each visit starts with an empty package
            // list.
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
            // The pair to visit 3 holds B1 and the two parcels of unit load LPKY1.
            return (route, pick, drop1, drop2);
        }

        [Fact]
        public void PlannedParcelsAreNeededAtTheirPickUpUntilScanned()
        {
            var (route, pick, drop1, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            // The load need at the pick-up lists both pairs' parcels in pair order and then in
            // package order.
            Assert.Equal(new[] { "A1", "A2", "B1", "U1", "U2" }, rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            // Marks A1 as loaded at the pick-up; the parcel is given as the pair's own package
            // object.
            rsn.MarkScanned(route.VisitPairs[0].planPkgs[0], pick, ScanMode.Load);
            Assert.DoesNotContain("A1", rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            // These two checks take the ident and the visit id rather than objects.
            Assert.True(rsn.PkgIsScanned(ScanMode.Load, "A1", 1));
            Assert.False(rsn.PkgNeedsScanning(ScanMode.Load, "A1", 1));
            Assert.True(rsn.PkgNeedsScanning(ScanMode.Load, "A2", 1));
            // Unloading is another need, at the drop.
            Assert.Equal(new[] { "A1", "A2" }, rsn.GetStillNeededScans(drop1, ScanMode.Unload).Select(p => p.PackageIdentity));
            // A drop visit has an unload need and no load need.
            Assert.Empty(rsn.GetStillNeededScans(drop1, ScanMode.Load));
        }

        [Fact]
        public void AnExceptionForTheTaskHandlesTheParcel()
        {
            var (route, pick, drop1, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            // An exception whose task is drop, registered at the drop, takes A1 out of that drop's
            // unload need.
            rsn.UpdateException(drop1, new JsonException { Code = "E02", PackageIdent = "A1", Task = "drop" });
            Assert.Equal(new[] { "A2" }, rsn.GetStillNeededScans(drop1, ScanMode.Unload).Select(p => p.PackageIdentity));
            // A delivery exception does not handle the pick-up.
            rsn.UpdateException(pick, new JsonException { Code = "E02", PackageIdent = "A2", Task = "drop" });
            Assert.Contains("A2", rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            // The removal names no task, yet A1 is needed at the drop again afterwards.
            rsn.RemoveException(drop1, new JsonException { Code = "E02", PackageIdent = "A1" });
            Assert.Equal(new[] { "A1", "A2" }, rsn.GetStillNeededScans(drop1, ScanMode.Unload).Select(p => p.PackageIdentity));
        }

        [Fact]
        public void ParcelsWithoutScanNeedOrCargoAreNotNeeded()
        {
            var (route, pick, _, _) = Route();
            // A1 gets a pick need of zero and A2 loses its cargo name before the need is built.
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
            // The first add of an unplanned parcel returns true and marks it unload-scanned.
            Assert.True(rsn.MarkAndAddUnplannedScanned(unplanned, drop1, ScanMode.Unload));
            Assert.True(unplanned.UnloadScanned);
            // A second package with the same ident returns false and adds nothing.
            Assert.False(rsn.MarkAndAddUnplannedScanned(new JsonPlannedPackage { PackageIdentity = "X9", Unplanned = true }, drop1, ScanMode.Unload));
            Assert.Single(drop1.Packages, p => p.PackageIdentity == "X9");
            Assert.DoesNotContain(rsn.GetStillNeededScans(drop1, ScanMode.Unload), p => p.PackageIdentity == "X9");
            // The lookup by ident returns the instance that was added first.
            Assert.Same(unplanned, rsn.GetPackage("X9"));

            var pair = route.VisitPairs[0];
            var unplannedLoad = new JsonPlannedPackage { PackageIdentity = "X8", Unplanned = true };
            // The visit pair overload keeps its unplanned parcels in unplPkgs and rejects
            // duplicates the same way.
            Assert.True(rsn.MarkAndAddUnplannedScanned(unplannedLoad, pair, ScanMode.Load));
            Assert.False(rsn.MarkAndAddUnplannedScanned(new JsonPlannedPackage { PackageIdentity = "X8", Unplanned = true }, pair, ScanMode.Load));
            Assert.Single(pair.unplPkgs);
        }

        [Fact]
        public void AUnitLoadScanMarksItsParcels()
        {
            var (route, pick, _, drop2) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            // Lists the unit load's parcels still needing a load scan: U1 and U2.
            var parcels = rsn.UnitLoadChecks("LPKY1", null, ScanMode.Load);
            Assert.Equal(new[] { "U1", "U2" }, parcels.Select(p => p.PackageIdentity));
            var unitLoad = new JsonPlannedPackage { PackageIdentity = "LPKY1" };
            // Marks both parcels through the unit load, which then shows that all its attached
            // packages are scanned.
            rsn.MarkScanned(parcels, new List<JsonVisit> { drop2 }, ScanMode.Load, unitLoad);
            Assert.True(unitLoad.AllAttachedPackages);
            Assert.Empty(rsn.UnitLoadChecks("LPKY1", null, ScanMode.Load));
            // The unit load's parcels leave the pick-up's need, and the other three remain.
            Assert.Equal(new[] { "A1", "A2", "B1" }, rsn.GetStillNeededScans(pick, ScanMode.Load).Select(p => p.PackageIdentity));
            // Undoing the unit load's scan makes both parcels needed again.
            rsn.RemoveUnitLoadScann(ScanMode.Load, "LPKY1");
            Assert.Equal(2, rsn.UnitLoadChecks("LPKY1", null, ScanMode.Load).Count);
            // A null unit load ident yields no parcels.
            Assert.Empty(rsn.UnitLoadChecks(null, null, ScanMode.Load));
        }

        [Fact]
        public void AVisitThatLoadsAndUnloadsNeedsNothingForTheHalfDone()
        {
            var (route, pick, _, _) = Route();
            var rsn = RouteScanNeed.GetRouteScanNeed(route);
            // Marks the pick-up as a loading visit before the need checks.
            pick.ActionEvent = ActionEvent.LASTAUS;
            Assert.True(rsn.NeedsPlannedScannings(pick));
            Assert.True(rsn.NeedsLoadUnloadVisitPlannedScannings(pick, ScanMode.Load));
            pick.IsLoadDone = true;
            // Once the load is done, its half of a visit that loads and unloads needs no scans.
            Assert.False(rsn.NeedsLoadUnloadVisitPlannedScannings(pick, ScanMode.Load));
            var map = rsn.GetRouteScanMap();
            // All five parcels of the two pairs count toward the pick-up's load need.
            Assert.Equal(5, map[pick].LoadNeeded);
            Assert.Contains("Lastaus: 0/5", map[pick].ToString(pick));
        }
    }

    /// <summary>
    /// Rules of the wizard's phases: the signature screen's scanned count, where a failed
    /// delivery's "Syötä poikkeama(t)" leads, and the task of a parcel exception.
    /// </summary>
    [Collection("host")]
    public class WizardRuleTests
    {
        private readonly HostFixture host;

        public WizardRuleTests(HostFixture host)
        {
            this.host = host;
            host.Shell.Restart();
        }

        [Fact]
        public void TheScannedCountIsOfThePlannedParcelsScanned()
        {
            var pkgs = new List<JsonPlannedPackage>
            {
                new JsonPlannedPackage { PackageIdentity = "A1", CargoName = "NEX", UnloadScanned = true },
                new JsonPlannedPackage { PackageIdentity = "A2", CargoName = "NEX", UnloadScanned = true },
                new JsonPlannedPackage { PackageIdentity = "A3", CargoName = "NEX" },
                new JsonPlannedPackage { PackageIdentity = "X9", CargoName = "NEX", UnloadScanned = true, Unplanned = true }
            };
            // Only planned packages that are unload-scanned count: A1 and A2. A3 is unscanned, and
            // X9 is unplanned, so the count is 2.
            Assert.Equal(2, new WizardFragment.VisitMngr("Toimitus", null, pkgs, new JsonVisit(), "drop").GetScannedCount());
        }

        [Fact]
        public void AFailedDeliveryWithoutAReasonIsSentToTheReasons()
        {
            var r = new DriverRoute(host);
            r.Start();
            r.LoadAtTerminal();
            r.OpenVisit("ASIAKAS YKSI");
            // Reports the delivery as failed and moves to the summary without scans or exceptions.
            r.Do("tap \"Toimitus ei onnistu\"");
            r.Do("wait 1");
            r.Do("swipe viewpager left");
            // Ending the delivery is refused until the parcels are scanned or exceptions are
            // entered.
            Assert.Contains("Skannaa kollit tai syötä poikkeamat.", r.Do("tap btnReady") + r.Screen());
            r.Do("tap \"Syötä poikkeama(t)\"");
            // The button leads to the delivery's scan step, the second of three.
            Assert.Contains("Toimitus: ASIAKAS YKSI (2/3)", r.Screen());
        }

        [Fact]
        public void AParcelExceptionForPickAndDropHasNoTask()
        {
            // The package starts with the task "pick" so that clearing it can be seen.
            var pkg = new JsonPlannedPackage { PackageIdentity = "A1", Task = "pick" };
            // On the main looper, whose thread the app's database is opened on.
            Android.StandIn.Device.RunAndSettle(() =>
            {
                // The fragment is created and used on the main looper, since its work needs the
                // database.
                var frag = new PackageInfoFragment(null, new JsonVisit());
                frag.SetSelectedPackage(pkg, ScanMode.Load);
                // The method is non-public, so it is invoked by reflection. A SubException for
                // both pick and drop should leave no task on the package or on its exception.
                typeof(ExceptionFragmentBase).GetMethod("PackageExceptionSet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(frag, new object[] { null, null, new SubException { Code = "E02", ForPick = true, ForDrop = true } });
            });
            // Never shown, so it is not left as the app's open parcel info screen.
            typeof(PackageInfoFragment).GetProperty(nameof(PackageInfoFragment.Current)).SetValue(null, null);
            // Both the package's task and its only exception's task end up null.
            Assert.Null(pkg.Task);
            Assert.Null(pkg.Exceptions.Single().Task);
        }
    }
}
