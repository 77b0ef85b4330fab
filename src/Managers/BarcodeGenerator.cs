using Android.Graphics;
using ZXing;
using ZXing.OneD;

namespace CalvaTo.Managers
{
    /// <summary>
    /// Code 128 barcodes for printed labels.
    /// </summary>
    public static class BarcodeGenerator
    {
        /// <summary>
        /// The code as black bars on white, scaled to the given size.
        /// </summary>
        public static Bitmap GenerateBarcode(string code, int width, int height)
        {
            var matrix = new Code128Writer().encode(code, BarcodeFormat.CODE_128, width, height);
            var bitmap = Bitmap.CreateBitmap(matrix.Width, matrix.Height, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            canvas.DrawColor(Color.White);
            var black = new Paint { Color = Color.Black };
            for (int x = 0; x < matrix.Width; x++)
            {
                if (matrix[x, 0])
                {
                    canvas.DrawRect(x, 0, x + 1, matrix.Height, black);
                }
            }
            return bitmap;
        }
    }
}
