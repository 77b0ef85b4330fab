using System;

namespace CalvaTo
{
    /// <summary>
    /// A code read by the older camera scanner: its value and type name.
    /// </summary>
    public class MobileVisionScanResultEventArgs : EventArgs
    {
        public string Barcode { get; set; }
        public string Type { get; set; }
    }
}
