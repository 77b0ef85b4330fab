// Stand-in for the Zebra EMDK (Symbol.XamarinEMDK): the EMDK manager and the device's one barcode
// scanner. The host's `scan` command plays the trigger pull; the scanner then raises its data event
// if the app has it enabled with a read pending, as the real scanner does.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.StandIn;
using Symbol.XamarinEMDK.Barcode;

namespace Symbol.XamarinEMDK
{
    public partial class EMDKResults : Java.Lang.Object
    {
        public enum STATUS_CODE
        {
            Success,
            Failure
        }

        public enum EXTENDED_STATUS_CODE
        {
            None
        }

        public STATUS_CODE StatusCode { get; internal set; }
        public string StatusString => StatusCode == STATUS_CODE.Success ? "EMDK open" : "EMDK not open";
        public EXTENDED_STATUS_CODE ExtendedStatusCode => EXTENDED_STATUS_CODE.None;
        public string ExtendedStatusMessage => "";
    }

    public partial class EMDKManager : Java.Lang.Object
    {
        BarcodeManager barcodeManager;

        public interface IEMDKListener
        {
            void OnOpened(EMDKManager p0);
            void OnClosed();
        }

        public enum FEATURE_TYPE
        {
            Barcode
        }

        /// <summary>Opens EMDK; the listener gets the manager from the main looper, as on a Zebra device.</summary>
        public static EMDKResults GetEMDKManager(Context context, IEMDKListener listener)
        {
            if (!Device.IsZebra)
            {
                throw new Java.Lang.NoClassDefFoundError();
            }
            var manager = new EMDKManager();
            Device.Post(() => listener.OnOpened(manager));
            return new EMDKResults { StatusCode = EMDKResults.STATUS_CODE.Success };
        }

        public Java.Lang.Object GetInstance(FEATURE_TYPE type)
        {
            return barcodeManager ??= new BarcodeManager();
        }

        public void Release(FEATURE_TYPE type)
        {
            barcodeManager?.Release();
            barcodeManager = null;
        }

        public void Release()
        {
            Release(FEATURE_TYPE.Barcode);
        }
    }
}

namespace Symbol.XamarinEMDK.Barcode
{
    public partial class ScannerException : Java.Lang.Exception
    {
        public ScannerException(string message) : base(message)
        {
        }
    }

    public enum ScannerResults
    {
        Success,
        Failure
    }

    public partial class BarcodeManager : Java.Lang.Object
    {
        public enum DeviceIdentifier
        {
            Default
        }

        readonly List<Scanner> scanners = new List<Scanner>();

        public Scanner GetDevice(DeviceIdentifier id)
        {
            var s = new Scanner();
            scanners.Add(s);
            return s;
        }

        internal void Release()
        {
            foreach (var s in scanners)
            {
                s.Released();
            }
            scanners.Clear();
        }
    }

    public partial class StatusData : Java.Lang.Object
    {
        public enum ScannerStates
        {
            Disabled,
            Idle,
            Waiting,
            Scanning,
            Error
        }

        public StatusData(ScannerStates state)
        {
            State = state;
        }

        public ScannerStates State { get; }
    }

    public partial class ScanDataCollection : Java.Lang.Object
    {
        readonly List<ScanData> data;

        public enum LabelType
        {
            CODE128,
            EAN128,
            CODE39,
            CODE93,
            CODABAR,
            I2OF5,
            EAN13,
            EAN8,
            UPCA,
            UPCE0,
            PDF417,
            QRCODE,
            DATAMATRIX,
            AZTEC
        }

        public partial class ScanData : Java.Lang.Object
        {
            public ScanData(string data, LabelType labelType)
            {
                Data = data;
                LabelType = labelType;
            }

            public string Data { get; }
            public LabelType LabelType { get; }
        }

        public ScanDataCollection(ScannerResults result, List<ScanData> data)
        {
            Result = result;
            this.data = data;
        }

        public ScannerResults Result { get; }
        public IList<ScanData> GetScanData() => data;
    }

    /// <summary>The settings the app reads and writes back; only the ones it touches.</summary>
    public partial class ScannerConfig : Java.Lang.Object
    {
        public enum SkipOnUnSupported
        {
            None,
            Param,
            All
        }

        public enum PickList
        {
            Disabled,
            Enabled
        }

        public partial class ContinuousReadParams
        {
            public bool IsContinuousScan { get; set; }
        }

