// Stand-in for the ML Kit barcode scanner (Xamarin.Google.MLKit.Vision) and the Play services tasks
// it answers with (Android.Gms.Tasks): the codes in an image are found for real with ZXing.Net,
// with value, format and bounding box; the task's listeners run on the main looper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.StandIn;
using Xamarin.Google.MLKit.Vision.Barcode.Common;
using Xamarin.Google.MLKit.Vision.Common;
using ZXing;

namespace Android.Runtime
{
    /// <summary>A java.util.List as the app receives one.</summary>
    public partial class JavaList : Java.Lang.Object, IEnumerable
    {
        readonly List<Java.Lang.Object> items;

        public JavaList(IEnumerable<Java.Lang.Object> items)
        {
            this.items = items.ToList();
        }

        public int Count => items.Count;
        public Java.Lang.Object this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    public interface IOnFailureListener
    {
        void OnFailure(Java.Lang.Exception e);
    }

    /// <summary>A finished task: listeners added to it are called on the main looper.</summary>
    public partial class Task : Java.Lang.Object
    {
        internal Task(Java.Lang.Object result, Java.Lang.Exception exception)
        {
            Result = result;
            Exception = exception;
        }

        public bool IsSuccessful => Exception == null;
        public Java.Lang.Object Result { get; }
        public Java.Lang.Exception Exception { get; }

        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            if (IsSuccessful)
            {
                Device.Post(() => listener.OnSuccess(Result));
            }
            return this;
        }

        public Task AddOnFailureListener(IOnFailureListener listener)
        {
            if (!IsSuccessful)
            {
                Device.Post(() => listener.OnFailure(Exception));
            }
            return this;
        }
    }
}

namespace Android.Gms.Common.Util.Concurrent
{
    public partial class HandlerExecutor : Java.Lang.Object, Java.Util.Concurrent.IExecutor
    {
        readonly Android.OS.Handler handler;

        public HandlerExecutor(Android.OS.Looper looper)
        {
            handler = new Android.OS.Handler(looper);
        }

        public void Execute(Java.Lang.IRunnable command) => handler.Post(command);
    }
}

namespace Xamarin.Google.MLKit.Vision.Common
{
    /// <summary>An image for the detector: its luminance and how far it is turned from upright.</summary>
    public partial class InputImage : Java.Lang.Object
    {
        InputImage(byte[] luminance, int width, int height, int rotationDegrees)
        {
            Luminance = luminance;
            Width = width;
            Height = height;
            RotationDegrees = rotationDegrees;
        }

        internal byte[] Luminance { get; }
        public int Width { get; }
        public int Height { get; }
        public int RotationDegrees { get; }

        /// <summary>A camera frame; its pixels are copied, so the app may close the image at once.</summary>
        public static InputImage FromMediaImage(Android.Media.Image image, int rotationDegrees)
        {
            // rotationDegrees is not checked in this stub: a positive value that is not a multiple
            // of 90 is rounded down by Detect (135 gives one turn), and a negative one leaves the
            // image unturned, where ML Kit accepts only 0, 90, 180 or 270 and throws
            // IllegalArgumentException otherwise.
            return new InputImage(image.Luminance.ToArray(), image.Width, image.Height, rotationDegrees);
        }
    }
}

namespace Xamarin.Google.MLKit.Vision.Barcode.Common
{
    public partial class Barcode : Java.Lang.Object
    {
        public const int FormatAllFormats = 0;
        public const int FormatCode128 = 1;
        public const int FormatCode39 = 2;
        public const int FormatCode93 = 4;
        public const int FormatCodabar = 8;
        public const int FormatDataMatrix = 16;
        public const int FormatEan13 = 32;
        public const int FormatEan8 = 64;
        public const int FormatItf = 128;
        public const int FormatQrCode = 256;
        public const int FormatUpcA = 512;
        public const int FormatUpcE = 1024;
        public const int FormatPdf417 = 2048;
        public const int FormatAztec = 4096;

        internal Barcode(string rawValue, int format, Rect boundingBox)
        {
            RawValue = rawValue;
            Format = format;
            BoundingBox = boundingBox;
        }

        public string RawValue { get; }
        /// <summary>
        /// Always the raw value in this stub, where ML Kit may give a user-friendly form that
        /// differs from the raw value.
        /// </summary>
        public string DisplayValue => RawValue;
        public int Format { get; }
        public Rect BoundingBox { get; }
    }
}

namespace Xamarin.Google.MLKit.Vision.Barcode
{
    public interface IBarcodeScanner
    {
        Android.Gms.Tasks.Task Process(InputImage image);
        void Close();
    }

    public partial class BarcodeScannerOptions : Java.Lang.Object
    {
        BarcodeScannerOptions(int[] formats)
        {
            Formats = formats;
        }

        internal int[] Formats { get; }

        public partial class Builder : Java.Lang.Object
        {
            int[] formats = { Common.Barcode.FormatAllFormats };

            public BarcodeScannerOptions Build() => new BarcodeScannerOptions(formats);
        }
    }

    public static partial class BarcodeScanning
    {
        public static IBarcodeScanner GetClient() => GetClient(new BarcodeScannerOptions.Builder().Build());

        public static IBarcodeScanner GetClient(BarcodeScannerOptions options) => new Scanner(options);

        partial class Scanner : Java.Lang.Object, IBarcodeScanner
        {
            readonly BarcodeScannerOptions options;
            bool closed;

