using Android.Content;
using Android.Util;
using Android.Views;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// The camera preview's texture view in the scanner layout.
    /// </summary>
    public class AutoFitTextureView : TextureView
    {
        public AutoFitTextureView(Context context) : base(context)
        {
        }

        public AutoFitTextureView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
