using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Widget;
using CalvaTo.DataModels;

namespace CalvaTo.Managers
{
    /// <summary>
    /// Takes an exception's photo with the phone's camera app and its signature with the signature
    /// screen, and hands them to the screen gathering the exception. The one that started the
    /// photo last (current) gets the camera's answer.
    /// </summary>
    public class ExceptionManager
    {
        public static ExceptionManager current;

        private readonly IExceptionDataUser user;
        private Java.IO.File photoFile;

        public ExceptionManager(IExceptionDataUser user)
        {
            this.user = user;
        }

        /// <summary>
        /// Opens the camera app for a photo of the code; the photo comes to a file of the app.
        /// </summary>
        public void CaptureImage(string code, int requestCode)
        {
            var act = user.GetActivity();
            try
            {
                current = this;
                user.CurrentImageBarcode ??= code;
                photoFile = Utils.CreateImageFile("poikkeama_", act);
                var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(act, act.ApplicationContext.PackageName + ".fileprovider", photoFile);
                var intent = new Intent(MediaStore.ActionImageCapture);
                intent.PutExtra(MediaStore.ExtraOutput, uri);
                Utils.Log(NLog.Level.TRACE, $"Starting to take exception picture for {code}, requestCode: {requestCode}");
                act.StartActivityForResult(intent, requestCode);
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
                Utils.ShowAlert("Kuvan ottaminen epäonnistui: " + ex.Message, act);
            }
        }

        /// <summary>
        /// A photo taken is added for the code it was taken of; without one nothing is added.
        /// </summary>
        public void HandleImageCaptureResult(int requestCode, Result resultCode, Intent data)
        {
            if (resultCode == Result.Ok && photoFile != null && photoFile.Exists() && photoFile.Length() > 0)
            {
                user.AddCapturedImg(user.CurrentImageBarcode, photoFile);
                Toast.MakeText(user.GetActivity(), "Kuva lisätty", ToastLength.Short).Show();
            }
            else
            {
                Toast.MakeText(user.GetActivity(), "Kuvaa ei otettu", ToastLength.Short).Show();
            }
            user.CurrentImageBarcode = null;
            photoFile = null;
        }

        /// <summary>
        /// Opens the signature screen for the codes; the signer's name, the signature and the
        /// codes taken off the list come back to the screen gathering the exception.
        /// </summary>
        public void OpenSignatureActivity(SignatureActivity.SignatureMode mode, List<string> barcodes)
        {
            var codes = (barcodes ?? new List<string>()).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).Distinct().ToList();
            SignatureActivity.SignMode = mode;
            SignatureActivity.Barcodes = codes.Select(b => new Package { PackageIdentity = b }).ToList();
            SignatureActivity.SignStats = (codes.Count, 1);
            SignatureActivity.ShowSignatureActivity(user.GetActivity(), args =>
            {
                user.nameClarification = args.Item1;
                user.contentType = args.Item2;
                user.autographDataAsBase64String = args.Item3;
                user.RemovedIdents = args.Item4;
                user.SignatureAdded();
            });
        }
    }
}
