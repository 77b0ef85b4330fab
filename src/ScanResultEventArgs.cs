using System;
using MLKitBarcode = Xamarin.Google.MLKit.Vision.Barcode.Common.Barcode;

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
                case MLKitBarcode.FormatCode128:
                    return "CODE128";
                case MLKitBarcode.FormatCode39:
                    return "CODE39";
                case MLKitBarcode.FormatCode93:
                    return "CODE93";
                case MLKitBarcode.FormatCodabar:
                    return "CODABAR";
                case MLKitBarcode.FormatEan13:
                    return "EAN13";
                case MLKitBarcode.FormatEan8:
                    return "EAN8";
                case MLKitBarcode.FormatItf:
                    return "I2OF5";
                case MLKitBarcode.FormatUpcA:
                    return "UPCA";
                case MLKitBarcode.FormatUpcE:
                    return "UPCE0";
                case MLKitBarcode.FormatPdf417:
                    return "PDF417";
                case MLKitBarcode.FormatQrCode:
                    return "QRCODE";
                case MLKitBarcode.FormatDataMatrix:
                    return "DATAMATRIX";
                case MLKitBarcode.FormatAztec:
                    return "AZTEC";
                default:
                    return "UNKNOWN";
            }
        }
    }
}
