/*
 * Runs the app end to end through shell commands such as type, tap, menu, scan, camera, photo,
 * draw and screen. Results are checked on the screen text and on the status events the backend
 * stub records in host.State.Statuses. Each flow test counts those events first, so it looks only
 * at events added after that count. The filter tests build ScanningManager.BarcodeFilter directly
 * and feed it (code, type) reads. Device.IsZebra and the static HwScannerManager are shared by
 * every test in the collection, so the camera test puts both back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.StandIn;
using SkiaSharp;
using Xunit;

namespace CalvaTo.Tests
{
    /// <summary>
    /// Free scanning and scanning with the hardware scanner and the camera, from the login; then
    /// the rules of the filter every read code goes through.
    /// </summary>
    [Collection("host")]
    public class ScanningTests
    {
        private readonly HostFixture host;

        public ScanningTests(HostFixture host)
        {
            this.host = host;
            host.Shell.Restart();
        }

        private void LogIn()
        {
            host.Shell.Do("type login_username kuski1");
            host.Shell.Do("type login_password kuski1pw");
            host.Shell.Do("tap login_button");
        }

        /// <summary>
        /// The app waits real time here and there (the 500 ms a read gathers more codes), so the
        /// screen is read again until the text shows.
        /// </summary>
        private string WaitFor(string text, string seen = "")
        {
            // Some commands return the awaited text in their own output, such as a toast. Passing
            // that output as seen skips reading the screen.
            if (seen.Contains(text))
            {
                return seen;
            }
            string screen = "";
            // 100 reads with 100 ms between them give the text about ten seconds to show.
            for (int i = 0; i < 100; i++)
            {
                screen = host.Shell.Do("screen");
                if (screen.Contains(text))
                {
                    return screen;
                }
                Thread.Sleep(100);
            }
            // The last screen read goes into the message so a failure shows what was there
            // instead.
            throw new Exception($"\"{text}\" did not show:\n{screen}");
        }

        /// <summary>
        /// Polls until at least count + expected events exist or about ten seconds pass. It then
        /// returns everything after the first count events, which may be more or fewer than
        /// expected. The callers' assertions catch either case.
        /// </summary>
        private List<Backend.StatusEvent> StatusesAfter(int count, int expected)
        {
            for (int i = 0; i < 100 && host.State.Statuses.Count < count + expected; i++)
            {
                Thread.Sleep(100);
            }
            return host.State.Statuses.Skip(count).ToList();
        }

        /// <summary>A PNG of a Code 128 label as a camera would see it.</summary>
        private static string Label(string code)
        {
            // ZXing draws the code as raw pixel data, 600 by 200 with a 10-pixel margin.
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.CODE_128, Options = { Width = 600, Height = 200, Margin = 10 } };
            var pixels = writer.Write(code);
            // A new Guid per label keeps files from several labels in one test from overwriting
            // each other.
            var file = Path.Combine(Path.GetTempPath(), "calvato-label-" + Guid.NewGuid().ToString("N") + ".png");
            // The bitmap uses four bytes per pixel, matching the pixel array ZXing returns. The
            // copy below fills it byte for byte.
            using (var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
                File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            return file;
        }

        [Fact]
        public void FreeScanningDeliversKnownAndReportedCodesWithASignature()
        {
            int before = host.State.Statuses.Count;
            LogIn();
            host.Shell.Do("menu \"Vapaa luenta\"");
            Assert.Contains("txtTitle TextView \"Lue kollin koodi\"", host.Shell.Do("screen"));

            // Two codes are read within the gathering window, so they come up together in one
            // question.
            host.Shell.Do("scan 64144393702");
            host.Shell.Do("scan 64199999901");
            // A code with a comma is refused at once with a toast naming the character, and it
            // never joins the list.
            Assert.Contains("toast: Viivakoodissa on kiellettyjä merkkejä: ,", host.Shell.Do("scan 64144,393701"));
            // The list shows the later read first: 64199999901, then 64144393702.
            Assert.Contains("Luetut viivakoodit:\\n\\n64199999901, 64144393702.", WaitFor("Merkitäänkö lähetykset toimitetuiksi?"));
            host.Shell.Do("tap \"Kyllä\"");

            // Only 64199999901 is unknown to the backend, so only it is offered for reporting.
            Assert.Contains("ilmoita tuntematon kolli  : 64199999901", WaitFor("Tuntematon viivakoodi"));
            host.Shell.Do("tap \"Ilmoita tuntematon kolli\"");
            host.Shell.Do("tap \"Kuvan ottoon\"");
            // The photo command hands the camera this PNG as the picture taken.
            Assert.Contains("camera: photo written", host.Shell.Do("photo " + Label("KUVA")));
            WaitFor("txtReportBarcode TextView \"Tuntematon kolli: 64199999901\"");
            host.Shell.Do("type etReportInfo Kolli ilman tilausta");
            host.Shell.Do("tap btnReport");

            host.Shell.Do("tap btnBrarolixKorvaa");
            Assert.Contains("64199999901, 64144393702", WaitFor("Allekirjoituksen otto"));
            Assert.Contains("activity: SignatureActivity", host.Shell.Do("tap \"Ota allekirjoitus\""));
            host.Shell.Do("draw signature 10,10 100,80 200,20");
            host.Shell.Do("type sgt_ClarificationRow Maija Meikäläinen");
            host.Shell.Do("tap btnOk");

            // Both delivered codes must be stored; the refused comma code adds nothing.
            var stored = StatusesAfter(before, 2);
            // The codes are sorted first because the order in which they are stored is not
            // checked.
            Assert.Equal(new[] { "64144393702", "64199999901" }, stored.Select(s => s.Ident).OrderBy(s => s));
            Assert.All(stored, s =>
            {
                Assert.Equal(392, s.Status);
                Assert.True(s.FreeScan);
                Assert.Equal("Maija Meikäläinen", s.SignerName);
                Assert.True(s.HasSignature);
            });
            // Only the reported unknown parcel carries the photo taken during the report.
            Assert.Equal(1, stored.Single(s => s.Ident == "64199999901").ImageCount);
            Assert.Contains("routes_recyclerview", WaitFor("Forssa jakelu"));
        }

        [Fact]
        public void CameraScanningOnAPhoneMarksAReturnPickup()
        {
            // A plain phone: no EMDK, so the app scans with the camera. The scanner manager of an
            // earlier app process on a Zebra is forgotten, and set up again at the next login.
            var manager = typeof(ScanningManager).GetProperty(nameof(ScanningManager.HwScannerManager));
            // Set before login so the app chooses camera scanning. The scanner manager is cleared
            // through reflection because it is a static property.
            Device.IsZebra = false;
            manager.SetValue(null, null);
            try
            {
                int before = host.State.Statuses.Count;
                LogIn();
                // On this device the login must not create a hardware scanner manager.
                Assert.Null(ScanningManager.HwScannerManager);
                host.Shell.Do("menu Palautusnouto");
                Assert.Contains("textureView AutoFitTextureView", WaitFor("btnCancel Button \"Peruuta\""));

                host.Shell.Do("camera " + Label("64144393702"));
                Assert.Contains("Luetut viivakoodit:\\n\\n64144393702.", WaitFor("Merkitäänkö lähetykset noudetuksi?"));
                host.Shell.Do("tap \"Kyllä\"");
                WaitFor("txtTitle TextView \"Lue kollilappu\"");
                // The refusal toast may come in the camera command's own output or later on the
                // screen, so that output is passed as seen.
                WaitFor("toast: Viivakoodissa on kiellettyjä merkkejä: ,", host.Shell.Do("camera " + Label("64144,393702")));

                host.Shell.Do("tap btnCancel");
                // Only the one confirmed code is stored; the comma code from the second label
                // never is.
                var stored = StatusesAfter(before, 1);
                Assert.Equal("64144393702", stored.Single().Ident);
                Assert.Equal(596, stored.Single().Status);
                Assert.True(stored.Single().FreeScan);
            }
            finally
            {
                // Restores the default device, and clears the manager again so the next login sets
                // it up afresh.
                Device.IsZebra = true;
                manager.SetValue(null, null);
            }
        }

        private List<string> Filter(params (string code, string type)[] reads)
        {
            var passed = new List<string>();
            // The filter gets null as its first argument here. Each code it lets through is
            // collected from Item1 of the result.
            var filter = new ScanningManager.BarcodeFilter(null, r => passed.Add(r.Item1));
            // RunAndSettle lets the work the reads start finish, so the list is complete when it
            // is returned.
            Device.RunAndSettle(() =>
            {
                foreach (var read in reads)
                {
                    filter.BarcodeChecks(read);
                }
            });
            return passed;
        }

        [Fact]
        public void FilterDropsPdf417AndTwoDimensionalCodes()
        {
            Assert.Empty(Filter(("64144393701", "PDF417")));
            Assert.Empty(Filter(("PLATFORM-77", "QRCODE")));
            Assert.Contains("toast: Väärä viivakoodi", host.Shell.TakeOutput());
            // The same digits pass as EAN13, so the drops above come from the code type.
            Assert.Equal(new[] { "64144393701" }, Filter(("64144393701", "EAN13")));
        }

        [Fact]
        public void FilterDropsCodesWithUnallowedCharacters()
        {
            Assert.Empty(Filter(("JJFI6414,4393701", "CODE128")));
            Assert.Contains("toast: Viivakoodissa on kiellettyjä merkkejä: ,", host.Shell.TakeOutput());
        }

        [Fact]
        public void FilterCutsPrefixesEndsAndCarrierLabels()
        {
            // The leading ]C1 symbology identifier is cut and the rest passes unchanged.
            Assert.Equal(new[] { "JJFI64144393701" }, Filter(("]C1JJFI64144393701", "CODE128")));
            // Spaces are removed and the trailing X is cut, which leaves eleven digits.
            Assert.Equal(new[] { "64144393701" }, Filter(("6414 4393 701X", "CODE128")));
            // A 15-digit code starting 954 passes as its last eleven digits.
            Assert.Equal(new[] { "12345678901" }, Filter(("954112345678901", "CODE128")));
            // The Codabar start and stop letters B and D are cut. From the sixteen digits left,
            // the first twelve pass.
            Assert.Equal(new[] { "123456789012" }, Filter(("B1234567890123456D", "CODABAR")));
        }

        [Fact]
        public void FilterPassesALongCode128AndACode39WhenTheyAreReadAgain()
        {
            // A FedEx label: the tracking number is at index 20, its leading zeros dropped.
            var fedEx = "9622001900005105600000" + "123456789012";
            // The 22-character prefix is followed by the number. Cutting at index 20 gives
            // 00123456789012, and dropping the zeros leaves 123456789012. Distinct allows either
            // one or both reads to pass.
            Assert.Equal(new[] { "123456789012" }, Filter((fedEx, "CODE128"), (fedEx, "CODE128")).Distinct());
            // The asterisks around the Code 39 text are cut, and exactly one of the two reads
            // passes.
            Assert.Equal(new[] { "ABC123" }, Filter(("*ABC123*", "CODE39"), ("*ABC123*", "CODE39")));
        }

        [Fact]
        public void FilterLetsTheSameCodeThroughAgainOnlyAfterTwoSeconds()
        {
            var passed = new List<string>();
            var filter = new ScanningManager.BarcodeFilter(null, r => passed.Add(r.Item1));
            Action<string> read = code => Device.RunAndSettle(() => filter.BarcodeChecks((code, "CODE128")));
            // The second identical read right away is dropped, so this code passes once.
            read("64144393701");
            read("64144393701");
            // The stopwatch starts before the first read of the second code, so it times that
            // code's repeat window.
            var sinceFirst = System.Diagnostics.Stopwatch.StartNew();
            read("64144393702");
            read("64144393702");
            // Read again until the filter lets the code through: not before two seconds.
            while (passed.Count < 3 && sinceFirst.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(100);
                read("64144393702");
            }
            // Each code passes once at first, and the second code passes again only after its
            // window.
            Assert.Equal(new[] { "64144393701", "64144393702", "64144393702" }, passed);
            Assert.True(sinceFirst.ElapsedMilliseconds >= 2000);
        }
    }
}
