using Android.Util;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// Orders camera output sizes by their area.
    /// </summary>
    public class CompareSizesByArea : Java.Lang.Object, Java.Util.IComparator
    {
        public int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs)
        {
            var l = (Size)lhs;
            var r = (Size)rhs;
            return ((long)l.Width * l.Height).CompareTo((long)r.Width * r.Height);
        }
    }
}
