/*
 * Starts the camera app with a FileProvider address of a new file in the app's external files
 * folder as its output, and keeps that file in MImageFile. The activity's result has to be passed
 * to HandleImageCaptureResult, which calls the handler with the file only for this request code,
 * an Ok result and a set file.
 */
using System;
using Android.App;
using Android.Content;
using Android.Provider;

namespace CalvaTo
{
    /// <summary>
    /// Has the camera app take a photo into a file of the app; the file is handed on when the
    /// camera answers with Ok under the request code.
    /// </summary>
    public class ImageCapture
    {
        private readonly Action<Java.IO.File> mImageTaken;
        private readonly int mRequestCode;

        public Java.IO.File MImageFile { get; private set; }

        public ImageCapture(Action<Java.IO.File> imageTaken, int requestCode)
        {
            mImageTaken = imageTaken;
            mRequestCode = requestCode;
        }

        public void TakePhoto(object? sender, EventArgs e)
        {
            Activity activity = Utils.GetActiveActivity();
            try
            {
                MImageFile = new Java.IO.File(activity.GetExternalFilesDir(null), $"kuva_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
                // The authority is the app's package name plus ".fileprovider", which has to match
                // the provider the app declares; otherwise the call throws and the alert is shown.
                var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(activity, activity.ApplicationContext.PackageName + ".fileprovider", MImageFile);
                Intent intent = new Intent(MediaStore.ActionImageCapture);
                intent.PutExtra(MediaStore.ExtraOutput, uri);
                activity.StartActivityForResult(intent, mRequestCode);
            }
            catch (Exception ex)
            {
                Utils.ShowAlert("Kameran käynnistys epäonnistui: " + ex.Message);
                Utils.Log(ex);
            }
        }

        public void HandleImageCaptureResult(int requestCode, Result resultCode, Intent data)
        {
            // A cancelled camera or another request code leaves the handler uncalled.
            if (requestCode == mRequestCode && resultCode == Result.Ok && MImageFile != null)
            {
                mImageTaken(MImageFile);
            }
        }
    }
}
