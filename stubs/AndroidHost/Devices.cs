// The host's device commands for the stand-ins of printing, location, connectivity, the signature
// pad and the camera and gallery apps: `draw`, `photo`, `gps`.
using System;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gestures;
using Android.Locations;
using Android.Net;
using Android.Print;
using Android.StandIn;

namespace AndroidHost
{
    public partial class Shell
    {
        partial void RegisterDevices()
        {
            SystemServices.Factories[Context.PrintService] = () => new PrintManager();
            SystemServices.Factories[Context.LocationService] = () => new LocationManager();
            SystemServices.Factories[Context.ConnectivityService] = () => new ConnectivityManager();
            NetworkSwitch.Install();

            // draw <target> x,y x,y ...: one touch stroke on the signature pad.
            commands["draw"] = a => OnMain(() =>
            {
                var pad = Target(a[1]) as GestureOverlayView ?? throw new ArgumentException("not a gesture pad: " + a[1]);
                var points = a.Skip(2).Select(p => p.Split(','))
                    .Select(p => (float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture))).ToList();
                if (points.Count < 2)
                {
                    throw new ArgumentException("a stroke needs two points or more");
                }
                pad.Stroke(points);
            });

            // photo <image file>: the camera or gallery answers the open intent with the image.
            commands["photo"] = a =>
            {
                string said = null;
                OnMain(() => said = ExternalApps.AnswerPhoto(a[1].Trim('"')));
                Write(said);
            };

            // gps <lat> <lon>: a location fix.
            commands["gps"] = a =>
            {
                double lat = double.Parse(a[1], CultureInfo.InvariantCulture), lon = double.Parse(a[2], CultureInfo.InvariantCulture);
                int n = ((LocationManager)SystemServices.Get(Context.LocationService)).Fix(lat, lon);
                Write($"gps: {lat.ToString(CultureInfo.InvariantCulture)},{lon.ToString(CultureInfo.InvariantCulture)} ({n} listener(s))");
            };
        }
    }
}
