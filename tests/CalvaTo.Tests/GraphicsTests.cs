using System;
using System.IO;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Gestures;
using Android.Graphics;
using Android.OS;
using Android.Print;
using Android.Print.Pdf;
using Android.Provider;
using Android.StandIn;
using Xunit;

namespace CalvaTo.Tests
{
    /// <summary>The graphics, printing, other apps' and network stand-ins the jobs rest on.</summary>
    [Collection("host")]
    public class GraphicsTests
    {
        private readonly HostFixture host;

        public GraphicsTests(HostFixture host)
        {
            this.host = host;
            host.Shell.Restart();
        }

        [Fact]
        public void SignatureStrokeIsDrawnIntoAPngThatDecodesBack()
        {
            var pad = new GestureOverlayView(Application.Context);
            int moves = 0;
            pad.GestureEvent += (s, e) => moves++;
            pad.Stroke(new (float, float)[] { (10, 20), (100, 20), (200, 20) });
            var bitmap = Bitmap.CreateBitmap(pad.Width, pad.Height, Bitmap.Config.Argb8888);
            pad.Draw(new Canvas(bitmap));
            var png = new MemoryStream();
            Assert.True(bitmap.Copy(Bitmap.Config.Rgb565, true).Compress(Bitmap.CompressFormat.Png, 100, png));

            var decoded = BitmapFactory.DecodeByteArray(png.ToArray(), 0, (int)png.Length);
            Assert.Equal(2, moves);
            Assert.Equal((pad.Width, pad.Height), (decoded.Width, decoded.Height));
            Assert.Equal(Color.Yellow.ToArgb, decoded.GetPixel(150, 20));
            Assert.Equal(Color.Black.ToArgb, decoded.GetPixel(150, 200));
        }

        private class LabelAdapter : PrintDocumentAdapter
        {
            private PrintedPdfDocument document;

            public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
            {
                document = new PrintedPdfDocument(Application.Context, newAttributes);
                callback.OnLayoutFinished(new PrintDocumentInfo.Builder("label.pdf").SetPageCount(1).Build(), true);
            }

            public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
            {
                var page = document.StartPage(0);
                page.Canvas.DrawText("LPKY8000001026467", 50, 100, new Paint { TextSize = 30 });
                document.FinishPage(page);
                using (var stream = new Android.Runtime.OutputStreamInvoker(new Java.IO.FileOutputStream(destination.FileDescriptor)))
                {
                    document.WriteTo(stream);
                }
                document.Close();
                callback.OnWriteFinished(new[] { PageRange.AllPages });
            }
        }

        [Fact]
        public void PrintingWritesTheDocumentAsAPdfFile()
        {
            var attributes = new PrintAttributes.Builder().SetMediaSize(PrintAttributes.MediaSize.IsoA4).SetColorMode(PrintColorMode.Monochrome).Build();
            Device.RunAndSettle(() => ((PrintManager)Application.Context.GetSystemService(Context.PrintService)).Print("Kuormalappu", new LabelAdapter(), attributes));

            var line = Array.Find(host.Shell.TakeOutput().Split('\n'), l => l.StartsWith("printed: "));
            Assert.NotNull(line);
            var pdf = File.ReadAllText(line.Substring("printed: ".Length).Trim());
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("/MediaBox [0 0 595 841]", pdf);
        }

        [Fact]
        public async System.Threading.Tasks.Task OtherAppsGetTheirIntentsAndNetOffFailsRequests()
        {
            var image = System.IO.Path.Combine(Device.DataDir, "kuva.png");
            using (var f = File.Create(image))
            {
                Bitmap.CreateBitmap(40, 30, Bitmap.Config.Argb8888).Compress(Bitmap.CompressFormat.Png, 100, f);
            }
            var output = System.IO.Path.Combine(Application.Context.FilesDir.AbsolutePath, "photo.jpg");
            Device.RunAndSettle(() =>
            {
                var capture = new Intent(MediaStore.ActionImageCapture);
                capture.PutExtra(MediaStore.ExtraOutput, AndroidX.Core.Content.FileProvider.GetUriForFile(Application.Context, "fi.calvato.fileprovider", new Java.IO.File(output)));
                Device.CurrentActivity.StartActivityForResult(capture, 4);
            });
            Assert.Contains("intent: android.media.action.IMAGE_CAPTURE output=content://fi.calvato.fileprovider" + output, host.Shell.TakeOutput());
            Assert.Equal("camera: photo written to " + output, host.Shell.Do("photo " + image));
            Assert.Equal(40, BitmapFactory.DecodeFile(output).Width);

            Device.RunAndSettle(() =>
            {
                var mail = new Intent(Intent.ActionSendMultiple).SetType("message/rfc822");
                mail.PutExtra(Intent.ExtraEmail, new[] { "tuki@example.fi" });
                mail.PutExtra(Intent.ExtraSubject, "Loki");
                mail.PutExtra(Intent.ExtraText, "rivi 1\nrivi 2");
                mail.PutParcelableArrayListExtra(Intent.ExtraStream, new IParcelable[] { Android.Net.Uri.Parse("content://fi.calvato.fileprovider" + image) });
                Device.CurrentActivity.StartActivity(Intent.CreateChooser(mail, "Lähetä"));
            });
            Assert.Contains("intent: android.intent.action.SEND_MULTIPLE type=message/rfc822 to=tuki@example.fi subject=\"Loki\" body=\"rivi 1\\nrivi 2\" attachments=content://fi.calvato.fileprovider" + image, host.Shell.TakeOutput());

            var backend = Environment.GetEnvironmentVariable("CALVATO_BACKEND");
            host.Shell.Do("net off");
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => new HttpClient().GetAsync(backend));
            host.Shell.Do("net on");
            Assert.NotNull(await new HttpClient().GetAsync(backend));
        }
    }
}
