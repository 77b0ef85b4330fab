/*
 * Prints one unit load label, and lends its drawing to the multi-label document through DrawLabel.
 * A label is the code as a barcode from the top margin, then the destination lines in normal text,
 * then the platform type and print time in small text.
 */
using Android.App;
using Android.Graphics;
using static CalvaTo.Managers.TrmUnitLoadMngr;

namespace CalvaTo.Printing
{
    /// <summary>
    /// One unit load label: the code as a barcode, the platform type, where the unit load goes
    /// and when the label was printed.
    /// </summary>
    internal class SimpleUnitLoadDocAdapter : LabelDocAdapter
    {
        private readonly UnitLoadPrint print;

        public SimpleUnitLoadDocAdapter(Activity activity, string unitLoadCode, UnitLoadPrint print) : base(activity, unitLoadCode)
        {
            this.print = print;
        }

        protected override int PageCount => 1;

        protected override void DrawPage(Canvas canvas, int page, int pageWidth)
        {
            DrawLabel(canvas, print, pageWidth);
        }

        internal static void DrawLabel(Canvas canvas, UnitLoadPrint print, int pageWidth)
        {
            float y = DrawCode(canvas, print.UnitLoadCode, pageWidth, Margin);
            y = DrawLines(canvas, y, FontStyle.Normal, Destination(print));
            // The extra 20 points set the small lines apart from the destination lines.
            y = DrawLines(canvas, y + 20, FontStyle.Small, new[] { print.PkgTypeName, "Tulostettu " + print.PrintingDateTimeStr });
        }

        private static string[] Destination(UnitLoadPrint print)
        {
            // The destination lines depend on the print's type, and an unknown type gets no lines.
            // A blank postal line, such as " " when both parts are null, is dropped by DrawLines.
            switch (print)
            {
                case UnitLoadDeliveryPlacePrint p:
                    return new[] { p.DeliveryName, p.StreetAddress, $"{p.PostalCode} {p.Branch}" };
                case UnitLoadTerminalPrint t:
                    return new[] { t.Terminal?.Name, t.Terminal?.StreetAddress, $"{t.Terminal?.PostCode} {t.Terminal?.Branch}" };
                case UnitLoadRoutePrint r:
                    return new[] { r.ConstantRouteName, r.DeliveryRouteTerminal?.Name };
                default:
                    return new string[0];
            }
        }
    }
}
