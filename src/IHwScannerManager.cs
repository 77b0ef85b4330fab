using System;

namespace CalvaTo
{
    /// <summary>
    /// A hardware barcode scanner of the device: started with a result handler, paused while the
    /// user decides something, ended when scanning is over.
    /// </summary>
    public interface IHwScannerManager
    {
        void StartScann(Action<ScanResult> handleResults);

        void EndScann();

        void Pause();
    }
}
