// Stand-in members the parcel info, error report and app update screens call: the no-title
// dialog style, text gravity and line breaking, focus, input types, weighted layout params.
namespace AndroidX.Fragment.App
{
    public partial class DialogFragment
    {
        public const int StyleNoTitle = 1;
    }
}

namespace Android.Text
{
    public enum BreakStrategy
    {
        Simple = 0,
        HighQuality = 1,
        Balanced = 2
    }
}

namespace Android.Views
{
    public partial class View
    {
        public bool IsFocused { get; private set; }
        public bool FocusableInTouchMode { get; set; }
    }
}

namespace Android.Widget
{
    public partial class TextView
    {
        public Android.Views.GravityFlags Gravity { get; set; }
        public Android.Text.BreakStrategy BreakStrategy { get; set; }
    }

    public partial class LinearLayout
    {
        public new partial class LayoutParams
        {
            public LayoutParams(int width, int height, float weight) : this(width, height)
            {
                Weight = weight;
            }

            public float Weight { get; set; }
        }
    }
}