        public partial class SpecificParams
        {
            public ContinuousReadParams ContinuousRead { get; } = new ContinuousReadParams();
            public PickList PickList { get; set; }
        }

        public partial class ReaderSpecificParams
        {
            public SpecificParams CameraSpecific { get; } = new SpecificParams();
            public SpecificParams ImagerSpecific { get; } = new SpecificParams();
            public SpecificParams LaserSpecific { get; } = new SpecificParams();
        }

        public partial class ReaderParameters
        {
            public ReaderSpecificParams ReaderSpecific { get; } = new ReaderSpecificParams();
        }

        public partial class ScanParameters
        {
            public bool DecodeLEDFeedback { get; set; }
        }

        public partial class Decoder
        {
            public bool Enabled { get; set; } = true;
        }

        public partial class DecoderParameters
        {
            public Decoder Code128 { get; } = new Decoder();
        }

        public SkipOnUnSupported SkipOnUnsupported { get; set; }
        public ReaderParameters ReaderParams { get; } = new ReaderParameters();
        public ScanParameters ScanParams { get; } = new ScanParameters();
        public DecoderParameters DecoderParams { get; } = new DecoderParameters();
    }

    /// <summary>The device's scanner. Events come on the main looper.</summary>
    public partial class Scanner : Java.Lang.Object
    {
        ScannerConfig config = new ScannerConfig();
        bool released;

        /// <summary>The scanner object the app got last; the host's trigger acts on it.</summary>
        public static Scanner Current { get; private set; }

        public partial class DataEventArgs : EventArgs
        {
            public DataEventArgs(ScanDataCollection p0)
            {
                P0 = p0;
            }

            public ScanDataCollection P0 { get; }
        }

        public partial class StatusEventArgs : EventArgs
        {
            public StatusEventArgs(StatusData p0)
            {
                P0 = p0;
            }

            public StatusData P0 { get; }
        }

        public event EventHandler<DataEventArgs> Data;
        public event EventHandler<StatusEventArgs> Status;

        internal Scanner()
        {
            Current = this;
        }

        public bool IsEnabled { get; private set; }
        public bool IsReadPending { get; private set; }

        public void Enable()
        {
            Check();
            IsEnabled = true;
            RaiseStatus(StatusData.ScannerStates.Idle);
        }

        public void Disable()
        {
            Check();
            IsEnabled = false;
            IsReadPending = false;
            RaiseStatus(StatusData.ScannerStates.Disabled);
        }

        public void Read()
        {
            Check();
            if (!IsEnabled)
            {
                throw new ScannerException("Scanner is not enabled");
            }
            if (IsReadPending)
            {
                throw new ScannerException("A read is already pending");
            }
            IsReadPending = true;
            RaiseStatus(StatusData.ScannerStates.Waiting);
        }

        public ScannerConfig GetConfig()
        {
            Check();
            return config;
        }

        public void SetConfig(ScannerConfig config)
        {
            Check();
            this.config = config;
        }

        /// <summary>The trigger: reads a code when a read is pending. Null when read, else why not.</summary>
        public string Trigger(string code, ScanDataCollection.LabelType labelType)
        {
            if (released || !IsEnabled || !IsReadPending)
            {
                return "the scanner is not reading";
            }
            if (labelType == ScanDataCollection.LabelType.CODE128 && !config.DecoderParams.Code128.Enabled)
            {
                return "the scanner's CODE128 decoder is off";
            }
            IsReadPending = false;
            RaiseStatus(StatusData.ScannerStates.Scanning);
            var data = new List<ScanDataCollection.ScanData> { new ScanDataCollection.ScanData(code, labelType) };
            Device.Post(() => Data?.Invoke(this, new DataEventArgs(new ScanDataCollection(ScannerResults.Success, data))));
            RaiseStatus(StatusData.ScannerStates.Idle);
            return null;
        }

        internal void Released()
        {
            IsEnabled = false;
            IsReadPending = false;
            released = true;
            if (Current == this)
            {
                Current = null;
            }
        }

        void Check()
        {
            if (released)
            {
                throw new ScannerException("Scanner released");
            }
        }

        void RaiseStatus(StatusData.ScannerStates state)
        {
            Device.Post(() => Status?.Invoke(this, new StatusEventArgs(new StatusData(state))));
        }
    }
}
