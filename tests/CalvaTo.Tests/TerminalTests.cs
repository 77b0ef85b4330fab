/*
 * Drives the terminal user's screens through the host shell against the test backend, and also
 * checks the unit-load suggestion rules and the label barcode directly in process. Each test
 * instance restarts the shell and logs in as terminal1, so every test starts at TerminalActivity.
 * Do sends one shell command. DoUntil runs commands and then polls a condition, because the app
 * sends from background tasks. Tests set up backend data under lock(host.State) and check the
 * results through parcels, unit loads, statuses and sent exceptions. Suggest calls PlacesMngr and
 * UnitLoadSuggestionHandler directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CalvaTo.Managers;
using Xunit;

namespace CalvaTo.Tests
{
    /// <summary>
    /// The terminal side driven from the log-in, and the unit-load suggestion
    /// rules. Each test uses its own parcels of the backend replacement's data.
    /// </summary>
    [Collection("host")]
    public class TerminalTests
    {
        private readonly HostFixture host;

        public TerminalTests(HostFixture host)
        {
            this.host = host;
            // xUnit builds an instance for each test, so this restart and log-in happen before
            // every test.
            host.Shell.Restart();
            Do("type login_username terminaali1");
            Do("type login_password terminaali1pw");
            Assert.Contains("activity: TerminalActivity", Do("tap login_button"));
        }

        private string Do(string command)
        {
            return host.Shell.Do(command);
        }

        /// <summary>
        /// Runs the commands, then waits (the app sends from background tasks) until the
        /// condition holds; returns what the host printed.
        /// </summary>
        private string DoUntil(Func<bool> condition, params string[] commands)
        {
            // The commands run in order and their outputs are joined. The condition is then
            // checked up to 50 times 100 ms, about 5 seconds, while TakeOutput gathers what the
            // host printed meanwhile; if it still fails, the assert shows that output.
            var output = string.Join("\n", commands.Select(Do));
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
                output += host.Shell.TakeOutput();
            }
            Assert.True(condition(), output);
            return output + host.Shell.TakeOutput();
        }

        /// <summary>
        /// Waits for the label PDF of the print job to be written.
        /// </summary>
        private void AssertPrinted(string jobName)
        {
            // Spaces in the job name become underscores, so "Kuljetusyksikkö LPKY1" is looked for
            // as Kuljetusyksikkö_LPKY1.pdf in the printed folder. The wait ends only when that
            // file exists and is not empty.
            var file = Path.Combine(Android.StandIn.Device.DataDir, "printed", jobName.Replace(' ', '_') + ".pdf");
            DoUntil(() => File.Exists(file) && new FileInfo(file).Length > 0);
        }

        private Backend.Parcel Parcel(string ident)
        {
            // First throws if the data has no parcel with that ident.
            return host.State.Parcels.First(p => p.Ident == ident);
        }

        /// <summary>
        /// The unit loads of a delivery place go, so its parcels count as not attached again.
        /// </summary>
        private void ClearPlace(int placeId)
        {
            // The unit loads are removed and the parcels' links cleared together, so no parcel
            // points at a removed unit load.
            lock (host.State)
            {
                host.State.UnitLoads.RemoveAll(u => u.DeliveryPlaceId == placeId);
                foreach (var p in host.State.Parcels.Where(p => p.DeliveryPlaceId == placeId))
                {
                    p.UnitLoadIdent = null;
                }
            }
        }

        private void StartReceiving(int terminalIndex)
        {
            // The terminal is chosen by its index in the selector. The reading prompt on screen
            // shows that receiving has started.
            Do("tap trm_btn_receive");
            Do("select trm_receiving_terminal " + terminalIndex);
            Do("tap trm_receiving_start");
            Assert.Contains("Lue kollilappu", Do("screen"));
        }

        [Fact]
        public void ReadParcelsAreSentWithTheirStatusAndPlace()
        {
            // The wait lets the messages arrive. The terminal message is listed, the route message
            // is not, and the dialog is closed before receiving starts.
            Do("wait 61");
            var messages = Do("menu messages");
            Assert.Contains("Forssan terminaalin lastauslaituri 3 on suljettu.", messages);
            Assert.DoesNotContain("Reitin 0611230294", messages);
            Do("tap \"Sulje\"");
            StartReceiving(2);
            Do("scan 64145000001");
            Do("scan 64145000002");
            // Both codes read are expected to reach the backend as statuses with code 761 at place
            // 7500.
            DoUntil(() => host.State.Statuses.Count(s => s.Ident.StartsWith("6414500000") && s.Status == 761 && s.PlaceId == 7500) == 2, "wait 6");
        }

        [Fact]
        public void AParcelUnknownToTheBackendIsRefusedWithTheCodesReadWithIt()
        {
            // A known code is read with an unknown one. Neither reaches the backend, and the
            // button then reports both as unsent barcodes.
            StartReceiving(2);
            Do("scan 64144393702");
            Do("scan 99999999999");
            DoUntil(() => Do("screen").Contains("Tuntematon lähetys"), "wait 6");
            Assert.DoesNotContain(host.State.Statuses, s => s.Ident == "99999999999" || s.Ident == "64144393702");
            Assert.Contains("2 kpl lähettämättömiä viivakoodeja", Do("tap btnBrarolixKorvaa"));
        }

        [Fact]
        public void ABigShipmentGetsAUnitLoadOfTheChosenTypeWithItsLabel()
        {
            // Clearing the delivery place leaves the big shipment without a unit load, so reading
            // it asks whether to form one.
            ClearPlace(20838);
            StartReceiving(0);
            Assert.Contains("Muodostetaanko kuljetusyksikkö?", Do("scan 64144636301"));
            Do("tap \"Kyllä\"");
            Do("tap trm_createunitload_edittext_packagetype");
            Do("tap \"RULLAKKO\"");
            DoUntil(() => Parcel("64144636301").UnitLoadIdent != null, "tap btn_createUnitLoad");
            var ul = host.State.UnitLoad(Parcel("64144636301").UnitLoadIdent);
            Assert.Equal(20838, ul.DeliveryPlaceId);
            // The type picked as "RULLAKKO" is expected to be stored as package type "20".
            Assert.Equal("20", ul.PackageType);
            AssertPrinted("Kuljetusyksikkö " + ul.Ident);
            // After the label is printed, the screen returns to the reading prompt and the next
            // scan is accepted.
            DoUntil(() => Do("screen").Contains("txtTitle TextView \"Lue kollilappu\""));
            Do("scan 64145000002");
            Assert.Contains("64145000002 luettu", Do("screen"));
        }

        [Fact]
        public void AParcelGetsAUnitLoadForItsDeliveryPlaceWithItsLabel()
        {
            ClearPlace(51658);
            Do("tap trm_btn_unitload");
            Do("tap \"Kollista\"");
            Do("tap TrmCreateunitloadEdittextPackagetype");
            Do("tap \"LAVA\"");
            Do("tap create_platform_from_scan_barcode_button");
            // An unknown code gives a not-found dialog, which is closed before the known parcel is
            // read.
            DoUntil(() => Do("screen").Contains("Lähetystä ei löydy"), "scan 99999999996");
            Do("tap \"OK\"");
            // The question is awaited, so the host waits its longest for the app to settle here.
            Assert.Contains("Muodostetaanko  kuljetusyksikkö?", Do("scan 64144393701"));
            // Answering "Ei" forms nothing, so reading the same parcel asks again, and "Kyllä"
            // then forms the unit load.
            Do("tap \"Ei\"");
            Assert.Contains("Muodostetaanko  kuljetusyksikkö?", Do("scan 64144393701"));
            DoUntil(() => Parcel("64144393701").UnitLoadIdent != null, "tap \"Kyllä\"");
            var ul = host.State.UnitLoad(Parcel("64144393701").UnitLoadIdent);
            Assert.Equal(51658, ul.DeliveryPlaceId);
            Assert.Equal("11", ul.PackageType);
            AssertPrinted("Kuljetusyksikkö " + ul.Ident);
        }

        [Fact]
        public void AConstantRouteGetsAUnitLoadWithItsLabel()
        {
            // The count is taken first, because earlier tests may already have made unit loads for
            // constant route 2.
            int before = host.State.UnitLoads.Count(u => u.ConstantRouteId == 2);
            Do("tap trm_btn_unitload");
            Do("tap \"Reitille\"");
            Do("tap TrmRouteEt");
            Do("tap \"FORSSA-VANTAA RUNKO\"");
            // A tap opens the list once, so the choice brings the form back.
            Assert.DoesNotContain("list_select_row", Do("screen"));
            Do("tap TrmPlatformEt");
            Do("tap \"HÄKKI\"");
            // A new unit load for route 2 shows that the print created one, and the last of them
            // is taken as the new one.
            DoUntil(() => host.State.UnitLoads.Count(u => u.ConstantRouteId == 2) > before, "tap PrintUnitload");
            var ul = host.State.UnitLoads.Last(u => u.ConstantRouteId == 2);
            Assert.Equal("30", ul.PackageType);
            AssertPrinted("Kuljetusyksikkö " + ul.Ident);
        }

        [Fact]
        public void AnAklUnitLoadIsActivatedOnce()
        {
            // Any earlier copy is removed, so the test always starts from one magazine unit load
            // that is not active.
            lock (host.State)
            {
                host.State.UnitLoads.RemoveAll(u => u.Ident == "LPKY09999999");
                host.State.UnitLoads.Add(new Backend.UnitLoad { Ident = "LPKY09999999", IsMagazine = true });
            }
            Do("tap trm_btn_activate_akl");
            // The unknown code must show exactly one dialog. The short wait gives a second dialog
            // time to appear before Single checks.
            DoUntil(() => Do("screen").Contains("Tuntematon kuljetusyksikkö"), "scan LPKY07777777", "wait 1");
            Assert.Single(Do("screen").Split('\n'), l => l.StartsWith("== dialog:"));
            Do("tap \"OK\"");
            Do("tap trm_btn_activate_akl");
            // The known code opens activation. After a type is picked and confirmed, the unit load
            // is active with package type "30", and reading it again reports that it is already
            // active.
            DoUntil(() => Do("screen").Contains("Aktivoi AKL-yksikkö LPKY09999999"), "scan LPKY09999999");
            Do("tap trm_createunitload_edittext_packagetype");
            Do("tap \"HÄKKI\"");
            DoUntil(() => host.State.UnitLoad("LPKY09999999").IsActive, "tap btn_activate");
            Assert.Equal("30", host.State.UnitLoad("LPKY09999999").PackageType);
            Do("tap \"OK\"");
            Do("tap trm_btn_activate_akl");
            DoUntil(() => Do("screen").Contains("AKL-kuljetusyksikkö on jo aktivoitu käyttöön"), "scan LPKY09999999");
        }

        [Fact]
        public void AUnitLoadWithParcelsIsRemovedAfterAQuestion()
        {
            // The unit load is set up with one parcel attached, so removing it needs an answer to
            // a question. Afterwards both the unit load and the parcel's link are gone.
            lock (host.State)
            {
                host.State.UnitLoads.RemoveAll(u => u.Ident == "LPKY08888888");
                host.State.UnitLoads.Add(new Backend.UnitLoad { Ident = "LPKY08888888", IsActive = true, TerminalPlaceId = 7400 });
                Parcel("64144700002").UnitLoadIdent = "LPKY08888888";
            }
            Do("tap trm_btn_remove_unitload");
            DoUntil(() => Do("screen").Contains("Haluatko varmasti poistaa kuljetusyksikön?"), "scan LPKY08888888");
            DoUntil(() => host.State.UnitLoad("LPKY08888888") == null, "tap \"Kyllä\"");
            Assert.Null(Parcel("64144700002").UnitLoadIdent);
        }

        [Fact]
        public void AllApplicableUnitLoadsArePrintedOnePageEach()
        {
            // Creating for all terminals and routes is expected to add exactly four unit loads and
            // to print them in one job named "Kuljetusyksiköt".
            int before = host.State.UnitLoads.Count;
            Do("tap trm_btn_unitload");
            Do("tap \"Kaikille terminaaleille ja reiteille\"");
            DoUntil(() => host.State.UnitLoads.Count == before + 4, "tap \"Kyllä\"");
            AssertPrinted("Kuljetusyksiköt");
        }

        [Fact]
        public void AParcelIsAttachedToAUnitLoadAndDetachedFromIt()
        {
            // Both parcels start detached. Attaching needs the parcel and then the unit load to be
            // read.
            lock (host.State)
            {
                Parcel("64145000001").UnitLoadIdent = null;
                Parcel("64145000002").UnitLoadIdent = null;
            }
            Do("tap trm_btn_attach");
            DoUntil(() => Do("screen").Contains("Kolli 64145000001: lue kuljetusyksikkö"), "scan 64145000001");
            DoUntil(() => Parcel("64145000001").UnitLoadIdent == "LPKY00000001", "scan LPKY00000001");
            Do("tap btnBrarolixKorvaa");
            Do("tap trm_btn_detach");
            // Detaching 64145000002, which has no unit load, brings up the retry button. Reading
            // 64145000001 after retrying detaches it from LPKY00000001.
            DoUntil(() => Do("screen").Contains("btnTryAgain"), "scan 64145000002");
            Do("tap btnTryAgain");
            DoUntil(() => Parcel("64145000001").UnitLoadIdent == null, "scan 64145000001");
            Assert.Contains("irrotettu kuljetusyksiköstä LPKY00000001", Do("screen"));
        }

        [Fact]
        public void AReadParcelIsAttachedToTheSuitableUnitLoadSuggested()
        {
            // The parcel is detached first. The screen dump shows the line break in the suggestion
            // as a backslash and an n, which the escaped "\\n" in the check matches.
            lock (host.State)
            {
                Parcel("64144800002").UnitLoadIdent = null;
            }
            StartReceiving(0);
            DoUntil(() => Do("screen").Contains("Sopiva kuljetusyksikkö\\nLPKY00000001"), "scan 64144800002");
            DoUntil(() => Parcel("64144800002").UnitLoadIdent == "LPKY00000001", "scan LPKY00000001");
        }

        [Fact]
        public void AnOverflowIsFormedForTheParcelsReadGroupedByDeliveryPlace()
        {
            // The two backs leave receiving for the terminal menu before the overflow view opens.
            StartReceiving(0);
            Do("back");
            Do("back");
            Do("tap trm_btn_overflow");
            Do("scan 64147000001");
            Do("scan 64144700001");
            Do("scan 99999999998");
            // The unknown code is left out, while the two known parcels are listed under their
            // delivery places. Forming the overflow sends code 761 at place 7338 for both.
            DoUntil(() => Do("screen").Contains("recyclerView"), "tap btnBrarolixKorvaa");
            var screen = Do("screen");
            Assert.Contains("APTEEKKI VIITONEN", screen);
            Assert.Contains("KAUPPA KOLMONEN", screen);
            Assert.DoesNotContain("99999999998", screen);
            Do("tap \"Muodosta ylivuoto\"");
            DoUntil(() => host.State.Statuses.Count(s => (s.Ident == "64147000001" || s.Ident == "64144700001") && s.Status == 761 && s.PlaceId == 7338) == 2, "tap \"Kyllä\"");
        }

        /// <summary>
        /// Opens a free exception of the type in the row, and scans the code for it.
        /// </summary>
        private string StartFreeException(int type, string code)
        {
            // The short wait lets the exception types load before one is chosen by its index. The
            // returned output is that of confirming the scanned code.
            Do("tap trm_btn_free_exception");
            Do("wait 1");
            Do("select spinnerExceptions " + type);
            Do("tap buttonStartScanning");
            Do("scan " + code);
            return Do("tap \"Kyllä\"");
        }

        /// <summary>
        /// Saves the free exception and takes it, as the backend stored it, off the sent ones.
        /// </summary>
        private JsonObject SentException(string code)
        {
            // ??= keeps the first match across polls. Remove also runs while sent is still null,
            // which List<T>.Remove just reports as not found. Removing the match lets a later call
            // with the same code find only a newer exception.
            Do("tap buttonDoneLoading");
            JsonObject sent = null;
            DoUntil(() =>
            {
                lock (host.State)
                {
                    sent ??= host.State.SentExceptions.LastOrDefault(x => (string)x["user"] == "terminaali1" && (string)x["code"] == code);
                    host.State.SentExceptions.Remove(sent);
                    return sent != null;
                }
            }, "wait 2");
            return sent;
        }

        [Fact]
        public void FreeExceptionsAreSentWithScannedCodesPhotosSignatureAndTerminal()
        {
            // Terminal index 2 is expected to be sent as place 7400.
            StartFreeException(3, "64145000002");
            Do("tap btnBrarolixKorvaa");
            Do("select spinnerTerminals 2");
            // A send that fails keeps the form for the retry.
            Do("net off");
            DoUntil(() => Do("screen").Contains("dialog: Ei onnistunut. Yritä uudelleen."), "tap buttonDoneLoading");
            Do("tap \"OK\"");
            Do("net on");
            DoUntil(() => !Do("screen").Contains("\"Tallenna poikkeama\" (disabled)"));
            Assert.Equal(7400, (int)SentException("E05")["terminalPlaceId"]);

            // Before the terminal list has come, an exception needing no terminal is sent without one.
            StartFreeException(4, "64145000002");
            Do("tap btnBrarolixKorvaa");
            // Setting the private static terminal list to null acts as if the list had not arrived
            // yet.
            typeof(Fragments.FreeExceptionFragment).GetField("terminals", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.Null(SentException("E06")["terminalPlaceId"]);

            // Type 1 asks for a photo of each parcel, so two codes and two photos are expected in
            // the saved exception.
            Assert.Contains("dialog: Ota valokuva kollista.", StartFreeException(1, "64145000001"));
            Do("tap \"OK\"");
            Assert.Contains("toast: Kuva lisätty", Do("photo " + ExceptionJobTests.Photo()));
            Do("scan 64145000002");
            Do("tap \"Kyllä\"");
            Do("tap \"OK\"");
            Do("photo " + ExceptionJobTests.Photo());
            Do("tap btnBrarolixKorvaa");
            Do("type editTextAdditionalInfo Pahvi revennyt");
            var sent = SentException("E02");
            Assert.Equal(new[] { "64145000001", "64145000002" }, sent["barcodes"].AsArray().Select(b => (string)b));
            Assert.Equal(2, sent["images"].AsArray().Count);

            // Type 2 opens the signature view. The drawn strokes and the clarification are sent as
            // one signature linked to the parcel.
            StartFreeException(2, "64145000001");
            Assert.Contains("activity: SignatureActivity", Do("tap \"OK\""));
            Do("draw signature 10,10 60,40 120,15 200,60");
            Do("type sgt_ClarificationRow Veli Vastaanottaja");
            Do("tap btnOk");
            Do("tap btnBrarolixKorvaa");
            var sig = SentException("E04")["signatures"].AsArray().Single();
            Assert.Equal("64145000001", (string)sig["packageIdent"]);
            Assert.StartsWith("iVBOR", (string)sig["signature"]["base64"]);
        }

        /// <summary>
        /// What the suggestion handler concludes of a code read at a working terminal.
        /// </summary>
        private (bool suggestOn, bool canSuggestNew, bool found, bool hasSuitable, bool forPkgOrUnknown) Suggest(int terminalId, string code)
        {
            // The places are loaded first, with the call blocking on Result, before the working
            // terminal is set. The handler gets null for its other two arguments, and its check
            // runs on the thread pool.
            var places = PlacesMngr.Instance.GetPlaces(true).Result;
            PlacesMngr.Instance.SetWorkingTerminal(terminalId);
            var inputs = new BarcodeScanningUserInputs { SelectedPlaceId = terminalId };
            var handler = new UnitLoadSuggestionHandler(inputs, null, null);
            var r = Task.Run(() => handler.ShouldSuggestUnitLoad(code)).Result;
            return (r.Item1, r.Item2, r.Item3, r.Item4, r.Item5);
        }

        [Fact]
        public void ANewUnitLoadIsSuggestedForABigShipmentWithNoUnitLoadYet()
        {
            // Clearing the delivery place and the terminal's unit loads leaves the big shipment
            // with none, so all but hasSuitable hold. Once parcel 64148000101 has a unit load, no
            // new one is suggested, and the place is cleared again at the end.
            ClearPlace(20838);
            lock (host.State)
            {
                host.State.UnitLoads.RemoveAll(u => u.TerminalPlaceId == 7338);
            }
            Assert.Equal((true, true, true, false, true), Suggest(7338, "64144636302"));
            lock (host.State)
            {
                Parcel("64148000101").UnitLoadIdent = "LPKY00000001";
            }
            Assert.False(Suggest(7338, "64144636302").canSuggestNew);
            ClearPlace(20838);
        }

        [Fact]
        public void AShipmentUnderTheLimitGetsNoNewUnitLoad()
        {
            // A shipment under the limit is not offered a new unit load.
            Assert.False(Suggest(7338, "64145000001").canSuggestNew);
        }

        [Fact]
        public void ASuitableUnitLoadIsSuggestedAtATerminalWithRouteUnitLoads()
        {
            // At a terminal with route unit loads, a known parcel gets a suitable existing unit
            // load and no new one.
            var r = Suggest(7338, "64146000002");
            Assert.True(r.hasSuitable);
            Assert.False(r.forPkgOrUnknown);
            Assert.False(r.canSuggestNew);
        }

        [Fact]
        public void AnUnknownParcelIsSuggestedForAttachingAtATerminalWithRouteUnitLoads()
        {
            // An unknown code is not found, but is still offered for attaching.
            var r = Suggest(7338, "99999999997");
            Assert.False(r.found);
            Assert.True(r.forPkgOrUnknown);
        }

        [Fact]
        public void ATerminalWithoutUnitLoadSettingsSuggestsNothing()
        {
            // Terminal 7500 is expected to have no unit-load settings, so every flag is false.
            Assert.Equal((false, false, false, false, false), Suggest(7500, "64146000002"));
        }

        [Fact]
        public void AUnitLoadCodeIsOnlyLookedUp()
        {
            // A unit-load code is only looked up: found is true and no suggestion is made.
            var r = Suggest(7338, "LPKY00000001");
            Assert.Equal((false, false, true, false, false), r);
        }
        [Fact]
        public void ALabelBarcodeReadsBackAsTheUnitLoadCode()
        {
            // The label is generated as a 400 by 100 bitmap.
            var bitmap = BarcodeGenerator.GenerateBarcode("LPKY00000003", 400, 100);
            var rgb = new byte[bitmap.Width * bitmap.Height * 3];
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // The lowest byte of each pixel is copied into all three RGB bytes, giving a
                    // gray image that ZXing reads as RGB24.
                    byte v = (byte)(bitmap.GetPixel(x, y) & 0xff);
                    int i = (y * bitmap.Width + x) * 3;
                    rgb[i] = rgb[i + 1] = rgb[i + 2] = v;
                }
            }
            var source = new ZXing.RGBLuminanceSource(rgb, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.RGB24);
            // MultiFormatReader tries the formats itself, so the check confirms both the text and
            // that the label is CODE_128.
            var result = new ZXing.MultiFormatReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(source)));
            Assert.Equal("LPKY00000003", result.Text);
            Assert.Equal(ZXing.BarcodeFormat.CODE_128, result.BarcodeFormat);
        }
    }
}
