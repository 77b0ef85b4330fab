// Stand-in for Microsoft.Maui.ApplicationModel: the current activity as the OS reports it.
using Android.App;
using Android.OS;

namespace Microsoft.Maui.ApplicationModel
{
    public static partial class Platform
    {
        public static Activity CurrentActivity => Android.StandIn.Device.CurrentActivity;

        public static void Init(Activity activity, Bundle bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
