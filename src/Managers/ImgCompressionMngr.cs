/*
 * Loads an image from a content URI, scales it to a fixed 1000-pixel height while keeping its
 * aspect ratio, and returns a 16-bit ARGB_4444 copy. Each intermediate bitmap is recycled, so only
 * the returned one stays alive.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Provider;
using Android.App;

namespace CalvaTo.Managers
{
  class ImgCompressionMngr
  {
    static Lazy<ImgCompressionMngr> instance = new Lazy<ImgCompressionMngr>();

    public Bitmap Compress(Android.Net.Uri imgUri, Activity activity)
    {
      var bitmap = MediaStore.Images.Media.GetBitmap(Android.App.Application.Context.ContentResolver, imgUri);

      var resized = Resize(bitmap);
      bitmap.Recycle();
      return resized;
    }

    public static ImgCompressionMngr Current { get { return instance.Value; } }

    public static Bitmap Resize(Bitmap originalImage)
    {
      var bmoptions = new Android.Graphics.BitmapFactory.Options()
      {
        InPurgeable = true
      };

      var h = originalImage.Height;
      var w = originalImage.Width;
      var maxLength = 1000;
      // Height is always 1000 and width follows the ratio, so small images are enlarged too; for
      // example, 3000x4000 becomes 1000*3000/4000 = 750 wide.
      var newWidth = maxLength * w / h;
      var newHeight = maxLength;

      Bitmap scaledBitmap = Bitmap.CreateScaledBitmap(originalImage, newWidth, newHeight, true);

      // Bitmap config =>   Bitmap.Config.Argb4444
      Bitmap correctBmp = scaledBitmap.Copy(Bitmap.Config.Argb4444, scaledBitmap.IsMutable);
      scaledBitmap.Recycle();
      return correctBmp;

    }
  }

}
