/*
 * Drives a Zebra device's built-in barcode scanner through the EMDK library and hands each decoded
 * barcode to a callback as a ScanResult. TryInit asks EMDK for a manager, which arrives later
 * through the listener wrapper's OnOpened callback and is kept in zebraEmdkManager. On first use,
 * StartScann stores the callback, fetches the barcode feature, enables the default scanner and
 * configures continuous reading; later calls only re-enable it. Reads are chained: each time the
 * scanner reports Idle, another Read is issued, and Data events become ScanResult values. Pause
 * and ContinueHwScanner toggle the scanner, while EndScann releases the barcode feature so the
 * next StartScann rebuilds it.
 */
using Android.App;
using Android.Util;
using Symbol.XamarinEMDK;
using Symbol.XamarinEMDK.Barcode;

namespace CalvaTo.Zebra
{
    /// <summary>
    /// Java-side listener that forwards EMDK open and close callbacks to .NET events, so
    /// ZebraManager can subscribe with ordinary methods.
    /// </summary>
    internal class ZebraEMDKListenerWrapper : Java.Lang.Object, EMDKManager.IEMDKListener
    {

        public event Action<EMDKManager> OnEmdkOpened;
        public event Action OnEmdkClosed;

        public void OnClosed()
        {
            OnEmdkClosed?.Invoke();
        }


        public void OnOpened(EMDKManager p0)
        {
            OnEmdkOpened?.Invoke(p0); ;
        }
    }

    public class ZebraManager : IHwScannerManager
    {
        public bool IsZebraHwScannerInUse { get; set; } = true;

        ZebraEMDKListenerWrapper zebraEMDKListenerWrapper;
        EMDKManager zebraEmdkManager;
        Scanner zebraHwScanner;
        BarcodeManager zebraBarcodeManager;
        Action<(int, AndroidX.Fragment.App.Fragment, string)> ShowFragment;
      
        /// <summary>
        /// UseZebra here depends only on availability, because IsZebraHwScannerInUse is still its
        /// default true. Availability reflects the status of the open request, not whether OnOpened
        /// has fired yet.
        /// </summary>
        internal static ZebraManager TryInit()
        {

    
            var zeb = new ZebraManager();
            zeb.ZebraInit();
            return zeb.UseZebra ? zeb : null;


        }


        private ZebraManager()
        {
        }

        /// <summary>
        /// Set by StartScann and kept across calls, so a later StartScann(null) reuses the previous
        /// callback.
        /// </summary>
        Action<ScanResult> HandleResults { get; set; } = null;
        public bool IsZebraHwScannerAvailable { get; private set; }

        public bool UseZebra
        {
            get
            {
                return IsZebraHwScannerAvailable && IsZebraHwScannerInUse;
            }
        }

        public void StartScann(Action<ScanResult> handleResults)
        {

            if (handleResults != null)
            {
                Utils.Log(NLog.Level.INFO, $"Startscann ZebraManager, setting HandleResults");
                HandleResults = handleResults;
            }
            else
            {
                Utils.Log(NLog.Level.INFO, $"Startscann ZebraManager, HandleResults set {HandleResults != null}");

            }
            // If the EMDK manager has not opened yet, InitHwScanner does nothing and the scanner
            // stays null, so a later StartScann retries initialization.
            if (zebraHwScanner == null)
            {
                InitHwScanner();
            }
            else
            {
                ContinueHwScanner();
            }
        }

        public void EndScann()
        {
            DeinitHwScanner();
        }

        /// <summary>
        /// Only the two Java class-loading errors, raised when the EMDK library is missing, are
        /// caught and mark the scanner unavailable; other exceptions reach the caller.
        /// </summary>
        public void ZebraInit()
        {
            try
            {
                zebraEMDKListenerWrapper = new ZebraEMDKListenerWrapper();
                zebraEMDKListenerWrapper.OnEmdkOpened += OnEmdkOpened;
                zebraEMDKListenerWrapper.OnEmdkClosed += OnEmdkClosed;

                Utils.Log(NLog.Level.INFO, $"Trying to initialize zebra");

                var results = EMDKManager.GetEMDKManager(Application.Context, zebraEMDKListenerWrapper);
                Utils.Log(NLog.Level.INFO, results.StatusString);
                Utils.Log(NLog.Level.INFO, results.ExtendedStatusCode.ToString());
                Utils.Log(NLog.Level.INFO, results.ExtendedStatusMessage);
                if (results.StatusCode != EMDKResults.STATUS_CODE.Success)
                {
                    Utils.Log(NLog.Level.INFO, $"Zebra initialization not succesfull");
                    IsZebraHwScannerAvailable = false;
                }
                else
                {
                    Utils.Log(NLog.Level.INFO, $"Zebra initialization succesfull");
                    IsZebraHwScannerAvailable = true;
                }


            }
            catch (Java.Lang.NoClassDefFoundError e)
            {
                Utils.Log(NLog.Level.INFO, (e as Java.Lang.Throwable).Message);
                IsZebraHwScannerAvailable = false;
            }
            catch (Java.Lang.ClassNotFoundException e)
            {
                Utils.Log(NLog.Level.INFO, (e as Java.Lang.Throwable).Message);
                IsZebraHwScannerAvailable = false;
            }

        }


