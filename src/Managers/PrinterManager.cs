/*
 * Turns print data into an Android print job. DoPrint picks a PrintDocumentAdapter according to
 * PrintDocumentType, converting or casting the untyped data to what that adapter takes, and
 * submits it to the system PrintManager as an A4 monochrome job. TestPrint sends a fixed sample
 * unit-load label through the same kind of adapter. GetPrinterManager hands out a single lazily
 * created PrinterManager instance.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Print;
using CalvaTo.DataModels.TerminalSpecific;
using CalvaTo.DataModels.TrmUnitLoadPrint;
using CalvaTo.Printing;
using System;
using System.Collections.Generic;
using static CalvaTo.Managers.TrmUnitLoadMngr;

namespace CalvaTo.Managers
{
    public class PrinterManager
    {
        static PrinterManager? mInstance;

        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static PrinterManager GetPrinterManager()
        {
            mInstance = mInstance == null ? new PrinterManager() : mInstance;
            return mInstance;
        }

        private PrinterManager() { }

        /// <summary>
        /// data must match printType: the V1 and all-unit-load types cast it directly and throw
        /// InvalidCastException if it does not fit, while the three single-label types first pass
        /// it through a Formats conversion.
        /// </summary>
        public void DoPrint(Activity activity, string printJobName, PrintDocumentType printType, object data)
        {
            PrintManager printManager = (PrintManager)activity.GetSystemService(Context.PrintService);
            PrintDocumentAdapter documentAdapter = null;
            if (printType == PrintDocumentType.TerminalUnitLoadPrintoutV1)
            {
                documentAdapter = new TerminalUnitLoadPrintDocumentAdapter(activity, (PrintingDataUnitLoad)data);
            }
            else if (printType == PrintDocumentType.DeliveryPlaceSpecificULPrintout)
            {
                var printData = Formats.Data2DelivPrint(data);
                // The three single-label types share SimpleUnitLoadDocAdapter and differ only in
                // how Formats builds the print data; its UnitLoadCode also serves as the adapter's
                // barcode.
                documentAdapter = new SimpleUnitLoadDocAdapter(activity, printData.UnitLoadCode, printData);
            }
            else if (printType == PrintDocumentType.AllUnitLoadPrintout)
            {
                documentAdapter = new SimpleMultiULDocAdapter(activity, (List<UnitLoadPrint>)data);
            }
            else if (printType == PrintDocumentType.RouteSpecificULPrintout)
            {
                var printData = Formats.Data2RoutePrint(data);
                documentAdapter = new SimpleUnitLoadDocAdapter(activity, printData.UnitLoadCode, printData);
            }
            else if (printType == PrintDocumentType.TerminalSpecificULPrintout)
            {
                var printData = Formats.Data2TerminalPrint(data);
                documentAdapter = new SimpleUnitLoadDocAdapter(activity, printData.UnitLoadCode, printData);
            }

            // Reached for any type without a branch above, before any print job is created.
            if (documentAdapter == null) {
                throw new ArgumentException("Illegal PrintDocumentAdapterType");
            }

            // Every job is requested as A4 and monochrome, whatever the document type.
            var printAttributes = new PrintAttributes.Builder().
            SetMediaSize(PrintAttributes.MediaSize.IsoA4).
            SetColorMode(PrintColorMode.Monochrome).
            Build();

            printManager.Print(printJobName, documentAdapter, printAttributes);
        }

        /// <summary>
        /// Prints a hard-coded label stamped with the current time, without using the singleton
        /// instance or any backend data.
        /// </summary>
        public static void TestPrint(Activity activity)
        {

            var printAttributes = new PrintAttributes.Builder().
               SetMediaSize(PrintAttributes.MediaSize.IsoA4).
               SetColorMode(PrintColorMode.Monochrome).
               Build();

            var barcode = "LPKY8000001026467";
            var printData = new UnitLoadPrint
            {
                PrintingDateTime = DateTime.Now,
                UnitLoadCode = barcode,
                PkgTypeName = "Rullakko"
            };
            PrintDocumentAdapter printDocumentAdapter = new SimpleUnitLoadDocAdapter(activity, barcode, printData);
            PrintManager printManager = (PrintManager)activity.GetSystemService(Context.PrintService);
            printManager.Print("MonkeyBuziness", printDocumentAdapter, printAttributes);
        }

        /// <summary>
        /// Payload that DoPrint expects for TerminalUnitLoadPrintoutV1, passed unchanged to
        /// TerminalUnitLoadPrintDocumentAdapter.
        /// </summary>
        public class PrintingDataUnitLoad
        {
            public string Barcode { get; set; }
            public RouteChain RouteChain { get; set; }
            public PackageType PackageType { get; set; }
            public bool AddStringSEKAToEndOfRouteList { get; set; }
        }

        /// <summary>
        /// Each value has its own branch in DoPrint; a new value needs a branch there, or DoPrint
        /// throws ArgumentException.
        /// </summary>
        public enum PrintDocumentType
        {
            TerminalUnitLoadPrintoutV1,
            DeliveryPlaceSpecificULPrintout,
            AllUnitLoadPrintout,
            RouteSpecificULPrintout,
            TerminalSpecificULPrintout
        }
    }
}
