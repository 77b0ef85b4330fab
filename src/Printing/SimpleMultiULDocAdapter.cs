/*
 * Prints a list of unit load labels as one document, one label per page, each drawn the same way
 * as a single label.
 */
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using static CalvaTo.Managers.TrmUnitLoadMngr;

namespace CalvaTo.Printing
{
    /// <summary>
    /// Many unit load labels in one document, one a page.
    /// </summary>
    internal class SimpleMultiULDocAdapter : LabelDocAdapter
    {
        private readonly List<UnitLoadPrint> prints;

        public SimpleMultiULDocAdapter(Activity activity, List<UnitLoadPrint> prints) : base(activity, "Kuljetusyksiköt")
        {
            this.prints = prints;
        }

        protected override int PageCount => prints.Count;

        protected override void DrawPage(Canvas canvas, int page, int pageWidth)
        {
            // The page index picks the label: page n is prints[n], and PageCount keeps n in range.
            SimpleUnitLoadDocAdapter.DrawLabel(canvas, prints[page], pageWidth);
        }
    }
}
