// Stand-in for the parts of Android the driver side's own screens use: Html text, the key
// listener of a dialog, the margins of a view, the HTTP requests the host waits for.
using System;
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

        /// <summary>
        /// The back key, down and up: the key listener first; unless it takes the key, a
        /// cancelable dialog is cancelled.
        /// </summary>
        public void PressBack()
        {
            foreach (var action in new[] { KeyEventActions.Down, KeyEventActions.Up })
            {
                bool taken = OnKeyListener?.OnKey(this, Keycode.Back, new KeyEvent(action, Keycode.Back)) == true;
                if (!taken && action == KeyEventActions.Up && Cancelable)
                {
                    Cancel();
                }
            }
        }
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

namespace Android.Views
{
    /// <summary>A touch on the screen; the host's taps go to views directly.</summary>
    public partial class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; set; }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2
    }
}

namespace Android.App
{
    public partial class Activity
    {
        /// <summary>After OnStart, when the activity is made.</summary>
        protected virtual void OnPostCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        public virtual bool DispatchTouchEvent(Android.Views.MotionEvent ev) => true;
    }
}

namespace Java.Lang
{
    public partial class Object
    {
        public Class Class => Class.FromType(GetType());
    }

    public sealed partial class Class
    {
        public override string ToString() => "class " + Type.FullName;
    }
}

namespace Android.OS
{
    public partial class Bundle
    {
        public void Remove(string key) => map.Remove(key);
    }
}

namespace Android.Content
{
    public partial class Intent
    {
        public void RemoveExtra(string name) => Extras.Remove(name);
    }
}

namespace Android.App
{
    public partial class Activity
    {
        /// <summary>Every permission is granted here, so no reason is ever asked for.</summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => false;
    }
}

namespace AndroidX.Fragment.App
{
    public partial class Fragment
    {
        public string GetText(int resId) => GetString(resId);
    }
}

namespace Android.Views
{
    public partial class View
    {
        public bool HasOnClickListeners => Click != null || clickListener != null;
    }
}

namespace Android.Widget
{
    public partial class TextView
    {
        public int MaxLines { get; set; }

        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
    }

    public partial class ImageView
    {
        public bool CropToPadding { get; set; }
        public Android.Graphics.Drawables.Drawable Drawable { get; private set; }

        public void SetImageDrawable(Android.Graphics.Drawables.Drawable drawable) => Drawable = drawable;

        public void SetColorFilter(Android.Graphics.Color color)
        {
        }
    }
}

namespace Android.StandIn
{
    /// <summary>
    /// The app's HTTP requests count as work in flight, so the host waits for their answers as it
    /// waits for the main looper; requests started off the main thread are waited for too.
    /// </summary>
    public partial class HttpTracker : IObserver<System.Diagnostics.DiagnosticListener>, IObserver<System.Collections.Generic.KeyValuePair<string, object>>
    {
        static readonly HttpTracker instance = new HttpTracker();
        static bool installed;

        public static void Install()
        {
            if (!installed)
            {
                installed = true;
                System.Diagnostics.DiagnosticListener.AllListeners.Subscribe(instance);
            }
        }

        public void OnNext(System.Diagnostics.DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this);
            }
        }

        public void OnNext(System.Collections.Generic.KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
            {
                Device.OperationStarted();
            }
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                Device.OperationCompleted();
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}
