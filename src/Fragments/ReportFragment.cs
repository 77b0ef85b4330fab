/*
 * Shows an unknown parcel's code, its label photo and an editable text filled with the given text.
 * Report closes the dialog and then hands the caller the code, the photo compressed to JPEG and
 * base64-encoded, the edited text and "image/jpeg". Cancel calls backAction and closes the dialog
 * only when that returns false.
 */
using System;
using System.IO;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// Report of an unknown parcel: its code, the label photo and the driver's text. Reporting
    /// hands over the code, the photo as JPEG in base64, the text and the content type; cancel
    /// asks the caller, whose false closes the dialog.
    /// </summary>
    public class ReportFragment : DialogFragment
    {
        private const string contentType = "image/jpeg";

        private readonly Android.Net.Uri imageUri;
        private readonly Bitmap image;
        private readonly string barcode;
        private readonly Action<string, string, string, string> reportAction;
        private readonly string additionalText;
        private readonly Func<bool> backAction;

        public ReportFragment(Android.Net.Uri imageUri, Bitmap image, string barcode, Action<string, string, string, string> reportAction, string additionalText, Func<bool> backAction)
        {
            this.imageUri = imageUri;
            this.image = image;
            this.barcode = barcode;
            this.reportAction = reportAction;
            this.additionalText = additionalText;
            this.backAction = backAction;
            // Not cancelable, so back and taps outside leave the dialog open; only the two buttons
            // lead out of it.
            Cancelable = false;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Dialog?.SetTitle("Ilmoita tuntematon kolli");
            var view = inflater.Inflate(Resource.Layout.report_fragment, container, false);
            view.FindViewById<TextView>(Resource.Id.txtReportBarcode).Text = "Tuntematon kolli: " + barcode;
            view.FindViewById<ImageView>(Resource.Id.imgReport).SetImageBitmap(image);
            var info = view.FindViewById<EditText>(Resource.Id.etReportInfo);
            info.Text = additionalText ?? string.Empty;

            view.FindViewById<Button>(Resource.Id.btnReport).Click += (s, e) =>
            {
                Utils.Log(NLog.Level.INFO, $"Tuntematon kolli {barcode} ilmoitetaan, kuva {imageUri}");
                Dismiss();
                // The text is read from the field at the time of the tap, so the driver's edits go
                // with the report; the dialog is dismissed before reportAction runs.
                reportAction(barcode, ToBase64(image), info.Text, contentType);
            };
            view.FindViewById<Button>(Resource.Id.btnReportCancel).Click += (s, e) =>
            {
                if (!backAction())
                    Dismiss();
            };
            return view;
        }

        private static string ToBase64(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                // Quality 80 of 100; the whole compressed stream is then base64-encoded, four
                // characters for every three bytes.
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 80, stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
