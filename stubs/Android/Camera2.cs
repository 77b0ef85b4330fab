// Stand-in for the camera: Android.Hardware.Camera2 (one back camera, sensor turned 90 degrees),
// Android.Media.ImageReader and Image, Android.Views.TextureView and Surface, SurfaceTexture,
// Android.Util.Size and SparseIntArray. The sensor sees the image file of the host's `camera`
// command; each such command is one frame to the targets of the session's repeating request.
// Callbacks run on the handler or executor the app gives, on the main looper without one.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.StandIn;
using Android.Util;
using Android.Views;
using SkiaSharp;

namespace Android.Content
{
    public abstract partial class Context
    {
        public const string CameraService = "camera";
    }
}

namespace Android.Hardware.Camera2
{
    public enum LensFacing
    {
        Front = 0,
        Back = 1,
        External = 2
    }

    public enum CameraTemplate
    {
        Preview = 1,
        StillCapture = 2
    }

    public enum CameraError
    {
        CameraInUse = 1,
        MaxCamerasInUse = 2,
        CameraDisabled = 3,
        CameraDevice = 4,
        CameraService = 5
    }

    public enum ControlAFMode
    {
        Off = 0,
        Auto = 1,
        ContinuousPicture = 4
    }

    public enum ControlAFTrigger
    {
        Idle = 0,
        Start = 1,
        Cancel = 2
    }

    public enum ControlAFState
    {
        Inactive = 0,
        PassiveScan = 1,
        PassiveFocused = 2,
        ActiveScan = 3,
        FocusedLocked = 4,
        NotFocusedLocked = 5
    }

    public enum ControlAEMode
    {
        Off = 0,
        On = 1,
        OnAutoFlash = 2
    }

    public enum ControlAEPrecaptureTrigger
    {
        Idle = 0,
        Start = 1,
        Cancel = 2
    }

    public enum ControlAEState
    {
        Inactive = 0,
        Searching = 1,
        Converged = 2
    }

    public partial class CameraAccessException : Java.Lang.Exception
    {
        public CameraAccessException(string message) : base(message)
        {
        }
    }

    public partial class CameraManager : Java.Lang.Object
    {
        /// <summary>
        /// Lists only the one back camera, where Android lists every camera the device has.
        /// </summary>
        public string[] GetCameraIdList() => new[] { BackCamera.Id };

