using System;
using Xamarin.Google.MLKit.Vision.Barcode.Common;

namespace CalvaTo
{
    /// <summary>
    /// A code the camera scanner read: its value and the ML Kit format number.
    /// </summary>
    public class ScanResultEventArgs : EventArgs
    {
        public string Barcode { get; set; }
        public int MLKitBarcodeFormat { get; set; }

        /// <summary>
        /// The format by the name the hardware scanner gives it, so both readers pass the same
        /// type checks.
        /// </summary>
        public string BarcodeFormat2Str()
        {
            switch (MLKitBarcodeFormat)
            {
                case Barcode.FormatCode128:
                    return "CODE128";
                case Barcode.FormatCode39:
                    return "CODE39";
                case Barcode.FormatCode93:
                    return "CODE93";
                case Barcode.FormatCodabar:
                    return "CODABAR";
                case Barcode.FormatEan13:
                    return "EAN13";
                case Barcode.FormatEan8:
                    return "EAN8";
                case Barcode.FormatItf:
                    return "I2OF5";
                case Barcode.FormatUpcA:
                    return "UPCA";
                case Barcode.FormatUpcE:
                    return "UPCE0";
                case Barcode.FormatPdf417:
                    return "PDF417";
                case Barcode.FormatQrCode:
                    return "QRCODE";
                case Barcode.FormatDataMatrix:
                    return "DATAMATRIX";
                case Barcode.FormatAztec:
                    return "AZTEC";
                default:
                    return "UNKNOWN";
            }
        }
    }
}
