/*
 * Base for printable unit load labels: the print framework calls OnLayout, which records the page
 * attributes and reports the subclass's page count, then OnWrite, which draws each page into a PDF
 * built with those attributes and copies it to the destination. Subclasses supply only PageCount
 * and DrawPage. DrawCode and DrawLines each return the next free y, so a page is drawn by passing
 * that value from one call to the next.
 */
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Print;
using Android.Print.Pdf;
using CalvaTo.Managers;

namespace CalvaTo.Printing
{
    /// <summary>
    /// Base of the unit load label documents: lays out the pages, draws each on a PDF page and
    /// writes the PDF to the print destination.
    /// </summary>
    internal abstract class LabelDocAdapter : PrintDocumentAdapter
    {
        protected Activity Activity { get; }
        /// <summary>
        /// Set in OnLayout and read in OnWrite, so OnLayout must run first; the PDF pages take
        /// their size from these attributes.
        /// </summary>
        private PrintAttributes attributes;
        private readonly string name;

        /// <summary>
        /// Left edge of all drawing, and the gap left on each side of the barcode.
        /// </summary>
        protected const float Margin = 40;

        protected LabelDocAdapter(Activity activity, string name)
        {
            Activity = activity;
            this.name = name;
        }

        protected abstract int PageCount { get; }

        protected abstract void DrawPage(Canvas canvas, int page, int pageWidth);

        public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
        {
            // Stored before the cancel check, so even a cancelled layout keeps the newest
            // attributes.
            attributes = newAttributes;
            if (cancellationSignal.IsCanceled)
            {
                callback.OnLayoutCancelled();
                return;
            }
            var info = new PrintDocumentInfo.Builder(name + ".pdf")
                .SetContentType(PrintContentType.Document)
                .SetPageCount(PageCount)
                .Build();
            callback.OnLayoutFinished(info, true);
        }

        public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
        {
            var document = new PrintedPdfDocument(Activity, attributes);
            // Every page is written, whatever ranges were asked for, and the callback reports all
            // pages.
            for (int i = 0; i < PageCount; i++)
            {
                // Checked before each page; a cancel closes the document without writing anything
                // to the destination.
                if (cancellationSignal.IsCanceled)
                {
                    document.Close();
                    callback.OnWriteCancelled();
                    return;
                }
                var page = document.StartPage(i);
                DrawPage(page.Canvas, i, page.Info.PageWidth);
                document.FinishPage(page);
            }
            var stream = new Android.Runtime.OutputStreamInvoker(new Java.IO.FileOutputStream(destination.FileDescriptor));
            document.WriteTo(stream);
            stream.Dispose();
            document.Close();
            callback.OnWriteFinished(new[] { PageRange.AllPages });
        }

        protected static Paint TextPaint(FontStyle style)
        {
            // Normal text is 28 high and any other style 16, so DrawLines steps down 42 or 24 per
            // line.
            return new Paint { Color = Color.Black, TextSize = style == FontStyle.Normal ? 28 : 16 };
        }

        /// <summary>
        /// The unit load code as a barcode with the code under it; returns the next free line.
        /// </summary>
        protected static float DrawCode(Canvas canvas, string code, int pageWidth, float y)
        {
            var barcode = BarcodeGenerator.GenerateBarcode(code, pageWidth - 2 * (int)Margin, 140);
            canvas.DrawBitmap(barcode, Margin, y, null);
            // Example: a start y of 40 and a 140-high barcode put the code text's baseline at 220,
            // and the method returns 270.
            y += barcode.Height + 40;
            canvas.DrawText(code, Margin, y, TextPaint(FontStyle.Normal));
            return y + 50;
        }

        /// <summary>
        /// Lines of text from y on; empty lines are left out. Returns the next free line.
        /// </summary>
        protected static float DrawLines(Canvas canvas, float y, FontStyle style, IEnumerable<string> lines)
        {
            var paint = TextPaint(style);
            foreach (var line in lines)
            {
                // Skipped lines take no space, so a missing value leaves no gap on the label.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                canvas.DrawText(line, Margin, y, paint);
                y += paint.TextSize * 1.5f;
            }
            return y;
        }
    }
}
