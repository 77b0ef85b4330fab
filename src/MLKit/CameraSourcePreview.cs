using Android.Content;
using Android.Util;
using Android.Views;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// The layer above the camera preview that holds the box overlay of the scanner.
    /// </summary>
    public class CameraSourcePreview : ViewGroup
    {
        public CameraSourcePreview(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public MLKitScannFragment MLKitScannFragment { get; set; }
        public GraphicOverlay GraphOverlay { get; set; }
    }
}