        public CameraCharacteristics GetCameraCharacteristics(string cameraId)
        {
            return cameraId == BackCamera.Id ? BackCamera.Characteristics : throw new Java.Lang.IllegalArgumentException("no camera " + cameraId);
        }

        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            // Checks only that the id exists; unlike Android, which throws a SecurityException
            // without the CAMERA permission, no permission is checked here.
            GetCameraCharacteristics(cameraId);
            // Unlike Android, this never fails: the camera is always taken from whichever device
            // held it before, and OnError is never called.
            BackCamera.Open(new CameraDevice(cameraId, callback, handler));
        }
    }

    public partial class CameraCharacteristics : Java.Lang.Object
    {
        public partial class Key : Java.Lang.Object
        {
            internal Key(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }

        public static readonly Key LensFacing = new Key("android.lens.facing");
        public static readonly Key SensorOrientation = new Key("android.sensor.orientation");
        public static readonly Key ScalerStreamConfigurationMap = new Key("android.scaler.streamConfigurationMap");
        public static readonly Key FlashInfoAvailable = new Key("android.flash.info.available");
        public static readonly Key LensInfoAvailableFocalLengths = new Key("android.lens.info.availableFocalLengths");

        readonly Dictionary<Key, Java.Lang.Object> values;

        internal CameraCharacteristics(Dictionary<Key, Java.Lang.Object> values)
        {
            this.values = values;
        }

        public Java.Lang.Object Get(Key key) => values.TryGetValue(key, out var v) ? v : null;
    }

    public partial class CameraDevice : Java.Lang.Object
    {
        public abstract partial class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);
            public abstract void OnDisconnected(CameraDevice camera);
            public abstract void OnError(CameraDevice camera, CameraError error);

            public virtual void OnClosed(CameraDevice camera)
            {
            }
        }

        readonly StateCallback callback;
        readonly Handler handler;
        internal CameraCaptureSession Session;
        internal bool IsClosed;

        internal CameraDevice(string id, StateCallback callback, Handler handler)
        {
            Id = id;
            this.callback = callback;
            this.handler = handler;
        }

        public string Id { get; }

        internal void Opened() => BackCamera.Post(handler, () => callback.OnOpened(this));

        /// <summary>Another open of the camera took it from this device.</summary>
        internal void Disconnected()
        {
            Session?.Close();
            Session = null;
            BackCamera.Post(handler, () => callback.OnDisconnected(this));
        }

        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate template)
        {
            Check();
            // The template is ignored and the builder starts empty, whereas Android fills the
            // builder with the template's default settings.
            return new CaptureRequest.Builder();
        }

        /// <summary>A new session closes the one before it.</summary>
        public void CreateCaptureSession(SessionConfiguration config)
        {
            Check();
            Session?.Close();
            var session = new CameraCaptureSession(config);
            Session = session;
            // Unlike Android, the session type and outputs are not checked and configuring never
            // fails, so OnConfigureFailed is never called; OnConfigured is queued on the config's
            // executor.
            config.Run(() => config.StateCallback.OnConfigured(session));
        }

        public void Close()
        {
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;
            Session?.Close();
            Session = null;
            BackCamera.Closed(this);
            BackCamera.Post(handler, () => callback.OnClosed(this));
        }

        void Check()
        {
            if (IsClosed)
            {
                throw new Java.Lang.IllegalStateException("CameraDevice was already closed");
            }
            if (BackCamera.Device != this)
            {
                throw new CameraAccessException("CAMERA_DISCONNECTED");
            }
        }
    }

    public partial class CameraCaptureSession : Java.Lang.Object
    {
        public abstract partial class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);
            public abstract void OnConfigureFailed(CameraCaptureSession session);

            public virtual void OnClosed(CameraCaptureSession session)
            {
            }
        }

        public abstract partial class CaptureCallback : Java.Lang.Object
        {

            public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result)
            {
            }
        }

        readonly SessionConfiguration config;
        (CaptureRequest request, CaptureCallback callback, Handler handler)? repeating;
        bool closed;
        int sequence;

        internal CameraCaptureSession(SessionConfiguration config)
        {
            this.config = config;
        }

        internal bool Streaming => !closed && repeating != null;

        public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            Check();
            // Android checks that every target of the request was an output of the session and
            // throws IllegalArgumentException otherwise; this stub checks no targets. Android also
            // streams frames on its own, while here a frame comes only from each BackCamera.Show.
            repeating = (request, listener, handler);
            return ++sequence;
        }

        /// <summary>One frame of what the sensor sees now.</summary>
        public int Capture(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            Check();
            Shoot(request, listener, handler);
            return ++sequence;
        }

        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            repeating = null;
            config.Run(() => config.StateCallback.OnClosed(this));
        }

        internal void NextFrame()
        {
            var r = repeating.Value;
            Shoot(r.request, r.callback, r.handler);
        }

        void Shoot(CaptureRequest request, CaptureCallback callback, Handler handler)
        {
            long timestamp = Android.StandIn.Device.Now * 1000000;
            foreach (var target in request.Targets)
            {
                target.Receive(timestamp);
            }
            if (callback != null)
            {
                // Only OnCaptureCompleted is called, with no capture-started, progress or failure
                // callbacks as Android gives.
                BackCamera.Post(handler, () => callback.OnCaptureCompleted(this, request, new TotalCaptureResult(request)));
            }
        }

        void Check()
        {
            if (closed)
            {
                throw new Java.Lang.IllegalStateException("Session has been closed; further changes are illegal.");
            }
        }
    }

    public partial class CaptureRequest : Java.Lang.Object
    {
        public partial class Key : Java.Lang.Object
        {
            internal Key(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }

        public static readonly Key ControlAfMode = new Key("android.control.afMode");
        public static readonly Key ControlAfTrigger = new Key("android.control.afTrigger");
        public static readonly Key ControlAeMode = new Key("android.control.aeMode");
        public static readonly Key ControlAePrecaptureTrigger = new Key("android.control.aePrecaptureTrigger");

        readonly Dictionary<Key, Java.Lang.Object> values;
        internal readonly List<Surface> Targets;

        CaptureRequest(Dictionary<Key, Java.Lang.Object> values, List<Surface> targets)
        {
            this.values = values;
            Targets = targets;
        }

        public Java.Lang.Object Get(Key key) => values.TryGetValue(key, out var v) ? v : null;

        public partial class Builder : Java.Lang.Object
        {
            readonly Dictionary<Key, Java.Lang.Object> values = new Dictionary<Key, Java.Lang.Object>();
            readonly List<Surface> targets = new List<Surface>();

            public void Set(Key key, Java.Lang.Object value) => values[key] = value;

            public void AddTarget(Surface outputTarget)
            {
                if (!targets.Contains(outputTarget))
                {
                    targets.Add(outputTarget);
                }
            }

            public CaptureRequest Build() => new CaptureRequest(new Dictionary<Key, Java.Lang.Object>(values), targets.ToList());
        }
    }

    /// <summary>What the camera reports for a frame: focus locks when the request triggers it; exposure is fixed.</summary>
    public partial class CaptureResult : Java.Lang.Object
    {
        public partial class Key : Java.Lang.Object
        {
            internal Key(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }

        public static readonly Key ControlAfState = new Key("android.control.afState");
        public static readonly Key ControlAeState = new Key("android.control.aeState");

        internal CaptureResult(CaptureRequest request)
        {
            Request = request;
        }

        public CaptureRequest Request { get; }

        public Java.Lang.Object Get(Key key)
        {
            // Focus reports FocusedLocked in the very frame whose request carries the Start
            // trigger and PassiveFocused otherwise, whatever the AF mode; a real camera usually
            // scans first and reports by mode.
            if (key == ControlAfState)
            {
                var trigger = Request.Get(CaptureRequest.ControlAfTrigger);
                bool start = trigger != null && (int)trigger == (int)ControlAFTrigger.Start;
                return Java.Lang.Integer.ValueOf((int)(start ? ControlAFState.FocusedLocked : ControlAFState.PassiveFocused));
            }
            if (key == ControlAeState)
            {
                return Java.Lang.Integer.ValueOf((int)ControlAEState.Converged);
            }
            return null;
        }
    }

    public partial class TotalCaptureResult : CaptureResult
    {
        internal TotalCaptureResult(CaptureRequest request) : base(request)
        {
        }
    }
}

namespace Android.Hardware.Camera2.Params
{
    public enum SessionType
    {
        Regular = 0,
        HighSpeed = 1
    }

    public partial class StreamConfigurationMap : Java.Lang.Object
    {
        readonly Size[] sizes;

        internal StreamConfigurationMap(Size[] sizes)
        {
            this.sizes = sizes;
        }

        /// <summary>
        /// The format or class argument is ignored and the same sizes come back for each, where
        /// Android returns null for an output format the camera does not support.
        /// </summary>
        public Size[] GetOutputSizes(int format) => sizes.ToArray();
        public Size[] GetOutputSizes(Java.Lang.Class klass) => sizes.ToArray();
    }

    public partial class OutputConfiguration : Java.Lang.Object
    {
        public OutputConfiguration(Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; }
    }

    public partial class SessionConfiguration : Java.Lang.Object
    {
        public SessionConfiguration(int sessionType, IList<OutputConfiguration> outputs, Java.Util.Concurrent.IExecutor executor, CameraCaptureSession.StateCallback cb)
        {
            SessionType = sessionType;
            OutputConfigurations = outputs;
            Executor = executor;
            StateCallback = cb;
        }

        public int SessionType { get; }
        public IList<OutputConfiguration> OutputConfigurations { get; }
        public Java.Util.Concurrent.IExecutor Executor { get; }
        public CameraCaptureSession.StateCallback StateCallback { get; }

        internal void Run(Action action) => Executor.Execute(new Java.Lang.Runnable(action));
    }
}

namespace Android.Media
{
    /// <summary>Takes the camera's frames as YUV_420_888 images, at most MaxImages held at once.</summary>
    public partial class ImageReader : Java.Lang.Object
    {
        public interface IOnImageAvailableListener
        {
            void OnImageAvailable(ImageReader reader);
        }

        readonly Queue<Image> queued = new Queue<Image>();
        int acquired;
        IOnImageAvailableListener listener;
        Handler handler;
        bool closed;

        ImageReader(int width, int height, ImageFormatType format, int maxImages)
        {
            Width = width;
            Height = height;
            ImageFormat = format;
            MaxImages = maxImages;
            Surface = new Surface(this);
        }

        public static ImageReader NewInstance(int width, int height, ImageFormatType format, int maxImages) => new ImageReader(width, height, format, maxImages);

        public int Width { get; }
        public int Height { get; }
        public ImageFormatType ImageFormat { get; }
        public int MaxImages { get; }
        public Surface Surface { get; }

        public void SetOnImageAvailableListener(IOnImageAvailableListener listener, Handler handler)
        {
            lock (queued)
            {
                this.listener = listener;
                this.handler = handler;
            }
        }

        public Image AcquireNextImage()
        {
            lock (queued)
            {
                if (queued.Count == 0)
                {
                    return null;
                }
                if (acquired >= MaxImages)
                {
                    throw new Java.Lang.IllegalStateException("maxImages (" + MaxImages + ") has already been acquired, call #close before acquiring more.");
                }
                acquired++;
                return queued.Dequeue();
            }
        }

        public Image AcquireLatestImage()
        {
            lock (queued)
            {
                // Older frames that were never acquired are dropped here without counting against
                // MaxImages, so only the newest is acquired.
                while (queued.Count > 1)
                {
                    queued.Dequeue();
                }
                return AcquireNextImage();
            }
        }

        public void Close()
        {
            lock (queued)
            {
                closed = true;
                queued.Clear();
            }
        }

        /// <summary>A frame from the camera; dropped when the reader holds MaxImages already.</summary>
        internal void Receive(long timestamp)
        {
            IOnImageAvailableListener l;
            Handler h;
            lock (queued)
            {
                // A frame that arrives while the reader already holds MaxImages is silently
                // dropped.
                if (closed || queued.Count + acquired >= MaxImages)
                {
                    return;
                }
                queued.Enqueue(new Image(this, BackCamera.Frame(Width, Height), timestamp));
                l = listener;
                h = handler;
            }
            if (l != null)
            {
                BackCamera.Post(h, () => l.OnImageAvailable(this));
            }
        }

        internal void Release()
        {
            lock (queued)
            {
                acquired--;
            }
        }
    }

    public partial class Image : Java.Lang.Object
    {
        readonly ImageReader reader;
        bool closed;

        internal Image(ImageReader reader, byte[] luminance, long timestamp)
        {
            this.reader = reader;
            Luminance = luminance;
            Timestamp = timestamp;
        }

        /// <summary>The Y plane, Width bytes a row.</summary>
        internal byte[] Luminance { get; }

        public int Width => reader.Width;
        public int Height => reader.Height;
        public ImageFormatType Format => reader.ImageFormat;
        public long Timestamp { get; }

        public void Close()
        {
            if (!closed)
            {
                closed = true;
                reader.Release();
            }
        }
    }
}

namespace Android.Graphics
{
    /// <summary>The preview's texture; the stand-in draws no preview, so it keeps only its size.</summary>
    public partial class SurfaceTexture : Java.Lang.Object
    {
        public SurfaceTexture(int texName)
        {
        }

        public void SetDefaultBufferSize(int width, int height)
        {
        }
    }
}

namespace Android.Views
{
    public partial class Surface : Java.Lang.Object
    {
        readonly ImageReader reader;

        /// <summary>
        /// This surface keeps no reader, so frames sent to it go nowhere, where Android would draw
        /// them into the texture.
        /// </summary>
        public Surface(SurfaceTexture surfaceTexture)
        {
        }

        internal Surface(ImageReader reader)
        {
            this.reader = reader;
        }

        internal void Receive(long timestamp) => reader?.Receive(timestamp);
    }

    public partial class View
    {
        readonly List<IOnLayoutChangeListener> layoutChangeListeners = new List<IOnLayoutChangeListener>();

        public void AddOnLayoutChangeListener(IOnLayoutChangeListener listener) => layoutChangeListeners.Add(listener);

        /// <summary>The view's own transform; the stand-in neither turns nor scales views.</summary>
        public Matrix Matrix => new Matrix();

        /// <summary>Gives the view its size as a layout pass does and tells the layout listeners.</summary>
        internal void SetSizeByLayout(int width, int height)
        {
            int oldWidth = Width, oldHeight = Height;
            Width = width;
            Height = height;
            foreach (var l in layoutChangeListeners.ToList())
            {
                l.OnLayoutChange(this, 0, 0, width, height, 0, 0, oldWidth, oldHeight);
            }
        }
    }

    public partial class TextureView : View
    {
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }

        ISurfaceTextureListener listener;

        public TextureView(Context context) : base(context)
        {
        }

        public TextureView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextureView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs)
        {
        }

        public SurfaceTexture SurfaceTexture { get; private set; }
        public bool IsAvailable => SurfaceTexture != null;

        /// <summary>The texture comes with the first layout after the listener is set, on the main
        /// looper; a view the layout gave no size fills the screen.</summary>
        public ISurfaceTextureListener SurfaceTextureListener
        {
            // Only OnSurfaceTextureAvailable is ever called from this setter; the texture is made
            // on the next posted main-looper task rather than when the view is first drawn.
            get => listener;
            set
            {
                listener = value;
                Android.StandIn.Device.Post(() =>
                {
                    if (SurfaceTexture != null || listener == null)
                    {
                        return;
                    }
                    if (Width == 0 || Height == 0)
                    {
                        SetSizeByLayout(Resources.System.DisplayMetrics.WidthPixels, Resources.System.DisplayMetrics.HeightPixels);
                    }
                    SurfaceTexture = new SurfaceTexture(0);
                    listener.OnSurfaceTextureAvailable(SurfaceTexture, Width, Height);
                });
            }
        }

        /// <summary>The stand-in draws no preview, so the transform changes nothing on screen.</summary>
        public void SetTransform(Matrix transform)
        {
        }
    }
}

