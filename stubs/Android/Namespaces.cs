// Stand-in: types of Android namespaces that the app names in using lines.
namespace Android.Net.Wifi
{
    public partial class WifiManager : Java.Lang.Object
    {
    }
}

namespace Android.Telephony
{
    public partial class TelephonyManager : Java.Lang.Object
    {
    }
}

namespace Android.Media
{
    public partial class MediaScannerConnection : Java.Lang.Object
    {
    }
}

namespace Android.Provider
{
    public static partial class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }
}
