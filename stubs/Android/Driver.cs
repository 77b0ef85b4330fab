// Stand-in for the parts of Android the driver side's own screens use: Html text, the key
// listener of a dialog and the margins of a view.
using System.Text.RegularExpressions;
using Android.Views;

namespace Android.Text
{
    public interface ISpanned
    {
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0
    }

    /// <summary>The text of an HTML snippet: line breaks kept, tags dropped, entities decoded.</summary>
    public static partial class Html
    {
        public static ISpanned FromHtml(string source, FromHtmlOptions flags) => new Spanned(
            System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(source ?? "", "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "")));

        partial class Spanned : ISpanned
        {
            readonly string text;

            public Spanned(string text)
            {
                this.text = text;
            }

            public override string ToString() => text;
        }
    }
}

namespace Android.Content
{
    public interface IDialogInterfaceOnKeyListener
    {
        bool OnKey(IDialogInterface dialog, Keycode keyCode, KeyEvent e);
    }
}

namespace Android.App
{
    public partial class Dialog
    {
        public Android.Content.IDialogInterfaceOnKeyListener OnKeyListener { get; private set; }

        public void SetOnKeyListener(Android.Content.IDialogInterfaceOnKeyListener listener) => OnKeyListener = listener;
    }
}

namespace Android.Views
{
    public partial class ViewGroup
    {
        public partial class MarginLayoutParams
        {
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }
}
