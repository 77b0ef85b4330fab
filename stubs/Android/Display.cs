// Stand-in for the device's display as the camera code asks for it: Android.Views.Display through
// the activity's window manager, the configuration's orientation, and Microsoft.Maui.Devices.DeviceDisplay.
// A portrait phone screen of the size Resources.DisplayMetrics gives, never rotated.
using Android.Content.Res;

namespace Android.Views
{
    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3
    }

    public partial class Display : Java.Lang.Object
    {
        /// <summary>
        /// Always Rotation0 here, and Configuration.Orientation is always Portrait; on a device
        /// both follow how the screen is turned.
        /// </summary>
        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

        public void GetSize(Android.Graphics.Point outSize)
        {
            outSize.X = Resources.System.DisplayMetrics.WidthPixels;
            outSize.Y = Resources.System.DisplayMetrics.HeightPixels;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    partial class WindowManager : Java.Lang.Object, IWindowManager
    {
        public static readonly WindowManager Instance = new WindowManager();
        public Display DefaultDisplay { get; } = new Display();
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2
    }

    public partial class ColorStateList : Java.Lang.Object
    {
        public int DefaultColor { get; private set; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList { DefaultColor = color };
    }

    public partial class Configuration : Java.Lang.Object
    {
        public Orientation Orientation => Orientation.Portrait;
    }

    public partial class Resources
    {
        public Configuration Configuration { get; } = new Configuration();
    }
}

namespace Android.App
{
    public partial class Activity
    {
        public Android.Views.IWindowManager WindowManager => Android.Views.WindowManager.Instance;
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly partial struct DisplayInfo
    {
        /// <summary>
        /// Holds only width and height, whereas MAUI's DisplayInfo also carries density,
        /// orientation and rotation.
        /// </summary>
        public DisplayInfo(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public static partial class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(Resources.System.DisplayMetrics.WidthPixels, Resources.System.DisplayMetrics.HeightPixels);
    }
}
