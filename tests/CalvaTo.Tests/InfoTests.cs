/*
 * Tests parcel info editing, the error report mail and the app update offer by driving the shell
 * as a driver of the test's own. The parcel test puts a parcel and a two-visit route into the
 * backend's state under its lock. It then starts the route, scans the parcel at the terminal
 * visit, edits its info and checks both the backend's parcel object and what the app shows
 * afterwards. The error report test reads the mail intent the app sends. The update test publishes
 * a newer version and restores the older one in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Android.Graphics;
using Android.StandIn;
using Backend;
using Xunit;

namespace CalvaTo.Tests
{
    using Route = global::Backend.Route;

    /// <summary>
    /// Parcel info and its edit, the error report and the app update, each from the login screen.
    /// </summary>
    [Collection("host")]
    public class InfoTests
    {
        private readonly HostFixture host;
        private readonly string driver;

        public InfoTests(HostFixture host)
        {
            this.host = host;
            // Each test gets a new driver, which also restarts the host at the login screen with
            // the network on.
            driver = host.NewDriver("info");
        }

        private string Login() => host.Login(driver);

        private int RowIndex(string list, string text) => host.RowIndex(list, text);

        [Fact]
        public void ScannedParcelsInfoIsEditedAndShownAgainChanged()
        {
            // Takes the last digits of the current tick count, so each run scans a code of its
            // own.
            var code = "6419" + DateTime.Now.Ticks.ToString().Substring(11);
            var parcel = new Parcel
            {
                Ident = code, TrackingNumber = "JJFI" + code, CargoName = "NEX", CustomerName = "Info Oy", DeliveryPlaceId = 7338,
                DestinationTerminalId = 7338, PackageType = "10", Kg = 2.5f, Length = 0.5f, Width = 0.4f, Height = 0.25f
            };
            // A terminal visit uses place 7338, the parcel's delivery place; the other visit is a
            // customer place.
            JsonObject Visit(int id, string place, bool terminal) => new JsonObject
            {
                ["visitId"] = id, ["placeId"] = terminal ? 7338 : 30001, ["placeName"] = place, ["isTerminal"] = terminal,
                ["planArriveDT"] = "2023-11-06T10:30:00", ["planDepartDT"] = "2023-11-06T10:45:00", ["address"] = "ESIMERKKITIE 1",
                ["postalCode"] = "30300", ["town"] = "FORSSA", ["info"] = ""
            };
            var route = new Route
            {
                Ident = "I" + Guid.NewGuid().ToString("N").Substring(0, 9), Name = "Info-reitti", PlanStartDT = "2023-11-06T10:00:00", Driver = driver,
                Visits = new List<JsonObject> { Visit(91001, "INFONOUTO", false), Visit(91002, "INFOTERMINAALI", true) },
                VisitPairs = new List<VisitPair> { new VisitPair { PickVisitId = 91001, DropVisitId = 91002, Parcels = new List<string> { code } } }
            };
            // Gives the pick visit a departed event.
            route.Visits[0]["departed"] = new JsonObject { ["dt"] = "2023-11-06T10:40:00" };
            // The backend reads this state from its own threads, so additions are made under its
            // lock.
            lock (host.State)
            {
                host.State.Parcels.Add(parcel);
                host.State.Routes.Add(route);
            }
            Login();
            // The route is found by name, because routes from earlier tests may be listed too.
            host.Shell.Do($"tap routes_recyclerview#{RowIndex("routes_recyclerview", "Info-reitti")}");
            host.Shell.Do("tap buttonSelectedRouteStart");
            host.Shell.Do("tap \"Aloita\"");
            host.Shell.Do($"tap selected_route_recyclerview#{RowIndex("selected_route_recyclerview", "INFOTERMINAALI")}/ListItemActionButton");
            host.Shell.Do("tap buttonScan");
            Assert.Contains("toast: NEX", host.Shell.Do("scan " + code));
            host.Shell.Do("tap btnBrarolixKorvaa");

            host.Shell.Do("tap unloadList#0/info_iv");
            var info = host.Shell.Do("screen");
            Assert.Contains("textViewTitle TextView \"Kollin tiedot\"", info);
            Assert.Contains("\"JJFI" + code + "\"", info);
            host.Shell.Do("tap imgbtnEdit");
            // Fields are targeted by their current text. Dimensions show in centimetres, so 0.5 m
            // appears as "50", and typing 45 stores 0.45.
            host.Shell.Do("type \"2.5\" 3.5");
            host.Shell.Do("type \"50\" 45");
            host.Shell.Do("type \"40\" 35");
            host.Shell.Do("type \"25\" 20");
            host.Shell.Do("tap \"PAKETTI\"");
            // Switching from PAKETTI to LAVA changes the package type from "10" to "11".
            host.Shell.Do("tap \"LAVA\"");
            Assert.Contains("dialog: Tallennetaanko muutokset", host.Shell.Do("tap \"Valmis\""));
            Assert.Contains("toast: Tiedot tallennettu palvelimelle", host.Shell.Do("tap \"Kyllä\""));
            lock (host.State)
            {
                // The backend changed the same Parcel object that was added above.
                Assert.Equal((3.5f, 0.45f, 0.35f, 0.2f, "11"), (parcel.Kg, parcel.Length, parcel.Width, parcel.Height, parcel.PackageType));
            }

            host.Shell.Do("tap \"Lopeta\"");
            host.Shell.Do("tap unloadList#0/info_iv");
            // The parcel section's heading has the dialog title's text, which a quoted target
            // finds first, so the heading is tapped here directly.
            Device.RunAndSettle(() => Screen.Roots().SelectMany(Screen.Visible).OfType<Android.Widget.TextView>()
                .Last(t => t.Text == "Kollin tiedot" && t.Id == 0).PerformClick());
            var section = host.Shell.Do("screen");
            // Keeps only the last dialog section of the screen dump, which is the one the heading
            // tap opened.
            section = section.Substring(section.LastIndexOf("== dialog"));
            foreach (var value in new[] { "\"Paino\"", "\"3.5\"", "\"45\"", "\"35\"", "\"20\"", "\"LAVA\"" })
            {
                Assert.Contains(value, section);
            }
            host.Shell.Do("tap \"Paluu\"");
            host.Shell.Do("tap imgbtnEdit");
            var edit = host.Shell.Do("screen");
            // The edit form opens with the saved values.
            foreach (var value in new[] { "3.5", "45", "35", "20", "LAVA" })
            {
                Assert.Contains($"EditText \"{value}\"", edit);
            }
        }

        [Fact]
        public void ErrorReportWithAPhotoIsSentWithTheDaysLog()
        {
            var image = System.IO.Path.Combine(Device.DataDir, "virhe.png");
            using (var f = File.Create(image))
            {
                Bitmap.CreateBitmap(40, 30, Bitmap.Config.Argb8888).Compress(Bitmap.CompressFormat.Png, 100, f);
            }
            Login();
            Assert.Contains("txtViewTitle TextView \"Virheraportti\"", host.Shell.Do("menu errorreports") + host.Shell.Do("screen"));
            host.Shell.Do("type txtv_funktio Purku");
            host.Shell.Do("type txtv_kuvaus Sovellus jumittui");
            Assert.Contains("intent: android.intent.action.GET_CONTENT type=image/*", host.Shell.Do("tap btn_add_file"));
            host.Shell.Do("photo " + image);
            // Exactly one line of the output must be the multi-attachment send intent.
            var mail = host.Shell.Do("tap btn_svaa").Split('\n').Single(l => l.StartsWith("intent: android.intent.action.SEND_MULTIPLE"));
            Assert.Contains("to=rahtituki@vendor.example", mail);
            Assert.Contains("body=\"", mail);
            Assert.Contains("Purku", mail);
            // The attached log is named after today's date.
            Assert.Contains("/Documents/Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", mail);
            // The picked image is attached by a content URI built from its path.
            Assert.Contains("content://media" + image, mail);
        }

        [Fact]
        public void UpdateIsOfferedOnlyWhenTheBackendsVersionIsNewer()
        {
            // Before a newer version is published, login offers no update.
            Assert.DoesNotContain("Päivitetäänkö", Login() + host.Shell.Do("screen"));

            lock (host.State)
            {
                AppUpdate.Publish(host.State, "1.0.1.0");
            }
            try
            {
                host.Shell.Restart();
                Login();
                Assert.Contains("textview_app_update_msg TextView \"Uusi versio on saatavilla. Päivitetäänkö?\"", host.Shell.Do("screen"));
                var output = host.Shell.Do("tap button_app_update_yes");
                var install = output.Split('\n').Single(l => l.StartsWith("intent: android.intent.action.INSTALL_PACKAGE"));
                Assert.EndsWith("/calvato-1.0.1.0.apk type=application/vnd.android.package-archive", install);
                // The APK path is the text after ".fileprovider" up to the first space.
                var apk = install.Substring(install.IndexOf(".fileprovider") + ".fileprovider".Length).Split(' ')[0];
                using (var zip = ZipFile.OpenRead(apk))
                {
                    // The installed package's manifest must carry the published version.
                    Assert.Contains("versionName=\"1.0.1.0\"", new StreamReader(zip.GetEntry("AndroidManifest.xml").Open()).ReadToEnd());
                }
            }
            finally
            {
                lock (host.State)
                {
                    AppUpdate.Publish(host.State, "1.0.0.0");
                }
            }
        }
    }
}
