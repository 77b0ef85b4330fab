using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using CalvaTo.Managers;

namespace CalvaTo.Printing
{
    /// <summary>
    /// Unit load label of a route chain: the code as a barcode, the package type and the routes
    /// of the chain, "SEKA" last when asked.
    /// </summary>
    internal class TerminalUnitLoadPrintDocumentAdapter : LabelDocAdapter
    {
        private readonly PrinterManager.PrintingDataUnitLoad data;

        public TerminalUnitLoadPrintDocumentAdapter(Activity activity, PrinterManager.PrintingDataUnitLoad data) : base(activity, data.Barcode)
        {
            this.data = data;
        }

        protected override int PageCount => 1;

        protected override void DrawPage(Canvas canvas, int page, int pageWidth)
        {
            float y = DrawCode(canvas, data.Barcode, pageWidth, Margin);
            y = DrawLines(canvas, y, FontStyle.Normal, new[] { data.PackageType?.Name, data.RouteChain?.Name });
            var routes = new List<string>(data.RouteChain?.Routes ?? new List<string>());
            if (data.AddStringSEKAToEndOfRouteList)
            {
                routes.Add("SEKA");
            }
            DrawLines(canvas, y + 20, FontStyle.Normal, routes);
        }
    }
}
