// Stand-in for Android.Views touch events: a tap touches the view (down, then up) before it clicks
// it; a Touch handler takes the touch (Handled, as in Xamarin), and then no click follows.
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
            var e = new TouchEventArgs { Event = new MotionEvent { Action = MotionEventActions.Down } };
            Touch(this, e);
            if (!e.Handled)
            {
                return false;
            }
            e = new TouchEventArgs { Event = new MotionEvent { Action = MotionEventActions.Up } };
            Touch?.Invoke(this, e);
            return true;
        }

        public partial class TouchEventArgs : EventArgs
        {
            public MotionEvent Event { get; set; }
            public bool Handled { get; set; } = true;
        }
    }
}
