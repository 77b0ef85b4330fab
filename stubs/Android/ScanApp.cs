// Stand-in for the few Android members the scanning screens use besides the device stand-ins:
// the activity's own fragment manager, and redrawing a view when it asks for it.
using Android.Content.Res;
using Android.Graphics;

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