namespace Android.Util
{
    public partial class Size : Java.Lang.Object
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public override string ToString() => Width + "x" + Height;
    }

    public partial class SparseIntArray : Java.Lang.Object
    {
        readonly SortedDictionary<int, int> map = new SortedDictionary<int, int>();

        public void Append(int key, int value) => map[key] = value;
        public int Get(int key) => map.TryGetValue(key, out var v) ? v : 0;
    }
}

namespace AndroidX.Fragment.App
{
    public partial class Fragment
    {
        /// <summary>The device grants what the app asks for, as the activity does.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // No dialog is shown, and each permission is reported Granted on the next main-looper
            // task.
            Android.StandIn.Device.Post(() => OnRequestPermissionsResult(requestCode, permissions,
                permissions.Select(_ => Android.Content.PM.Permission.Granted).ToArray()));
        }
    }
}

namespace Android.OS
{
    public partial class HandlerThread
    {
        public void Join() => thread?.Join();
    }
}

namespace Android.StandIn
{
    /// <summary>The device's back camera: who has it open, and the scene before it.</summary>
    public static partial class BackCamera
    {
        public const string Id = "0";
        static readonly object gate = new object();
        static SKBitmap scene;

        internal static readonly CameraCharacteristics Characteristics = new CameraCharacteristics(new Dictionary<CameraCharacteristics.Key, Java.Lang.Object>
        {
            [CameraCharacteristics.LensFacing] = Java.Lang.Integer.ValueOf((int)Android.Hardware.Camera2.LensFacing.Back),
            [CameraCharacteristics.SensorOrientation] = Java.Lang.Integer.ValueOf(90),
            [CameraCharacteristics.FlashInfoAvailable] = false,
            [CameraCharacteristics.LensInfoAvailableFocalLengths] = new Java.Lang.ArrayObject(new[] { 4.38f }),
            [CameraCharacteristics.ScalerStreamConfigurationMap] = new StreamConfigurationMap(new[]
            {
                new Size(1920, 1080), new Size(1440, 1080), new Size(1280, 720), new Size(960, 720), new Size(640, 480), new Size(320, 240)
            })
        });

