// Stand-in members the terminal screens call: fragment state saving (nothing is kept across a
// recreation here), the no-frame dialog style, a view's animator, and Java's monotonic clock,
// which is the device clock that `wait` advances.
using Android.OS;
using Android.StandIn;

namespace AndroidX.Fragment.App
{
    public partial class Fragment
    {
        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }
    }

    public partial class DialogFragment
    {
        public const int StyleNoFrame = 2;
    }
}

namespace Android.Views
{
    public partial class View
    {
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator();
    }

    public partial class ViewPropertyAnimator : Java.Lang.Object
    {
    }
}

namespace Java.Lang
{
    public static partial class JavaSystem
    {
        public static long NanoTime() => Device.Now * 1000000L;
    }
}

namespace Android.App
{
    /// <summary>The device's memory as .NET sees it.</summary>
    public partial class ActivityManager : Java.Lang.Object
    {
        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            var info = System.GC.GetGCMemoryInfo();
            outInfo.AvailMem = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
            outInfo.Threshold = info.TotalAvailableMemoryBytes / 10;
            outInfo.LowMemory = outInfo.AvailMem < outInfo.Threshold;
        }

        public partial class MemoryInfo : Java.Lang.Object
        {
            public long AvailMem { get; set; }
            public long Threshold { get; set; }
            public bool LowMemory { get; set; }
        }
    }
}

namespace Android.Content
{
    public static partial class SystemServices
    {
        static SystemServices()
        {
            Factories[Context.ActivityService] = () => new Android.App.ActivityManager();
        }
    }
}