        public void OnEmdkOpened(EMDKManager emdkManager)
        {
            zebraEmdkManager = emdkManager;
        }
        /// <summary>
        /// After this, InitHwScanner and DeinitHwScanner both do nothing until a new manager is
        /// opened.
        /// </summary>
        public void OnEmdkClosed()
        {
 
            if (zebraEmdkManager != null)
            {
                zebraEmdkManager.Release();
                zebraEmdkManager = null;
            }
        }
        private void InitHwScanner()
        {
            // Runs only once the EMDK manager is open and the barcode feature has not been
            // fetched. DeinitHwScanner clears zebraBarcodeManager so this can run again.
            if (zebraEmdkManager != null && zebraBarcodeManager == null)
            {

                try
                {
                    zebraBarcodeManager = (BarcodeManager)zebraEmdkManager.GetInstance(EMDKManager.FEATURE_TYPE.Barcode);

                    zebraHwScanner = zebraBarcodeManager.GetDevice(BarcodeManager.DeviceIdentifier.Default);

                    if (zebraHwScanner != null)
                    {
                        zebraHwScanner.Data += HandleZebraHwScanner_Data;
                        zebraHwScanner.Status += ZebraHwScanner_Status;
                        zebraHwScanner.Enable();

                        var config = zebraHwScanner.GetConfig();

                        // Continuous scanning is switched on for the camera, imager and laser
                        // readers, so whichever engine the device uses keeps decoding.
                        config.ReaderParams.ReaderSpecific.CameraSpecific.ContinuousRead.IsContinuousScan = true;
                        config.ReaderParams.ReaderSpecific.ImagerSpecific.ContinuousRead.IsContinuousScan = true;
                        config.ReaderParams.ReaderSpecific.LaserSpecific.ContinuousRead.IsContinuousScan = true;
                        config.SkipOnUnsupported = ScannerConfig.SkipOnUnSupported.None;
                        config.ScanParams.DecodeLEDFeedback = true;

                       config.ReaderParams.ReaderSpecific.ImagerSpecific.PickList = ScannerConfig.PickList.Enabled;
                     

                        config.DecoderParams.Code128.Enabled = true;
                        zebraHwScanner.SetConfig(config);

                    }
                }
                catch (ScannerException)
                {
                }
                catch (Exception e)
                {
                    Utils.Log(e);
                }

            }

        }

        private void ZebraHwScanner_Status(object sender, Scanner.StatusEventArgs e)
        {
            // Idle status is where the read loop restarts. A new Read is queued only when the
            // scanner is enabled and none is pending, and a ScannerException here drops that
            // restart.
            var state = e.P0.State;
            if (state == Symbol.XamarinEMDK.Barcode.StatusData.ScannerStates.Idle)
            {
                try
                {
                    if (zebraHwScanner.IsEnabled && !zebraHwScanner.IsReadPending)
                    {
                        zebraHwScanner.Read();
                    };

                }
                catch (ScannerException)
                {
                }
            }

        }

        private void HandleZebraHwScanner_Data(object sender, Scanner.DataEventArgs e)
        {
            Utils.Log(NLog.Level.INFO, "Handling HandleZebraHwScanner_Data");
            try
            {
                var scanDataCollection = e.P0;
                if (scanDataCollection != null && scanDataCollection.Result == Symbol.XamarinEMDK.Barcode.ScannerResults.Success)
                {
                    // When one event carries several decoded items, only the last is kept and
                    // reported.
                    var scanData = scanDataCollection.GetScanData();

                    ScanDataCollection.ScanData? item = null;
                    foreach (var d in scanData)
                    {
                        item = d;
                    }
                    if (item == null) return;

                    var barcode = item.Data;
                    var scannerSource = item.LabelType.ToString();

                    var currentResult = new ScanResult() { Barcode = barcode, BarcodeType = scannerSource };
                    HandleResults(currentResult);
                }
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
        }

        public void DeinitHwScanner()
        {
            Utils.Log(NLog.Level.INFO, "DeinitHwScanner");
            // Nothing is released unless the EMDK manager is open. The fields are cleared
            // afterwards so the next StartScann goes through InitHwScanner again.
            if (zebraEmdkManager != null)
            {
                if (zebraHwScanner != null)
                {
                    try
                    {
                        zebraHwScanner.Data -= HandleZebraHwScanner_Data;
                        zebraHwScanner.Status -= ZebraHwScanner_Status;
                        zebraHwScanner.Disable();
                    }
                    catch (ScannerException e)
                    {
                    }
                }
                if (zebraBarcodeManager != null)
                {
                    // Releases only the barcode feature; the EMDK manager itself stays open until
                    // OnEmdkClosed.
                    zebraEmdkManager.Release(EMDKManager.FEATURE_TYPE.Barcode);
                }
                zebraBarcodeManager = null;
                zebraHwScanner = null;
            }
        }

        /// <summary>
        /// Disables without unsubscribing or releasing anything, so ContinueHwScanner or the next
        /// StartScann re-enables the same scanner object.
        /// </summary>
        public void Pause()
        {
            try
            {
                if (zebraHwScanner != null)
                {
                    zebraHwScanner.Disable();
                }
            }
            catch (Exception e)
            {
                Utils.Log(e);
            }
        }

        public void ContinueHwScanner()
        {
            if (zebraHwScanner != null)
            {
                zebraHwScanner.Enable();
            }
        }
    }
}