        internal static CameraDevice Device { get; private set; }

        internal static void Open(CameraDevice device)
        {
            var previous = Device;
            Device = device;
            previous?.Disconnected();
            device.Opened();
        }

        internal static void Closed(CameraDevice device)
        {
            if (Device == device)
            {
                Device = null;
            }
        }

        internal static void Post(Handler handler, Action action)
        {
            if (handler == null)
            {
                Android.StandIn.Device.Post(action);
            }
            else
            {
                handler.Post(action);
            }
        }

        /// <summary>Puts the image before the camera and, when a repeating request runs, gives one frame.
        /// Null when given, else why not.</summary>
        public static string Show(string file)
        {
            var image = SKBitmap.Decode(file) ?? throw new ArgumentException("not an image: " + file);
            lock (gate)
            {
                scene?.Dispose();
                scene = image;
            }
            var session = Device?.Session;
            if (session == null || !session.Streaming)
            {
                return "the camera is not streaming";
            }
            session.NextFrame();
            return null;
        }

        /// <summary>The Y plane of a frame of the given size: the upright scene turned a quarter
        /// counter-clockwise, as the sensor is mounted, fitted in the middle of a grey field.</summary>
        internal static byte[] Frame(int width, int height)
        {
            using var frame = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(frame))
            {
                canvas.Clear(new SKColor(128, 128, 128));
                lock (gate)
                {
                    if (scene != null)
                    {
                        float scale = Math.Min((float)width / scene.Height, (float)height / scene.Width);
                        canvas.Translate(width / 2f, height / 2f);
                        canvas.RotateDegrees(-90);
                        canvas.Scale(scale);
                        using var image = SKImage.FromBitmap(scene);
                        canvas.DrawImage(image, new SKRect(-scene.Width / 2f, -scene.Height / 2f, scene.Width / 2f, scene.Height / 2f),
                            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    }
                }
            }
            var y = new byte[width * height];
            var pixels = frame.Pixels;
            for (int i = 0; i < y.Length; i++)
            {
                var c = pixels[i];
                y[i] = (byte)((299 * c.Red + 587 * c.Green + 114 * c.Blue) / 1000);
            }
            return y;
        }
    }
}
