// Host commands of the scanner stand-ins: `scan` pulls the trigger of the Zebra scanner,
// `camera` puts an image before the back camera. The device gets its camera service here.
using System;
using Android.Content;
using Android.Hardware.Camera2;
using Android.StandIn;
using Symbol.XamarinEMDK.Barcode;

namespace AndroidHost
{
    public partial class Shell
    {
        partial void RegisterScanners()
        {
            SystemServices.Factories[Context.CameraService] = () => new CameraManager();
            commands["scan"] = a => OnMain(() => Scan(a[1], a.Length > 2 ? a[2] : "CODE128"));
            commands["camera"] = a =>
            {
                string why = null;
                OnMain(() => why = BackCamera.Show(a[1]));
                if (why != null)
                {
                    Write("camera: " + why);
                }
            };
        }

        void Scan(string code, string symbology)
        {
            if (!Enum.TryParse<ScanDataCollection.LabelType>(symbology, true, out var labelType))
            {
                throw new ArgumentException("no such symbology: " + symbology + " (" + string.Join(", ", Enum.GetNames<ScanDataCollection.LabelType>()) + ")");
            }
            var scanner = Scanner.Current;
            var why = scanner == null ? "the app has no scanner" : scanner.Trigger(code, labelType);
            if (why != null)
            {
                Write("scan: " + why);
            }
        }
    }
}