            public Scanner(BarcodeScannerOptions options)
            {
                this.options = options;
            }

            public Android.Gms.Tasks.Task Process(InputImage image)
            {
                if (closed)
                {
                    return new Android.Gms.Tasks.Task(null, new Java.Lang.IllegalStateException("This detector is already closed!"));
                }
                // Detection runs right here on the calling thread, so Process returns only after
                // the whole image is decoded, unlike ML Kit, which returns at once and completes
                // the task in the background.
                var found = BarcodeDetector.Detect(image.Luminance, image.Width, image.Height, image.RotationDegrees, options.Formats);
                return new Android.Gms.Tasks.Task(new Android.Runtime.JavaList(found), null);
            }

            public void Close() => closed = true;
        }
    }
}

namespace Android.StandIn
{
    /// <summary>Finds the barcodes of an image with ZXing.Net, as ML Kit reports them: in the
    /// coordinates of the image turned upright, whichever way the codes lie.</summary>
    static partial class BarcodeDetector
    {
        static readonly Dictionary<int, BarcodeFormat> formats = new Dictionary<int, BarcodeFormat>
        {
            [Barcode.FormatCode128] = BarcodeFormat.CODE_128,
            [Barcode.FormatCode39] = BarcodeFormat.CODE_39,
            [Barcode.FormatCode93] = BarcodeFormat.CODE_93,
            [Barcode.FormatCodabar] = BarcodeFormat.CODABAR,
            [Barcode.FormatDataMatrix] = BarcodeFormat.DATA_MATRIX,
            [Barcode.FormatEan13] = BarcodeFormat.EAN_13,
            [Barcode.FormatEan8] = BarcodeFormat.EAN_8,
            [Barcode.FormatItf] = BarcodeFormat.ITF,
            [Barcode.FormatQrCode] = BarcodeFormat.QR_CODE,
            [Barcode.FormatUpcA] = BarcodeFormat.UPC_A,
            [Barcode.FormatUpcE] = BarcodeFormat.UPC_E,
            [Barcode.FormatPdf417] = BarcodeFormat.PDF_417,
            [Barcode.FormatAztec] = BarcodeFormat.AZTEC
        };

        internal static List<Barcode> Detect(byte[] luminance, int width, int height, int rotationDegrees, int[] wanted)
        {
            for (int turn = 0; turn < rotationDegrees / 90 % 4; turn++)
            {
                luminance = TurnClockwise(luminance, width, height);
                (width, height) = (height, width);
            }
            // Trying harder, ZXing also reads 1D codes that lie across the rows.
            var reader = new BarcodeReaderGeneric();
            reader.Options.TryHarder = true;
            reader.Options.PossibleFormats = wanted.Contains(Barcode.FormatAllFormats)
                ? formats.Values.ToList()
                : wanted.Where(formats.ContainsKey).Select(f => formats[f]).ToList();
            var found = new List<Barcode>();
            foreach (var r in reader.DecodeMultiple(new PlanarYUVLuminanceSource(luminance, width, height, 0, 0, width, height, false)) ?? new Result[0])
            {
                var points = r.ResultPoints.Select(p => (x: (int)p.X, y: (int)p.Y)).ToList();
                // ZXing gives a 1D code only the two ends of the line it read, so the code's
                // extent across that line is estimated by Bars from the neighbouring lines rather
                // than taken from the code's corners.
                if (points.Count == 2)
                {
                    points = Bars(points[0], points[1], luminance, width, height);
                }
                found.Add(new Barcode(r.Text, formats.First(f => f.Value == r.BarcodeFormat).Key,
                    new Rect(points.Min(p => p.x), points.Min(p => p.y), points.Max(p => p.x) + 1, points.Max(p => p.y) + 1)));
            }
            return found;
        }

        static byte[] TurnClockwise(byte[] data, int width, int height)
        {
            var turned = new byte[data.Length];
            for (int y = 0; y < width; y++)
            {
                for (int x = 0; x < height; x++)
                {
                    turned[y * height + x] = data[(height - 1 - x) * width + y];
                }
            }
            return turned;
        }

        /// <summary>The ends of a 1D code's read line moved out to where its bars end: as far as the
        /// lines beside it repeat its pattern of dark and light.</summary>
        static List<(int x, int y)> Bars((int x, int y) a, (int x, int y) b, byte[] data, int w, int h)
        {
            bool rows = a.y == b.y;
            if (!rows && a.x != b.x)
            {
                return new List<(int x, int y)> { a, b };
            }
            int line = rows ? a.y : a.x, lines = rows ? h : w, length = rows ? w : h;
            int from = Math.Max(0, rows ? Math.Min(a.x, b.x) : Math.Min(a.y, b.y));
            int to = Math.Min(length - 1, rows ? Math.Max(a.x, b.x) : Math.Max(a.y, b.y));
            byte At(int l, int i) => rows ? data[l * w + i] : data[i * w + l];
            var span = Enumerable.Range(from, to - from + 1).ToList();
            double threshold = span.Average(i => At(line, i));
            bool Same(int l) => span.Count(i => At(l, i) < threshold == At(line, i) < threshold) >= span.Count * 9 / 10;
            int first = line, last = line;
            while (first > 0 && Same(first - 1))
            {
                first--;
            }
            while (last < lines - 1 && Same(last + 1))
            {
                last++;
            }
            return rows ? new List<(int x, int y)> { (from, first), (to, last) } : new List<(int x, int y)> { (first, from), (last, to) };
        }
    }
}
