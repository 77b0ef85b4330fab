using Android.Widget;

namespace CalvaTo.Adapters
{
    /// <summary>
    /// The views of one terminal row, kept in the row's Tag.
    /// </summary>
    public class TerminalsAdapterViewHolder : Java.Lang.Object
    {
        public TextView Title { get; set; }
    }
}
