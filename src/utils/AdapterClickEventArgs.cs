/*
 * Event data carrying a clicked view and its adapter position.
 */
using System;
using Android.Views;

namespace CalvaTo.utils
{

    public class AdapterClickEventArgs : EventArgs
    {
        public View View { get; set; }
        public int Position { get; set; }
    }
}
