/*
 * Drives the app through the shell's text commands, then checks what the backend state recorded:
 * sent exceptions, parcel statuses, sent visits and uploaded files. ExceptionJobTests restarts to
 * the login screen for every test and works through the DriverRoute helper's codes, route and
 * driver. Reads of the backend state are made under a lock on the state object. SentException
 * polls that state, because a send can land after the tapping command returns.
 * ExceptionContextTests checks which exception codes Utils.GetExceptions offers for combinations
 * of context flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using static CalvaTo.Managers.EnumManager;
using static CalvaTo.Managers.IExceptionDataUser;

namespace CalvaTo.Tests
{
    /// <summary>
    /// Visit and parcel exceptions, free delivery and pick-up with exceptions, free exceptions,
    /// from the login screen.
    /// </summary>
    [Collection("host")]
    public class ExceptionJobTests
    {
        private readonly HostFixture host;
        private readonly DriverRoute r;

        public ExceptionJobTests(HostFixture host)
        {
            this.host = host;
            // Each test starts again from the login screen.
            host.Shell.Restart();
            r = new DriverRoute(host);
        }

        /// <summary>
        /// Polls up to 30 times for the most recent exception with this driver and code. Each look
        /// is made under the state lock. A copy is returned so the caller can read it outside the
        /// lock. Between looks the app is advanced with "wait 1" and the thread sleeps 100 ms.
        /// Returns null after 30 misses.
        /// </summary>
        private JsonObject SentException(string code)
        {
            for (int i = 0; i < 30; i++)
            {
                lock (host.State)
                {
                    var e = host.State.SentExceptions.LastOrDefault(x => (string)x["user"] == r.Driver && (string)x["code"] == code);
                    if (e != null)
                    {
                        return (JsonObject)e.DeepClone();
                    }
                }
                r.Do("wait 1");
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void FreeExceptionIsSentWithCodesAndTerminal()
        {
            r.Start();
            r.Do("tap buttonFreeException");
            r.Do("wait 1");
            r.Do("type editTextBarcode " + r.Codes["A1"] + ", " + r.Codes["A2"]);
            r.Do("select spinnerExceptions 3");
            // The terminal spinner still shows its placeholder, so finishing is refused with a
            // dialog.
            Assert.Contains("spinnerTerminals Spinner \"Valitse terminaali\"", r.Screen());
            Assert.Contains("dialog: Valitse terminaali.", r.Do("tap buttonDoneLoading"));
            r.Do("tap \"OK\"");
            // After the dialog closes, the test waits until the button can be tapped again.
            r.WaitEnabled("buttonDoneLoading");
            r.Do("select spinnerTerminals 1");
            // The output of the tap and the wait is joined, so a toast or dialog that appears
            // during either one is caught.
            var output = r.Do("tap buttonDoneLoading") + r.Do("wait 2");
            Assert.Contains("toast: Tiedot lähetettiin", output);
            Assert.Contains("dialog: Siirrä lähetys oikean terminaalin lähtevään kuormaan.", output);
            var sent = SentException("E05");
            // Terminal 1 in the spinner is sent as place 7338.
            Assert.Equal(7338, (int)sent["terminalPlaceId"]);
            Assert.Equal(new[] { r.Codes["A1"], r.Codes["A2"] }, sent["barcodes"].AsArray().Select(b => (string)b));
            Assert.Equal(r.Route.Ident, (string)sent["routeIdent"]);
        }

        [Fact]
        public void FreeExceptionIsSignedForItsCodes()
        {
            r.Start();
            r.Do("tap buttonFreeException");
            r.Do("wait 1");
            r.Do("type editTextBarcode " + r.Codes["A1"]);
            r.Do("select spinnerExceptions 2");
            // Exception type 2 needs a signature before it can be sent, and OK opens the signature
            // screen.
            Assert.Contains("dialog: Tarvitaan allekirjoitus.", r.Do("tap buttonDoneLoading"));
            Assert.Contains("activity: SignatureActivity", r.Do("tap \"OK\""));
            r.Do("draw signature 10,10 60,40 120,15 200,60");
            r.Do("type sgt_ClarificationRow Veli Vastaanottaja");
            r.Do("tap btnOk");
            r.Do("wait 2");
            r.WaitEnabled("buttonDoneLoading");
            Assert.Contains("toast: Tiedot lähetettiin", r.Do("tap buttonDoneLoading") + r.Do("wait 2"));
            var sent = SentException("E04");
            var sig = sent["signatures"].AsArray().Single();
            Assert.Equal(r.Codes["A1"], (string)sig["packageIdent"]);
            Assert.Equal("Veli Vastaanottaja", (string)sig["signerName"]);
            // The base64 field is checked for the expected leading characters of the encoded
            // image.
            Assert.StartsWith("iVBOR", (string)sig["signature"]["base64"]);
        }

        [Fact]
        public void ACodeTakenOffTheSignatureListIsNotSigned()
        {
            r.Start();
            r.Do("tap buttonFreeException");
            r.Do("wait 1");
            r.Do("type editTextBarcode " + r.Codes["A1"] + ", " + r.Codes["A2"]);
            r.Do("select spinnerExceptions 2");
            r.Do("tap buttonDoneLoading");
            r.Do("tap \"OK\"");
            // Both codes are listed for signing at first.
            Assert.Contains("Kuitatut: 2, Poikkeamat: 1", r.Screen());
            r.Do("menu menuStats");
            // Removing row 1 (A2) from the stats list and confirming drops the signed count to 1.
            r.Do("tap recyclerView#1/textViewX");
            r.Do("tap \"Kyllä\"");
            r.Do("tap buttonDone");
            Assert.Contains("Kuitatut: 1, Poikkeamat: 1", r.Screen());
            r.Do("draw signature 10,10 60,40 120,15 200,60");
            r.Do("type sgt_ClarificationRow Veli Vastaanottaja");
            r.Do("tap btnOk");
            r.Do("wait 2");
            r.WaitEnabled("buttonDoneLoading");
            r.Do("tap buttonDoneLoading");
            r.Do("wait 2");
            var sent = SentException("E04");
            // Only A1 is sent and signed; A2 no longer appears in either list.
            Assert.Equal(new[] { r.Codes["A1"] }, sent["barcodes"].AsArray().Select(b => (string)b));
            Assert.Equal(new[] { r.Codes["A1"] }, sent["signatures"].AsArray().Select(s => (string)s["packageIdent"]));
        }

        [Fact]
        public void IncompleteFreeExceptionIsRefused()
        {
            r.Start();
            r.Do("tap buttonFreeException");
            r.Do("wait 1");
            // Three refusals follow in turn: no code, then no exception type, then a code that
            // does not pass the check.
            Assert.Contains("dialog: Syötä kollikoodi.", r.Do("tap buttonDoneLoading"));
            r.Do("tap \"OK\"");
            r.WaitEnabled("buttonDoneLoading");
            r.Do("type editTextBarcode " + r.Codes["A1"]);
            Assert.Contains("dialog: Valitse poikkeama.", r.Do("tap buttonDoneLoading"));
            r.Do("tap \"OK\"");
            r.WaitEnabled("buttonDoneLoading");
            r.Do("type editTextBarcode 123");
            r.Do("select spinnerExceptions 1");
            Assert.Contains("dialog: Kollikoodi \"123\" on virheellinen.", r.Do("tap buttonDoneLoading"));
            lock (host.State)
            {
                // None of the three attempts reached the backend for this driver.
                Assert.DoesNotContain(host.State.SentExceptions, x => (string)x["user"] == r.Driver);
            }
        }

        [Fact]
        public void FailedDeliveryIsSentWithReasonAndNextDate()
        {
            r.Start();
            r.LoadAtTerminal();
            r.OpenVisit("ASIAKAS YKSI");
            r.Do("tap \"Toimitus ei onnistu\"");
            r.Do("wait 1");
            // The reason needs a photo: the camera opens for it.
            Assert.Contains("android.media.action.IMAGE_CAPTURE", r.Do("select spExceptions 2"));
            Assert.Contains("toast: Kuva lisätty", r.Do("photo " + Photo()) + r.Do("wait 1"));
            r.Do("tap etNextDeliveryPicker");
            // The picker takes the date as yyyy-MM-dd, the field shows dd.MM.yyyy, and the sent
            // exception carries yyyy-MM-dd again.
            var next = DateTime.Now.AddDays(2);
            r.Do("pick " + next.ToString("yyyy-MM-dd"));
            Assert.Contains("etNextDeliveryPicker EditText \"" + next.ToString("dd.MM.yyyy") + "\"", r.Screen());
            r.Do("type etExceptAdditionalInfo Ei ketään kotona");
            r.Do("swipe viewpager left");
            Assert.Contains("Seuraava toimitusyritys: " + next.ToString("dd.MM.yyyy"), r.Screen());
            r.WaitEnabled("btnReady");
            Assert.Contains("Aloitetaanko purku kohteessa ASIAKAS YKSI", r.Do("tap btnReady"));
            r.Do("tap \"Kyllä\"");
            var visit = r.SentVisit(2);
            Assert.NotNull(visit);
            // The visit-level exception is the one without a packageIdent.
            var ex = visit["exceptions"].AsArray().Single(e => (string)e["packageIdent"] == null);
            Assert.Equal("2030", (string)ex["code"]);
            Assert.Equal(next.ToString("yyyy-MM-dd"), (string)ex["nextAttemptDate"]);
            Assert.Equal("Ei ketään kotona", (string)ex["info"]);
            var uri = (string)ex["images"].AsArray().Single()["imageUri"];
            lock (host.State)
            {
                // The image counts as uploaded when its URI is a key of the backend's files.
                Assert.True(host.State.Files.ContainsKey(uri));
            }
        }

        [Fact]
        public void ParcelExceptionWithPhotoIsSentWithTheStop()
        {
            r.Start();
            r.LoadAtTerminal();
            r.OpenVisit("ASIAKAS YKSI");
            r.Do("tap \"Toimitus onnistuu\"");
            r.Do("tap toScanParticularFragment");
            r.Scan("A1");
            // Ends the scanning, as ScanAndFetch does.
            r.Do("tap btnBrarolixKorvaa");
            r.Do("swipe viewpager left");
            // The row is found by A2's code, because the list's order is not fixed here.
            r.Do($"tap recyclerViewPackages#{r.RowIndex("recyclerViewPackages", r.Codes["A2"])}/ItemTxt");
            Assert.Contains("packageInfoTitle TextView \"" + r.Codes["A2"] + "\"", r.Screen());
            r.Do("select spinnerExceptions 1");
            r.Do("type textViewDetails Kulma murtunut");
            Assert.Contains("dialog: Ota valokuva kollista.", r.Do("tap buttonDoneLoading"));
            Assert.Contains("intent: android.media.action.IMAGE_CAPTURE", r.Do("tap \"OK\""));
            Assert.Contains("toast: Kuva lisätty", r.Do("photo " + Photo()));
            r.WaitEnabled("buttonDoneLoading");
            // The exception is only saved locally at this point; it is sent with the stop.
            Assert.Contains("toast: Poikkeama tallennettu", r.Do("tap buttonDoneLoading") + r.Do("wait 1"));
            r.Do("tap buttonExcepReady");
            r.Do("tap \"Jätetty sovittuun paikkaan\"");
            r.Do("tap \"Ulko-ovelle\"");
            r.Do("swipe viewpager left");
            Assert.Contains("Poikkeamia: 1", r.Screen());
            r.Do("tap btnReady");
            r.Do("tap \"Kyllä\"");
            var visit = r.SentVisit(2);
            Assert.NotNull(visit);
            Assert.Equal("LEFT", (string)visit["deliveryMethodIdent"]);
            Assert.Equal("DOOR", (string)visit["deliveryPlacementIdent"]);
            var ex = visit["exceptions"].AsArray().Single();
            Assert.Equal(r.Codes["A2"], (string)ex["packageIdent"]);
            Assert.Equal("E02", (string)ex["code"]);
            var uri = (string)ex["images"][0]["imageUri"];
            lock (host.State)
            {
                Assert.Equal("image/jpeg", (string)host.State.Files[uri]["contentType"]);
            }
        }

        /// <summary>
        /// ToList runs the query inside the lock, so the caller gets a snapshot.
        /// </summary>
        private List<global::Backend.StatusEvent> Statuses(string name)
        {
            lock (host.State)
            {
                return host.State.Statuses.Where(st => st.Ident == r.Codes[name] && st.User == r.Driver).ToList();
            }
        }

        /// <summary>
        /// Scans the parcels in a free wizard, ends the scanning and fetches their info.
        /// </summary>
        private void ScanAndFetch(params string[] names)
        {
            r.Scan(names);
            r.Do("tap btnBrarolixKorvaa");
            // Row 0's button fetches the info of the scanned codes.
            r.Do("tap mRecyclerView#0/reportUnknownPkgBtn");
            r.Do("wait 2");
        }

        /// <summary>
        /// Adds an exception of the first type offered (a damaged parcel) with a text and a photo
        /// for the scanned code picked from the list.
        /// </summary>
        private void AddDamageException(int row)
        {
            r.Do("tap btn2");
            r.Do("wait 1");
            r.Do("tap buttonSelectBarcodes");
            // The row chooses which scanned code gets the exception.
            r.Do($"tap recyclerView#{row}/itemTxt");
            r.Do("tap ready");
            r.Do("select spinnerExceptions 1");
            r.Do("type editTextAdditionalInfo Pahvi revennyt");
            Assert.Contains("dialog: Ota valokuva kollista.", r.Do("tap buttonDoneLoading"));
            r.Do("tap \"OK\"");
            r.Do("photo " + Photo());
            r.WaitEnabled("buttonDoneLoading");
            r.Do("tap buttonDoneLoading");
            r.Do("wait 1");
            Assert.Contains("textViewStartDate TextView \"Lähetys vaurioitunut\"", r.Screen());
        }

        [Fact]
        public void FreeDeliveryIsSentWithAnException()
        {
            // Adds a U1 code to the helper's table before the start, so Scan can use it.
            r.Codes["U1"] = "6419" + r.Id0;
            r.Start();
            r.Do("tap buttonFreeDelivery");
            r.Do("wait 1");
            Assert.Contains("title TextView \"Vapaa toimitus (1/5)\"", r.Screen());
            r.Do("tap toScanParticularFragment");
            ScanAndFetch("A1", "A2", "U1");
            // The third row (U1) is reported with a photo and a text; the screen then shows one
            // report.
            r.Do("tap mRecyclerView#2/reportUnknownPkgBtn");
            r.Do("tap \"Kuvan ottoon\"");
            r.Do("photo " + Photo());
            r.Do("type etReportInfo Ei tilausta");
            r.Do("tap btnReport");
            r.Do("wait 2");
            Assert.Contains("(ilm: 1)", r.Screen());
            // The reported parcel's code shows what the backend told of it.
            Assert.Contains("Kollin tiedot", r.Do("tap mRecyclerView#2/itemTxt") + r.Screen());
            r.Do("back");
            r.Do("swipe viewpager left");
            // Row 1 is A2, which is the only code the sent exception carries.
            AddDamageException(1);
            r.Do("tap \"Seuraava\"");
            r.Do("tap \"Jätetty sovittuun paikkaan\"");
            r.Do("tap \"Pihalle\"");
            r.Do("swipe viewpager left");
            Assert.Contains("Kollit (tilaus löytyy): 2\\n\\nKollit (ilman tilausta): 1\\n\\nPoikkeamia: 1", r.Screen());
            Assert.Contains("dialog: Tiedot lähetettiin.", r.Do("tap buttonReady") + r.Do("wait 2"));
            var sent = SentException("E02");
            Assert.Equal(new[] { r.Codes["A2"] }, sent["barcodes"].AsArray().Select(b => (string)b));
            Assert.Single(sent["images"].AsArray());
            // Each of the three codes gets exactly one status, with the same delivery method and
            // placement.
            foreach (var name in new[] { "A1", "A2", "U1" })
            {
                var status = Statuses(name).Single();
                Assert.Equal(392, status.Status);
                Assert.Equal("LEFT", status.DeliveryMethodIdent);
                Assert.Equal("YARD", status.DeliveryPlacementIdent);
            }
            // U1's status also carries the report's one image and its text.
            Assert.Equal((1, "Ei tilausta"), (Statuses("U1")[0].ImageCount, Statuses("U1")[0].ImageText));
        }

        [Fact]
        public void FreeDeliveryHandedOverIsSignedForItsScannedParcels()
        {
            r.Start();
            r.Do("tap buttonFreeDelivery");
            r.Do("wait 1");
            r.Do("tap toScanParticularFragment");
            ScanAndFetch("A1", "A2");
            r.Do("swipe viewpager left");
            r.Do("tap \"Seuraava\"");
            // Choosing a handover opens the signature screen, which counts both scanned parcels.
            Assert.Contains("activity: SignatureActivity", r.Do("tap \"Luovutettu vastaanottajalle\""));
            Assert.Contains("Kuitatut: 2", r.Screen());
            r.Do("draw signature 10,10 60,40 120,15 200,60");
            r.Do("type sgt_ClarificationRow Maija Vastaanottaja");
            r.Do("tap btnOk");
            r.Do("wait 2");
            r.Do("swipe viewpager left");
            Assert.Contains("dialog: Tiedot lähetettiin.", r.Do("tap buttonReady") + r.Do("wait 2"));
            foreach (var name in new[] { "A1", "A2" })
            {
                var status = Statuses(name).Single();
                // Both parcels share the one signature and the signer's name.
                Assert.Equal(("HAND", "Maija Vastaanottaja", true), (status.DeliveryMethodIdent, status.SignerName, status.HasSignature));
            }
        }

        [Fact]
        public void FreeExceptionTakesTheScannedCodesWithTheirPhotos()
        {
            r.Start();
            r.Do("tap buttonFreeException");
            r.Do("wait 1");
            r.Do("select spinnerExceptions 1");
            r.Do("tap buttonStartScanning");
            // Each scan is confirmed, then OK opens the camera and a photo is taken, so two images
            // are sent.
            foreach (var name in new[] { "A1", "A2" })
            {
                r.Scan(name);
                r.Do("tap \"Kyllä\"");
                r.Do("tap \"OK\"");
                r.Do("photo " + Photo());
            }
            r.Do("tap btnBrarolixKorvaa");
            r.Do("type editTextAdditionalInfo Pahvi revennyt");
            Assert.Contains("toast: Tiedot lähetettiin", r.Do("tap buttonDoneLoading") + r.Do("wait 2"));
            var sent = SentException("E02");
            Assert.Equal(new[] { r.Codes["A1"], r.Codes["A2"] }, sent["barcodes"].AsArray().Select(b => (string)b));
            Assert.Equal(2, sent["images"].AsArray().Count);
        }

        [Fact]
        public void FreePickUpIsSentWithAnException()
        {
            r.Start();
            // The prompt may come with the tap, during the wait, or only on the screen, so all
            // three outputs are joined.
            Assert.Contains("Lue kollilappu", r.Do("tap buttonFreePickup") + r.Do("wait 1") + r.Screen());
            ScanAndFetch("P1", "P2");
            r.Do("swipe viewpager left");
            // Row 0 is P1, the only code the exception carries.
            AddDamageException(0);
            r.Do("tap \"Seuraava\"");
            Assert.Contains("Poikkeamia: 1", r.Screen());
            Assert.Contains("dialog: Tiedot lähetettiin.", r.Do("tap buttonReady") + r.Do("wait 2"));
            var sent = SentException("E02");
            Assert.Equal(new[] { r.Codes["P1"] }, sent["barcodes"].AsArray().Select(b => (string)b));
            // Both picked parcels get status 596, including the one without an exception.
            Assert.Equal(596, Statuses("P1").Single().Status);
            Assert.Equal(596, Statuses("P2").Single().Status);
        }

        /// <summary>
        /// Writes a blank 40×30 PNG to the device's data directory and returns its path. Each call
        /// overwrites the same file.
        /// </summary>
        internal static string Photo()
        {
            var file = System.IO.Path.Combine(Android.StandIn.Device.DataDir, "kollikuva.png");
            using (var f = System.IO.File.Create(file))
            {
                Android.Graphics.Bitmap.CreateBitmap(40, 30, Android.Graphics.Bitmap.Config.Argb8888).Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, f);
            }
            return file;
        }
    }
    /// <summary>
    /// Which exception types a screen offers: a type fits when it is meant for every part of the
    /// screen's context (a failed drop visit, a parcel at a pick-up...), read from the backend's
    /// configuration after the "0000" entry that means no exception.
    /// </summary>
    [Collection("host")]
    public class ExceptionContextTests
    {
        public ExceptionContextTests(HostFixture host)
        {
            // Logs in a fresh driver before the exception types are queried.
            host.Login(host.NewDriver("ctx"));
        }

        private static IEnumerable<string> Offered(ExceptionContext context) =>
            Utils.GetExceptions(context).Select(t => t.Code);

        [Fact]
        public void EachContextOffersTheTypesMeantForAllItsParts()
        {
            // The flags are combined with bitwise OR. "0000" comes first in every list.
            Assert.Equal(new[] { "0000", "E01", "2030" }, Offered(ExceptionContext.FOR_ROUTE_VISIT | ExceptionContext.FOR_DROP));
            Assert.Equal(new[] { "0000", "E02" }, Offered(ExceptionContext.FOR_PARCEL | ExceptionContext.FOR_PICK));
            Assert.Equal(new[] { "0000", "E02", "E04", "E06", "2009" }, Offered(ExceptionContext.FOR_PARCEL | ExceptionContext.FOR_DROP));
            // With NONE, nine types are offered.
            Assert.Equal(9, Offered(ExceptionContext.NONE).Count());
        }
    }
}
