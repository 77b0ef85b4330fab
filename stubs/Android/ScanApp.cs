// Stand-in for the few Android members the scanning screens use besides the device stand-ins:
// the activity's own fragment manager, redrawing a view when it asks for it, and whether the
// device is a Zebra one with the EMDK scanner (CALVATO_DEVICE=phone makes it a plain phone).
using Android.Content.Res;
using Android.Graphics;

namespace Android.StandIn
{
    public static partial class Device
    {
        /// <summary>A Zebra device has the EMDK library and its scanner; a plain phone has neither, so
        /// the app scans with the camera. Read when the app opens EMDK, at the first login.</summary>
        public static bool IsZebra { get; set; } = System.Environment.GetEnvironmentVariable("CALVATO_DEVICE") != "phone";
    }
}

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity
    {
        /// <summary>The activity's fragment manager; the stand-in keeps one manager an activity.</summary>
        public FragmentManager FragmentManager => SupportFragmentManager;
    }
}

namespace Android.Views
{
    public partial class View
    {
        /// <summary>Draws the view again on the main looper, on a canvas of its size; a view the
        /// layout gave no size fills the screen.</summary>
        public void PostInvalidate()
        {
            Android.StandIn.Device.Post(() =>
            {
                int width = Width > 0 ? Width : Resources.System.DisplayMetrics.WidthPixels;
                int height = Height > 0 ? Height : Resources.System.DisplayMetrics.HeightPixels;
                using (var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888))
                {
                    Draw(new Canvas(bitmap));
                }
            });
        }
    }
}
