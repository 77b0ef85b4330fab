using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Common.Util.Concurrent;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.StandIn;
using SkiaSharp;
using Symbol.XamarinEMDK;
using Symbol.XamarinEMDK.Barcode;
using Xamarin.Google.MLKit.Vision.Barcode;
using Xamarin.Google.MLKit.Vision.Common;
using Xunit;
using MLBarcode = Xamarin.Google.MLKit.Vision.Barcode.Common.Barcode;

namespace CalvaTo.Tests
{
    /// <summary>The scanner stand-ins driven as the app drives them, with the host's scan and camera commands.</summary>
    [Collection("host")]
    public class ScannerTests
    {
        private readonly HostFixture host;

        public ScannerTests(HostFixture host)
        {
            this.host = host;
            host.Shell.TakeOutput();
        }

        [Fact]
        public void TriggerReadsOnlyWhileTheScannerHasAReadPending()
        {
            var read = new List<string>();
            EMDKManager manager = null;
            Scanner scanner = null;
            Device.RunAndSettle(() => EMDKManager.GetEMDKManager(Application.Context, new EmdkListener(m =>
            {
                manager = m;
                scanner = ((BarcodeManager)m.GetInstance(EMDKManager.FEATURE_TYPE.Barcode)).GetDevice(BarcodeManager.DeviceIdentifier.Default);
                scanner.Data += (s, e) => read.AddRange(e.P0.GetScanData().Select(d => d.Data + " " + d.LabelType));
                scanner.Status += (s, e) =>
                {
                    if (e.P0.State == StatusData.ScannerStates.Idle && scanner.IsEnabled && !scanner.IsReadPending)
                    {
                        scanner.Read();
                    }
                };
            })));

            Assert.Contains("scan: the scanner is not reading", host.Shell.Do("scan 123"));
            Device.RunAndSettle(() => scanner.Enable());
            Assert.Equal("", host.Shell.Do("scan JJFI6543210 code128"));
            Assert.Equal("", host.Shell.Do("scan 6417084190103 EAN13"));
            Assert.Equal(new[] { "JJFI6543210 CODE128", "6417084190103 EAN13" }, read);

            Device.RunAndSettle(() => scanner.Disable());
            Assert.Contains("scan: the scanner is not reading", host.Shell.Do("scan 123"));
            Device.RunAndSettle(() => manager.Release());
        }

        [Fact]
        public void CameraFramesAreDecodedByTheMLKitScanner()
        {
            var found = new List<MLBarcode>();
            ImageReader reader = null;
            CameraDevice camera = null;
            Device.RunAndSettle(() =>
            {
                var manager = (CameraManager)Application.Context.GetSystemService(Context.CameraService);
                reader = ImageReader.NewInstance(1920, 1080, ImageFormatType.Yuv420888, 2);
                reader.SetOnImageAvailableListener(new FrameScanner(found), null);
                manager.OpenCamera(manager.GetCameraIdList()[0], new CameraOpened(device =>
                {
                    camera = device;
                    var request = device.CreateCaptureRequest(CameraTemplate.Preview);
                    request.AddTarget(reader.Surface);
                    device.CreateCaptureSession(new SessionConfiguration((int)SessionType.Regular, new List<OutputConfiguration> { new OutputConfiguration(reader.Surface) },
                        new HandlerExecutor(Looper.MainLooper), new SessionConfigured(s => s.SetRepeatingRequest(request.Build(), null, null))));
                }), null);
            });

            Assert.Equal("", host.Shell.Do("camera " + Picture(ZXing.BarcodeFormat.CODE_128, "JJFI6543210", 600, 200)));
            Assert.Equal("", host.Shell.Do("camera " + Picture(ZXing.BarcodeFormat.QR_CODE, "PLATFORM-77", 300, 300)));

            Assert.Equal(new[] { "JJFI6543210", "PLATFORM-77" }, found.Select(b => b.RawValue));
            Assert.Equal(new[] { MLBarcode.FormatCode128, MLBarcode.FormatQrCode }, found.Select(b => b.Format));
            // The frame is turned upright (1080x1920): both codes lie in its middle, the 1D code wider than high.
            foreach (var box in found.Select(b => b.BoundingBox))
            {
                Assert.InRange((box.Left + box.Right) / 2, 490, 590);
                Assert.InRange((box.Top + box.Bottom) / 2, 910, 1010);
            }
            Assert.True(found[0].BoundingBox.Right - found[0].BoundingBox.Left > found[0].BoundingBox.Bottom - found[0].BoundingBox.Top);

            Device.RunAndSettle(() => camera.Close());
            Assert.Contains("camera: the camera is not streaming", host.Shell.Do("camera " + Picture(ZXing.BarcodeFormat.QR_CODE, "X", 100, 100)));
        }

        /// <summary>A PNG of the code as ZXing writes it, on white.</summary>
        private static string Picture(ZXing.BarcodeFormat format, string value, int width, int height)
        {
            var writer = new ZXing.BarcodeWriterPixelData { Format = format, Options = { Width = width, Height = height, Margin = 10 } };
            var pixels = writer.Write(value);
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calvato-code-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
                File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            return file;
        }

        private class EmdkListener : Java.Lang.Object, EMDKManager.IEMDKListener
        {
            private readonly Action<EMDKManager> opened;

            public EmdkListener(Action<EMDKManager> opened)
            {
                this.opened = opened;
            }

            public void OnOpened(EMDKManager p0) => opened(p0);

            public void OnClosed()
            {
            }
        }

        private class CameraOpened : CameraDevice.StateCallback
        {
            private readonly Action<CameraDevice> opened;

            public CameraOpened(Action<CameraDevice> opened)
            {
                this.opened = opened;
            }

            public override void OnOpened(CameraDevice camera) => opened(camera);

            public override void OnDisconnected(CameraDevice camera)
            {
            }

            public override void OnError(CameraDevice camera, CameraError error)
            {
            }
        }

        private class SessionConfigured : CameraCaptureSession.StateCallback
        {
            private readonly Action<CameraCaptureSession> configured;

            public SessionConfigured(Action<CameraCaptureSession> configured)
            {
                this.configured = configured;
            }

            public override void OnConfigured(CameraCaptureSession session) => configured(session);

            public override void OnConfigureFailed(CameraCaptureSession session)
            {
            }
        }

        /// <summary>Runs each frame through the ML Kit scanner as the app's listener does, sensor turned 90 degrees.</summary>
        private class FrameScanner : Java.Lang.Object, ImageReader.IOnImageAvailableListener, Android.Gms.Tasks.IOnSuccessListener
        {
            private readonly List<MLBarcode> found;
            private readonly IBarcodeScanner scanner = BarcodeScanning.GetClient(
                new BarcodeScannerOptions.Builder().SetBarcodeFormats(MLBarcode.FormatCode128, MLBarcode.FormatQrCode).Build());

            public FrameScanner(List<MLBarcode> found)
            {
                this.found = found;
            }

            public void OnImageAvailable(ImageReader reader)
            {
                var image = reader.AcquireLatestImage();
                scanner.Process(InputImage.FromMediaImage(image, 90)).AddOnSuccessListener(this);
                image.Close();
            }

            public void OnSuccess(Java.Lang.Object result)
            {
                found.AddRange(((Android.Runtime.JavaList)result).Cast<MLBarcode>());
            }
        }
    }
}
