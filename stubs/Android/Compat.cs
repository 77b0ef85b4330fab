// Stand-in for AndroidX.Core's ActivityCompat and ContextCompat and for Android.Manifest's
// permission names: permissions go to the activity stand-in (the device grants them), colours are
// read from the app's values/colors.xml.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.StandIn;

namespace Android
{
    public static partial class Manifest
    {
        public static partial class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace AndroidX.Core.App
{
    public static partial class ActivityCompat
    {
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            activity.RequestPermissions(permissions, requestCode);
    }
}

namespace AndroidX.Core.Content
{
    public static partial class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission) =>
            Android.Content.PM.Permission.Granted;

        /// <summary>The colour's ARGB value from values/colors.xml.</summary>
        public static int GetColor(Android.Content.Context context, int id)
        {
            var colors = XDocument.Load(Path.Combine(Res.Folder, "values", "colors.xml")).Root.Elements("color");
            return Android.Graphics.Color.ParseColor(colors.First(c => (string)c.Attribute("name") == Res.Name(id)).Value.Trim());
        }
    }
}
