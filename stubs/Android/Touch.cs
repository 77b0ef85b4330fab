// Stand-in for Android.Views touch events: a tap touches the view before it clicks it; a Touch
// handler takes the touch (Handled, as in Xamarin), and then no click follows.
using System;

namespace Android.Views
{
    public partial class View
    {
        public event EventHandler<TouchEventArgs> Touch;

        /// <summary>The touch of a tap; true when a Touch handler took it.</summary>
        public bool DispatchTap()
        {
            if (Touch == null || !Enabled)
            {
                return false;
            }
            var e = new TouchEventArgs();
            Touch(this, e);
            return e.Handled;
        }

        public partial class TouchEventArgs : EventArgs
        {
            public bool Handled { get; set; } = true;
        }
    }
}
