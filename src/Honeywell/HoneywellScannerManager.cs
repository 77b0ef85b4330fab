using System;
using Android.OS;

namespace CalvaTo.Honeywell
{
    /// <summary>
    /// The Honeywell scanner. Its library is not in this build, so the manager only tells whether
    /// the device is a Honeywell one; on this device it is not.
    /// </summary>
    public class HoneywellScannerManager : IHwScannerManager
    {
        public static bool IsHoneywell()
        {
            bool honeywell = string.Equals(Build.Manufacturer, "Honeywell", StringComparison.OrdinalIgnoreCase);
            Utils.Log(NLog.Level.INFO, $"Laitteen valmistaja {Build.Manufacturer}, Honeywell: {honeywell}");
            return honeywell;
        }

        public void StartScann(Action<ScanResult> handleResults)
        {
            Utils.Log(NLog.Level.WARN, "Honeywell-lukijaa ei ole tässä laitteessa");
        }

        public void EndScann()
        {
        }

        public void Pause()
        {
        }
    }
}
