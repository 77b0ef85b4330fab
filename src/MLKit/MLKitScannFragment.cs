/*
 * Runs an Android Camera2 preview for barcode scanning. It picks a back camera and a preview size,
 * opens the device on a background handler thread, and creates a session whose requests feed both
 * the on-screen TextureView and a YUV ImageReader handed to Listeners.MLKitImageAvailableListener.
 * ConfigureTransform scales the preview to the view and records how the two sizes relate in DSR
 * and ScaleDims. MLKitBCG.CalcCoefficients then turns those into static factors that MLKitBCG.Draw
 * uses to map barcode boxes from image coordinates onto the GraphicOverlay and to invoke
 * ScanHandler. Much of the state is static and tied to Current, the most recently constructed or
 * resumed instance, and most UI calls are delegated to the shared ScanningManager.ScannUINotifs
 * helper. OnResume starts the background thread before opening the camera, and OnPause closes the
 * camera before stopping that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Java.Lang;
using Xamarin.Google.MLKit.Vision.Barcode.Common;

using Android;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// Several camera fields are public because the Listeners objects are constructed with this
    /// fragment and work on it. The class also implements IScannFragmentUIControl, so
    /// ScanningManager code can drive its title, messages and try-again buttons.
    /// </summary>
    public class MLKitScannFragment : AndroidX.Fragment.App.Fragment, View.IOnClickListener, ScanningManager.IScannFragmentUIControl
    {

        /// <summary>
        /// Maps a display rotation to a degree value for GetOrientation: 0 maps to 90, 90 maps to
        /// 0, 180 maps to 270 and 270 maps to 180. It is static and refilled on every OnCreate;
        /// refilling writes the same four keys, so repeated calls leave it unchanged.
        /// </summary>
        private static readonly SparseIntArray ORIENTATIONS = new SparseIntArray();
        /// <summary>
        /// The same request code is used when permission is requested and when filtering results in
        /// OnRequestPermissionsResult.
        /// </summary>
        public static readonly int REQUEST_CAMERA_PERMISSION = 1;
        private static readonly string FRAGMENT_DIALOG = "dialog";
        private static readonly string TAG = "Camera2BasicFragment";

        // Max preview dimensions for camera
        private static readonly int MAX_PREVIEW_WIDTH = 1920;
        /// <summary>
        /// CameraSetup applies these caps after doubling the display size, so they bound the
        /// largest preview that ChooseOptimalSize may pick.
        /// </summary>
        private static readonly int MAX_PREVIEW_HEIGHT = 1080;

        /// <summary>
        /// StudyDimensions stores TestInd - TestStep as CamOutputId; with the initial values that
        /// is 7 - 1 = 6.
        /// </summary>
        private static int TestInd = 7;
        public static int TestStep = 1;
        /// <summary>
        /// Static, so text from StudyDimensions keeps accumulating across every fragment instance
        /// in the process.
        /// </summary>
        private static string confsString = "";
        /// <summary>
        /// The constructor assigns the static handlers inside this lock, and OnDestroy enters the
        /// same monitor.
        /// </summary>
        public static object CreateDestroyLock = new object();


        /// <summary>
        /// Values for mState. TakePictureFromPreview, LockFocus, RunPrecaptureSequence and
        /// UnlockFocus set them before submitting a capture that reports to mCaptureCallback.
        /// </summary>
        public const int STATE_PREVIEW = 0;
        public const int STATE_WAITING_LOCK = 1;
        public const int STATE_WAITING_PRECAPTURE = 2;
        public const int STATE_WAITING_NON_PRECAPTURE = 3;
        public const int STATE_PICTURE_TAKEN = 4;
        public const int STATE_PREVIEW_PICTURE_TAKEN = 5;

        /// <summary>
        /// Created in OnCreate and attached to the texture view in OnResume only when its surface
        /// is not yet available.
        /// </summary>
        private Listeners.SurfaceTextureListener mSurfaceTextureListener;

        /// <summary>
        /// Chosen in SetUpCameraOutputs. While it stays null, OpenCamera returns without opening
        /// anything.
        /// </summary>
        private string mCameraId;
        public AutoFitTextureView mTextureView;
        public CameraCaptureSession mCaptureSession;
        public CameraDevice mCameraDevice;
        public Size mPreviewSize;
        private Listeners.CameraStateListener mStateCallback;
        /// <summary>
        /// A single permit guards opening and closing. OpenCamera takes it with a timeout and, in
        /// the code shown, gives it back only on CameraAccessException. CloseCamera takes it and
        /// releases it in its finally block.
        /// </summary>
        public Java.Util.Concurrent.Semaphore mCameraOpenCloseLock = new Java.Util.Concurrent.Semaphore(1);
        private HandlerThread mBackgroundThread;
        /// <summary>
        /// This handler is passed to OpenCamera, the ML Kit image reader listener, the session
        /// executor and every capture call. It is null whenever the background thread is stopped.
        /// </summary>
        public Handler mBackgroundHandler;

        private ImageReader mImageReader;
        /// <summary>
        /// Created per session in CreateCameraPreviewSession at the preview size, and closed and
        /// nulled in CloseCamera.
        /// </summary>
        public ImageReader mMLKitImageReader;
        private Button btnTryAgain;
        private Button btnCancel;
        private TextView infoBar;

        private TextView notificationTextView;
        public Java.IO.File mFile;
        private Listeners.MLKitImageAvailableListener mMLKitImgAvailListener;

        public CaptureRequest.Builder mPreviewRequestBuilder;
        public CaptureRequest mPreviewRequest;
        /// <summary>
        /// Holds one of the STATE_ constants. It is written here before each capture request so
        /// that mCaptureCallback can tell which step of the capture sequence a result belongs to.
        /// </summary>
        public int mState;
        /// <summary>
        /// Filled from the camera characteristics in CameraSetup. SetAutoFlash changes the request
        /// only when this is true.
        /// </summary>
        private bool mFlashSupported;
        private int mSensorOrientation;
        public Listeners.CameraCaptureListener mCaptureCallback;

        private TextureChangeListener textureChangeListener;
        /// <summary>
        /// ConfigureTransform sets this only to Y. For C2 and C3 layouts it keeps its earlier
        /// value, which for a new fragment is the enum default X. CalcCoefficients picks its
        /// formulas from it.
        /// </summary>
        public SclngType ScalingType;
        /// <summary>
        /// SB is never cleared. Each StudyDimensions call appends to it and then appends its whole
        /// accumulated text to confsString.
        /// </summary>
        private Java.Lang.StringBuilder SB = new Java.Lang.StringBuilder();

        private CaptureRequest.Builder stillCaptureBuilder;

        public TextView mTitle { get; set; }
        public TextView mData { get; set; }
        public TextView mInfoBar { get; set; }

        /// <summary>
        /// Set by every constructor and by OnResume. MLKitBCG reads the preview size, texture view,
        /// DSR, ScaleDims and ScalingType through it, and ReshowActionBar reads its Activity.
        /// </summary>
        public static MLKitScannFragment Current { get; set; }
        /// <summary>
        /// Static, so the most recent constructor's handler receives every result reported by
        /// MLKitBCG.Draw and DrawSim.
        /// </summary>
        public static Action<ScanResultEventArgs> ScanHandler { get; set; }
        public static ScanningManager.CancelHandler CancelHandler { get; set; }

        /// <summary>
        /// Reset to false each time the view is created.
        /// </summary>
        public bool UserWantsToStopScanning { get; set; }

        /// <summary>
        /// Shares _running with ContinueScanning, PauseScanning and Stop. It is set true in
        /// OnResume and false in OnPause, and BarcodeGraphicTracker_OnBarcodeDetected returns early
        /// while it is false.
        /// </summary>
        public bool Running
        {
            get { return _running; }
            set { _running = value; }
        }

        private CameraSourcePreview mPreview;
        public GraphicOverlay mGraphicOverlay;

        private Listeners.CameraCaptureSessionCallback mCaptureSessionCallBack;
        private CaptureRequest.Builder mlKitCaptureBuilder;

        private string titleTxt = "Lue kollilappu";
        private string dataTxt = string.Empty;

        /// <summary>
        /// Static copy of the constructor flag; the restart stash also keeps it so that a
        /// system-recreated fragment gets the same value.
        /// </summary>
        private static bool removeCode128IdentifierFromResult;

        // Restart storing (protects from phone orientation change)
        private static RestartFragmentStash ReStartStash;
        /// <summary>
        /// Created lazily by the private ShowScannerNotification overload and reused afterwards;
        /// only its Interval changes between messages.
        /// </summary>
        private System.Timers.Timer notificationTimer;
        private bool _running;

        /// <summary>
        /// Static and replaced by each constructor. Its pause and continue callbacks are bound to
        /// the instance that created it, so earlier instances lose their link to it.
        /// </summary>
        private static ScanningManager.ScannUINotifs mUINotifs;

        /// <summary>
        /// Set by RestoreUI and consumed by the next OnResume, which restores the UI only once per
        /// request.
        /// </summary>
        private bool _restoreUI;

        // Required by Java class
        public MLKitScannFragment(IntPtr ptr, Android.Runtime.JniHandleOwnership jniHandleOwnership) : base(ptr, jniHandleOwnership)
        {
            // The JNI handle constructor does not touch ScanHandler, CancelHandler or the stash.
            // It only marks this instance as Current and binds a new notification helper to it.
            ClearUIOnStop = true;
            Current = this;

            mUINotifs = new ScanningManager.ScannUINotifs(this, () => PauseScanning(), () => ContinueScanning());
        }

        /// <summary>
        /// The parameterless constructor is the one the system uses when recreating the fragment,
        /// for example after rotation. It relies on the static stash from an earlier construction
        /// and uses empty handlers if none was made.
        /// </summary>
        public MLKitScannFragment()
           : this(ReStartStash?.ScanHandler, ReStartStash?.PRemoveCode128IdentifierFromResult ?? false, ReStartStash?.Ch)
        { }

        /// <summary>
        /// Stores the arguments in the restart stash first, so that a later parameterless
        /// construction, for example after rotation, sees the same handler, flag and cancel
        /// handler.
        /// </summary>
        public MLKitScannFragment(Action<ScanResultEventArgs> scanHandler, bool pRemoveCode128IdentifierFromResult, ScanningManager.CancelHandler? ch = null)
        {
            ReStartStash = new RestartFragmentStash()
            {
                ScanHandler = scanHandler,
                PRemoveCode128IdentifierFromResult = pRemoveCode128IdentifierFromResult,
                Ch = ch
            };

            ClearUIOnStop = true;
            // The static assignments are grouped under CreateDestroyLock, which OnDestroy also
            // enters.
            lock (CreateDestroyLock)
            {
                ScanHandler = scanHandler;

                CancelHandler = ch;
                if (CancelHandler != null)
                {
                    // Gives the cancel handler a back-reference, so that cancel handling can reach
                    // the fragment that owns the button.
                    CancelHandler.ScannFragment = this;
                }

                removeCode128IdentifierFromResult = pRemoveCode128IdentifierFromResult;

                Current = this;

                mUINotifs = new ScanningManager.ScannUINotifs(this, () => PauseScanning(), () => ContinueScanning());
            }
        }

        /// <summary>
        /// Holds constructor arguments between instances; the static field ReStartStash keeps only
        /// the latest set.
        /// </summary>
        private class RestartFragmentStash
        {
            public Action<ScanResultEventArgs> ScanHandler { get; set; }
            public bool PRemoveCode128IdentifierFromResult { get; set; }
            public ScanningManager.CancelHandler Ch { get; set; }
        }

        public ImageReader ImgReader
        {
            get
            {
                return mImageReader;
            }
        }

        /// <summary>
        /// The matrix most recently applied to the texture view by ConfigureTransform.
        /// </summary>
        public Android.Graphics.Matrix TransformMatrix { get; private set; }
        /// <summary>
        /// True when the display rotation and the sensor orientation differ by 90 degrees. In that
        /// case CameraSetup swaps width and height before choosing a preview size.
        /// </summary>
        public bool SwappedDimensions { get; private set; }

        /// <summary>
        /// Posts the toast to the UI thread through ShowToastRunnable, using the application
        /// context. When the fragment is detached and Activity is null, nothing is shown.
        /// </summary>
        public void ShowToast(string text)
        {
            if (Activity != null)
            {
                Activity.RunOnUiThread(new ShowToastRunnable(Activity.ApplicationContext,
                        text));
            }
        }

        /**
         * Given {@code choices} of {@code Size}s supported by a camera, choose the smallest one that
         * is at least as large as the respective texture view size, and that is at most as large as
         * the respective max size, and whose aspect ratio matches with the specified value. If such
         * size doesn't exist, choose the largest one that is at most as large as the respective max
         * size, and whose aspect ratio matches with the specified value.
         *
         * @param choices           The list of sizes that the camera supports for the intended output
         *                          class
         * @param textureViewWidth  The width of the texture view relative to sensor coordinate
         * @param textureViewHeight The height of the texture view relative to sensor coordinate
         * @param maxWidth          The maximum width that can be chosen
         * @param maxHeight         The maximum height that can be chosen
         * @param aspectRatio       The aspect ratio
         * @return The optimal {@code Size}, or an arbitrary one if none were big enough
         */
        private static Size ChooseOptimalSize(Android.Util.Size[] choices, int textureViewWidth,
            int textureViewHeight, int maxWidth, int maxHeight, Android.Util.Size aspectRatio)
        {
            // Each option within the max limits is sorted into lists by aspect match and by size.
            // Returns are tried in this order: the smallest aspect-matching option that is big
            // enough, the largest aspect-matching option that is not, then the same two choices
            // ignoring aspect, and finally choices[0]. An empty choices array makes choices[0]
            // throw.
            MLKitUtils.PrintOut(choices, "Selected camera output choises:");
            // Collect the supported resolutions that are at least as big as the preview Surface
            List<Size> bigEnough = new List<Size>();
            // Collect the supported resolutions that are smaller than the preview Surface
            List<Size> notBigEnough = new List<Size>();
            List<Size> tallBigEnough = new List<Size>();
            List<Size> tallNotBigEnough = new List<Size>();
            List<Size> big = new List<Size>();
            List<Size> notBig = new List<Size>();

            int w = aspectRatio.Width;
            int h = aspectRatio.Height;
            for (int i = 0; i < choices.Length; i++)
            {
                Android.Util.Size option = choices[i];
                if (option.Width <= maxWidth && option.Height <= maxHeight)
                {
                    // The aspect test uses integer division and needs an exact match. With aspect
                    // 4000x3000, the option 1440x1080 gives 1440*3000/4000 = 1080 and matches,
                    // while 1920x1080 gives 1440 and does not. For a rotated preview of 1920x1080,
                    // 1440x1080 is too narrow, goes to notBigEnough, and is returned as the
                    // largest aspect match.
                    if (option.Height == option.Width * h / w)
                    {
                        if (option.Width >= textureViewWidth &&
                            option.Height >= textureViewHeight)
                        {
                            bigEnough.Add(option);
                        }
                        else
                        {
                            notBigEnough.Add(option);
                        }
                    }
                    if (option.Height > option.Width)
                    {
                        if (option.Width >= textureViewWidth &&
                            option.Height >= textureViewHeight)
                        {
                            tallBigEnough.Add(option);
                        }
                        else
                        {
                            tallNotBigEnough.Add(option);
                        }
                    }

                    // These two lists ignore aspect ratio and are used only when no option within
                    // the limits matches the ratio.
                    if (option.Width >= textureViewWidth &&
                            option.Height >= textureViewHeight)
                    {
                        big.Add(option);
                    }
                    else
                    {
                        notBig.Add(option);
                    }

                }
            }

            // Pick the smallest of those big enough. If there is no big enough resolution, pick the
            // largest of not big enough.
            if (bigEnough.Count > 0)
            {
                // Minimum and maximum are taken under CompareSizesByArea, and the result is cast
                // back from the Java object the collection returns.
                return (Size)Java.Util.Collections.Min(bigEnough, new CompareSizesByArea());
            }
            else if (notBigEnough.Count > 0)
            {
                return (Size)Java.Util.Collections.Max(notBigEnough, new CompareSizesByArea());
            }

            else if (big.Count > 0)
            {
                return (Size)Java.Util.Collections.Min(big, new CompareSizesByArea());
            }
            else if (notBig.Count > 0)
            {
                return (Size)Java.Util.Collections.Max(notBig, new CompareSizesByArea());

            }
            else
            {
                // Reached when no option fits inside maxWidth by maxHeight.
                Utils.Log(NLog.Level.INFO, $"Couldn't find any suitable preview size, defaulting to {choices[0].Width} {choices[0].Height}");
                Log.Error(TAG, "Couldn't find any suitable preview size");
                return choices[0];
            }
        }


        /// <summary>
        /// The listeners are created here, before OnResume can call OpenCamera or install the
        /// surface listener.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            mStateCallback = new Listeners.CameraStateListener(this);
            mSurfaceTextureListener = new Listeners.SurfaceTextureListener(this);

            ORIENTATIONS.Append((int)SurfaceOrientation.Rotation0, 90);
            ORIENTATIONS.Append((int)SurfaceOrientation.Rotation90, 0);
            ORIENTATIONS.Append((int)SurfaceOrientation.Rotation180, 270);
            ORIENTATIONS.Append((int)SurfaceOrientation.Rotation270, 180);
        }

        /// <summary>
        /// Resets the stop flag, binds the layout views, links the preview to this fragment and its
        /// overlay, and starts with Cancel visible and Try Again hidden. Both this Click
        /// subscription and the listener set in OnViewCreated lead to BtnCancel_Click.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            UserWantsToStopScanning = false;
            View view = inflater.Inflate(Resource.Layout.camera2basic, container, false);

            mPreview = view.FindViewById<CameraSourcePreview>(Resource.Id.preview);
            mGraphicOverlay = view.FindViewById<GraphicOverlay>(Resource.Id.graphicOverlay);
            mTitle = view.FindViewById<Android.Widget.TextView>(Resource.Id.scanner_title);
            mData = view.FindViewById<Android.Widget.TextView>(Resource.Id.scanner_text);
            mInfoBar = view.FindViewById<Android.Widget.TextView>(Resource.Id.scanner_infobar);
            mPreview.MLKitScannFragment = this;
            mPreview.GraphOverlay = mGraphicOverlay;

            btnTryAgain = view.FindViewById<Button>(Resource.Id.btnTryAgain2);
            btnCancel = view.FindViewById<Button>(Resource.Id.btnCancel);
            notificationTextView = view.FindViewById<TextView>(Resource.Id.txtMessage);
            infoBar = view.FindViewById<Android.Widget.TextView>(Resource.Id.scanner_infobar);

            btnTryAgain.Visibility = ViewStates.Gone;
            btnCancel.Visibility = ViewStates.Visible;

            btnCancel.Click += BtnCancel_Click;

            // Lets the shared notification helper find its own views in the newly inflated layout.
            mUINotifs.OnCreateView(view, this);

            return view;
        }

        /// <summary>
        /// mTextureView is only found here, so OnResume depends on this having run. The layout
        /// listener attached here does nothing when the layout changes.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Set up Layout change listener
            this.textureChangeListener = new TextureChangeListener();
            mTextureView = (AutoFitTextureView)view.FindViewById(Resource.Id.textureView);
            mTextureView.AddOnLayoutChangeListener(textureChangeListener);
            view.FindViewById(Resource.Id.btnCancel).SetOnClickListener(this);

            mUINotifs.PresetUITexts();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Target file for still captures, placed in the app's external files directory.
            mFile = new Java.IO.File(Activity.GetExternalFilesDir(null), "pic.jpg");
        }

        /// <summary>
        /// Current is reassigned here, so a fragment coming back to the foreground becomes the
        /// instance that MLKitBCG and ReshowActionBar read.
        /// </summary>
        public override void OnResume()
        {
            Current = this;

            base.OnResume();

            _running = true;
            // The thread has to exist before OpenCamera, because its handler receives the camera
            // state callbacks.
            StartBackgroundThread();

            // When the surface already exists the camera opens immediately; otherwise the surface
            // texture listener is installed to handle availability later.
            if (mTextureView.IsAvailable)
            {
                this.OpenCamera(mTextureView.Width, mTextureView.Height);
            }
            else
            {
                mTextureView.SurfaceTextureListener = mSurfaceTextureListener;
            }

            // Restores the UI only after a RestoreUI call and clears the request so that the next
            // resume does not repeat it.
            if (_restoreUI)
            {
                mUINotifs.RestoreUI(this);
                _restoreUI = false;
            }
        }


        private void CreateDetector()
        {
            var c = Android.App.Application.Context;
        }

        /// <summary>
        /// Camera objects are closed while the background thread still runs. StopBackgroundThread
        /// then joins the thread and nulls the handler.
        /// </summary>
        public override void OnPause()
        {
            CloseCamera();
            StopBackgroundThread();
            _running = false;
            ReshowActionBar();
            base.OnPause();
        }

        /// <summary>
        /// ClearUIOnStop is set true by the constructors and can be turned off internally to keep
        /// notifications across a stop.
        /// </summary>
        public override void OnStop()
        {
            if (ClearUIOnStop)
                mUINotifs.Clear();

            base.OnStop();
        }


        /// <summary>
        /// When Android says a rationale should be shown, a dialog appears first and the fragment's
        /// own RequestPermissions runs only after Ok is pressed. Otherwise the activity requests
        /// the permission directly. Both paths use REQUEST_CAMERA_PERMISSION, and the camera is not
        /// opened in either path.
        /// </summary>
        private void RequestCameraPermission()
        {
            Utils.Log(NLog.Level.INFO, "MLKit RequestCameraPermission");

            string[] permissions = new string[] { Manifest.Permission.Camera };
            if (ActivityCompat.ShouldShowRequestPermissionRationale(Activity, Manifest.Permission.Camera))
            {
                new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
                    .SetMessage("Sovellus tervitsee käyttöoikeudet kameran käyttöön")
                    .SetPositiveButton("Ok", (s, e) => RequestPermissions(permissions, REQUEST_CAMERA_PERMISSION))
                    .Create().Show();
                return;
            }
            ActivityCompat.RequestPermissions(Activity, new string[] {Manifest.Permission.Camera},
                REQUEST_CAMERA_PERMISSION);
        }


        /// <summary>
        /// Ignores other request codes. For this code it only shows a toast when the result is
        /// missing or denied; a grant needs no action here.
        /// </summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, int[] grantResults)
        {
            if (requestCode != REQUEST_CAMERA_PERMISSION)
            {
                return;
            }

            if (grantResults.Length != 1 || grantResults[0] != (int)Android.Content.PM.Permission.Granted)
            {
                Toast.MakeText(Activity, GetString(Resource.String.request_permission), ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Sets up member variables related to camera.
        /// </summary>
        /// <param name="width">The width of available size for camera preview</param>
        /// <param name="height">The height of available size for camera preview</param>
        private void SetUpCameraOutputs(int width, int height)
        {
            AndroidX.Fragment.App.FragmentActivity activity = this.Activity;
            var manager = (CameraManager)activity.GetSystemService(Context.CameraService);

            var pairs = from cid in manager.GetCameraIdList()
                        let map = manager.GetCameraCharacteristics(cid).
                        Get(CameraCharacteristics.ScalerStreamConfigurationMap)
                        select new
                        {
                            cid,
                            Characteristics = manager.GetCameraCharacteristics(cid),
                            StreamConfigurationMap = (StreamConfigurationMap)map
                        };

            var list = (from pair in pairs where (Java.Lang.Integer)pair.Characteristics.Get(CameraCharacteristics.LensFacing) == Java.Lang.Integer.ValueOf((int)LensFacing.Back) && pair.StreamConfigurationMap != null select pair);

            try
            {
                // A camera chosen through CamDiagnostics takes precedence and is configured
                // without checking whether it has a stream configuration map.
                if (CamDiagnostics.SelectedCam != null)
                {
                    var id = CamDiagnostics.SelectedCam;
                    var characteristics = manager.GetCameraCharacteristics(id);
                    var map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                    this.CameraSetup(width, height, activity, characteristics, map);
                    mCameraId = CamDiagnostics.SelectedCam;
                }
                else
                {
                    // Select the camera with highest focal length
                    var pairsByFocalLength = (from c in CamDiagnostics.GetCamInfos(manager) where c.FacingBack == true orderby c.FloatFocalLengths[0] descending select c);
                    List<string> ids = (from ci in pairsByFocalLength.ToList() select ci.Id).ToList();

                    // This takes the first back camera that has a stream map, in descending order
                    // of first focal length. If none has one, mCameraId stays unset and the
                    // logging below throws a NullReferenceException, which is caught below.
                    for (int i = 0; i < ids.Count; i++)
                    {
                        var id = ids[i];
                        var characteristics = manager.GetCameraCharacteristics(id);
                        var map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                        if (map != null)
                        {
                            this.CameraSetup(width, height, activity, characteristics, map);
                            mCameraId = id;
                            break;
                        }
                    }

                }
                MLKitUtils.PrintOut($"mCameraId: " + mCameraId.ToString(), "Selected camera id");
                Utils.Log(NLog.Level.INFO, $"Selected camera id: " + mCameraId.ToString());

                // mPreviewSize was set by CameraSetup for the chosen camera.
                Utils.Log(NLog.Level.INFO, $"Selected preview size {mPreviewSize.Width}x{mPreviewSize.Height}");
            }
            catch (CameraAccessException e)
            {
                e.PrintStackTrace();
            }
            catch (System.Exception ex) when (ex is NullPointerException || ex is System.NullReferenceException)
            {
                // Currently an NPE is thrown when the Camera2API is used but not supported on the
                // device this code runs.
                Toast.MakeText(Activity, GetString(Resource.String.camera_error), ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// The largest YUV_420_888 output size sets the aspect ratio that ChooseOptimalSize must
        /// match. For example, a largest size of 4000x3000 makes 4:3 the target.
        /// </summary>
        private void CameraSetup(int width, int height, AndroidX.Fragment.App.FragmentActivity activity, CameraCharacteristics characteristics, StreamConfigurationMap map)
        {
            Size largest = (Size)Java.Util.Collections.Max(
                Java.Util.Arrays.AsList(map.GetOutputSizes((int)ImageFormatType.Yuv420888)),
                new CompareSizesByArea());

            // Example: a phone in natural portrait (Rotation0) with a sensor mounted at 90 degrees
            // gives SwappedDimensions true, so the portrait view is compared with landscape camera
            // sizes.
            SurfaceOrientation displayRotation = activity.WindowManager.DefaultDisplay.Rotation;
            mSensorOrientation = (int)characteristics.Get(CameraCharacteristics.SensorOrientation);
            SwappedDimensions = false;
            switch (displayRotation)
            {
                case SurfaceOrientation.Rotation0:
                case SurfaceOrientation.Rotation180:
                    if (mSensorOrientation == 90 || mSensorOrientation == 270)
                    {
                        SwappedDimensions = true;
                    }
                    break;
                case SurfaceOrientation.Rotation90:
                case SurfaceOrientation.Rotation270:
                    if (mSensorOrientation == 0 || mSensorOrientation == 180)
                    {
                        SwappedDimensions = true;
                    }
                    break;
                default:
                    Log.Error(TAG, "Display rotation is invalid: " + displayRotation);
                    break;
            }

            var displaySize = new Android.Graphics.Point();
            GetDisplayMetrics(ref displaySize);

            // Stored statically for other code; it comes from the MAUI main display info, not from
            // the view.
            DisplaySize = displaySize;

            Android.Graphics.Point screenSize = new Android.Graphics.Point();
            activity.WindowManager.DefaultDisplay.GetSize(screenSize);
            MLKitUtils.PrintOut($"{screenSize.X} {screenSize.Y}", "GetSize returned size");

            int rotatedPreviewWidth = width;
            int rotatedPreviewHeight = height;
            // The preview may be up to twice the display in each direction before the fixed caps
            // apply. A 1080x2400 display with swapped dimensions gives 4800x2160, which is capped
            // to 1920x1080, while a texture of 1080x2000 becomes a rotated request of 2000x1080.
            int maxPreviewWidth = (int)((float)displaySize.X * 2.0f);
            int maxPreviewHeight = (int)((float)displaySize.Y * 2.0f);

            if (SwappedDimensions)
            {
                rotatedPreviewWidth = height;
                rotatedPreviewHeight = width;
                maxPreviewWidth = (int)((float)displaySize.Y * 2.0f);
                maxPreviewHeight = (int)((float)displaySize.X * 2.0f);

            }

            if (maxPreviewWidth > MAX_PREVIEW_WIDTH)
            {
                maxPreviewWidth = MAX_PREVIEW_WIDTH;
            }

            if (maxPreviewHeight > MAX_PREVIEW_HEIGHT)
            {
                maxPreviewHeight = MAX_PREVIEW_HEIGHT;
            }

            // A preview size chosen through CamDiagnostics replaces the computed one without any
            // size or aspect checks.
            if (CamDiagnostics.SelectedCamOutputSize != null)
            {
                mPreviewSize = CamDiagnostics.SelectedCamOutputSize;
            }
            else
            {
                // Candidates are the sizes the camera can output to a SurfaceTexture, which is the
                // type the preview uses.
                mPreviewSize = ChooseOptimalSize(map.GetOutputSizes(Java.Lang.Class.FromType(typeof(SurfaceTexture))),
                    rotatedPreviewWidth, rotatedPreviewHeight,
                    maxPreviewWidth, maxPreviewHeight,
                    largest);

            }

            int orientation = (int)this.Resources.Configuration.Orientation;
            Java.Lang.Boolean available = (Java.Lang.Boolean)characteristics.Get(CameraCharacteristics.FlashInfoAvailable);

            // A missing FlashInfoAvailable value counts as no flash.
            mFlashSupported = (available == null) ? false : (bool)available;

        }

        /// <summary>
        /// Fills the given point with the MAUI main display width and height, truncating them to
        /// int.
        /// </summary>
        private void GetDisplayMetrics(ref Android.Graphics.Point displaySize)
        {
            displaySize.X = (int)DeviceDisplay.MainDisplayInfo.Width;
            displaySize.Y = (int)DeviceDisplay.MainDisplayInfo.Height;
        }

        /// <summary>
        /// Opens the camera specified by mCameraId.
        /// </summary>
        public void OpenCamera(int width, int height)
        {
            // Without permission this only starts the request and returns; the camera opens on a
            // later OpenCamera call.
            if (ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
            {
                this.RequestCameraPermission();
                return;
            }
            // SetUpCameraOutputs must run first: it sets mCameraId and mPreviewSize, which
            // ConfigureTransform and the session rely on.
            this.SetUpCameraOutputs(width, height);
            if (mCameraId == null)
            {
                return;
            }
            this.ConfigureTransform(width, height);
            var manager = (CameraManager)Activity.GetSystemService(Context.CameraService);

            try
            {
                // Waits up to 2.5 seconds for the permit. A timeout throws a RuntimeException that
                // this method does not catch.
                if (!mCameraOpenCloseLock.TryAcquire(2500, Java.Util.Concurrent.TimeUnit.Milliseconds))
                {
                    throw new RuntimeException("Time out waiting to lock camera opening.");
                }
                // The outcome arrives at mStateCallback on the background handler.
                manager.OpenCamera(mCameraId, mStateCallback, mBackgroundHandler);
            }
            catch (CameraAccessException e)
            {
                // Returns the permit when opening fails, so that CloseCamera is not blocked later.
                mCameraOpenCloseLock.Release();
                e.PrintStackTrace();
            }
            catch (InterruptedException e)
            {
                throw new RuntimeException("Interrupted while trying to lock camera opening.", e);
            }
        }

        /// <summary>
        /// Closes the current <see cref="CameraDevice"/>.
        /// </summary>
        private void CloseCamera()
        {
            try
            {
                // Blocks until the permit is free. The session is closed before the device, and
                // the readers after it. Each field is nulled, so repeated calls do nothing more.
                mCameraOpenCloseLock.Acquire();
                if (null != mCaptureSession)
                {
                    mCaptureSession.Close();
                    mCaptureSession = null;
                }
                if (null != mCameraDevice)
                {
                    mCameraDevice.Close();
                    mCameraDevice = null;
                }
                if (null != mImageReader)
                {
                    mImageReader.Close();
                    mImageReader = null;
                }
                if (null != mMLKitImageReader)
                {
                    mMLKitImageReader.Close();
                    mMLKitImageReader = null;
                }
            }
            catch (InterruptedException e)
            {
                throw new RuntimeException("Interrupted while trying to lock camera closing.", e);
            }
            finally
            {
                mCameraOpenCloseLock.Release();
            }
        }

        /// <summary>
        /// Starts a background thread and its Handler.
        /// </summary>
        private void StartBackgroundThread()
        {
            // A new thread and handler are made on every OnResume and discarded in OnPause.
            mBackgroundThread = new HandlerThread("CameraBackground");
            mBackgroundThread.Start();
            mBackgroundHandler = new Handler(mBackgroundThread.Looper);
        }

        /// <summary>
        /// Stops the background thread and its Handler.
        /// </summary>
        private void StopBackgroundThread()
        {
            // QuitSafely lets already queued messages run, and Join then waits for the thread to
            // finish. The null checks allow this to run when no thread was started. After an
            // interrupt the fields keep their old values.
            mBackgroundThread?.QuitSafely();
            try
            {
                mBackgroundThread?.Join();
                mBackgroundThread = null;
                mBackgroundHandler = null;
            }
            catch (InterruptedException e)
            {
                e.PrintStackTrace();
            }
        }

        // this is called after camera is open
        public void CreateCameraPreviewSession()
        {
            try
            {
                // The texture must exist and mPreviewSize must be set. A missing texture throws
                // IllegalStateException, which the general catch below logs.
                Android.Graphics.SurfaceTexture texture = mTextureView.SurfaceTexture;
                if (texture == null)
                {
                    throw new IllegalStateException("texture is null");
                }
                // The buffer size matches the chosen preview size, so the transform math in
                // ConfigureTransform applies to what the texture actually receives.
                texture.SetDefaultBufferSize(mPreviewSize.Width, mPreviewSize.Height);

                // This is the output Surface we need to start preview.
                Surface surface = new Surface(texture);

                // The reader is the same size as the preview and holds at most three images at
                // once. Each acquired image must be closed, or the reader runs out of buffers and
                // stops delivering frames.
                mMLKitImageReader = ImageReader.NewInstance(mPreviewSize.Width, mPreviewSize.Height, ImageFormatType.Yuv420888, /*maxImages*/ 3);
                mMLKitImgAvailListener = new Listeners.MLKitImageAvailableListener(this);
                mMLKitImageReader.SetOnImageAvailableListener(mMLKitImgAvailListener, mBackgroundHandler);

                // Both surfaces are targets of the same preview request, so every preview frame
                // also reaches the ML Kit reader. The request is not submitted here.
                mPreviewRequestBuilder = mCameraDevice.CreateCaptureRequest(CameraTemplate.Preview);

                mPreviewRequestBuilder.AddTarget(surface);
                mPreviewRequestBuilder.AddTarget(mMLKitImageReader.Surface);

                List<OutputConfiguration> outputConfigurations = new List<OutputConfiguration>()
                        {
                            new OutputConfiguration(surface),
                            new OutputConfiguration(mMLKitImageReader.Surface)

                        };

                mCaptureSessionCallBack = new Listeners.CameraCaptureSessionCallback(this);

                // Uses the SessionConfiguration API, with session callbacks run on the background
                // looper through a HandlerExecutor.
                SessionConfiguration sessConfig = new SessionConfiguration(
                        (int)SessionType.Regular, outputConfigurations, new Android.Gms.Common.Util.Concurrent.HandlerExecutor(mBackgroundHandler.Looper), mCaptureSessionCallBack
                        );
                mCameraDevice.CreateCaptureSession(sessConfig);
            }
            catch (CameraAccessException e)
            {
                e.PrintStackTrace();
            }
            catch (System.Exception ex)
            {
                Utils.Log(ex);
            }
        }

        /// <summary>
        /// Set by ConfigureTransform and read by MLKitBCG.CalcCoefficients through Current.
        /// </summary>
        public DimStudyResult DSR { get; set; }

        /// <summary>
        /// Compares the view size with the buffer size given as short side (prevW) and long side
        /// (prevH), filling a DimStudyResult and debug text. The source portrait tag is taken from
        /// mPreviewSize, not from the arguments. Example: view 1080x2000 with preview 1440x1080
        /// gives prevW 1080 and prevH 1440, tags SL and DP, "sx= sy&lt;", class C2, and
        /// SDPortraitRatio (1440/1080)/(2000/1080) = 0.72.
        /// </summary>
        private DimStudyResult StudyDimensions(int viewWidth, int viewHeight, int prevW, int prevH)
        {
            DimStudyResult dsr = new DimStudyResult();

            dsr.CamOutputId = TestInd - TestStep;
            dsr.SDPortraitRatio = ((float)prevH / (float)prevW) / ((float)viewHeight / (float)viewWidth);

            SB?.Append("   " + (TestInd - TestStep).ToString() + " *");
            if (mPreviewSize.Height > mPreviewSize.Width) { dsr.SourcePortrait = true; SB?.Append("SP"); dsr.LPConf += "SP"; }
            else if (mPreviewSize.Height < mPreviewSize.Width) { dsr.SourcePortrait = false; SB?.Append("SL"); dsr.LPConf += "SL"; }
            else { dsr.SourcePortrait = null; SB?.Append("SE"); dsr.LPConf += "SE"; }

            if (viewHeight > viewWidth) { dsr.DestinationPortrait = true; SB?.Append("DP"); dsr.LPConf += "DP"; }
            else if (viewHeight < viewWidth) { dsr.DestinationPortrait = false; SB?.Append("DL"); dsr.LPConf += "DL"; }
            else { dsr.DestinationPortrait = null; SB?.Append("DE"); dsr.LPConf += "DE"; }

            bool isDestTaller = false;
            bool isSourceTaller = false;

            if (prevW == viewWidth) { dsr.SDComp += "sx= "; SB?.Append("\nsx= "); }
            else if (prevW < viewWidth) { dsr.SDComp += "sx< "; SB?.Append("\nsx< "); }
            else { dsr.SDComp += "sx> "; SB?.Append("\nsx> "); isDestTaller = true; }

            if (prevH == viewHeight) { dsr.SDComp += "sy= "; SB?.Append("sy= \n"); }
            else if (prevH < viewHeight) { dsr.SDComp += "sy< "; SB?.Append("sy< \n"); isSourceTaller = true; }
            else { dsr.SDComp += "sy> "; SB?.Append("sy> \n"); }

            // True only when the buffer is wider than the view and shorter than it.
            if (isDestTaller && isSourceTaller) dsr.SXG_and_SYS = true;

            // The nine classes form a grid. C1 to C3 have the view taller than the buffer, C4 to
            // C6 equal height, and C7 to C9 a shorter view; within each group the view is wider,
            // equal or narrower. All nine combinations are covered, so SDType is always set.
            if (viewWidth > prevW && viewHeight > prevH) { SB?.Append("|C1 "); dsr.SDType = DimStudyResult.SDClass.C1; }

            else if (viewWidth == prevW && viewHeight > prevH) { SB?.Append("|C2 "); dsr.SDType = DimStudyResult.SDClass.C2; }
            else if (viewWidth < prevW && viewHeight > prevH) { SB?.Append("|C3 "); dsr.SDType = DimStudyResult.SDClass.C3; }

            else if (viewWidth > prevW && viewHeight == prevH) { SB?.Append("|C4 "); dsr.SDType = DimStudyResult.SDClass.C4; }
            else if (viewWidth == prevW && viewHeight == prevH) { SB?.Append("|C5 "); dsr.SDType = DimStudyResult.SDClass.C5; }
            else if (viewWidth < prevW && viewHeight == prevH) { SB?.Append("|C6 "); dsr.SDType = DimStudyResult.SDClass.C6; }

            else if (viewWidth > prevW && viewHeight < prevH) { SB?.Append("|C7 "); dsr.SDType = DimStudyResult.SDClass.C7; }
            else if (viewWidth == prevW && viewHeight < prevH) { SB?.Append("|C8 "); dsr.SDType = DimStudyResult.SDClass.C8; }
            else if (viewWidth < prevW && viewHeight < prevH) { SB?.Append("|C9 "); dsr.SDType = DimStudyResult.SDClass.C9; }

            dsr.S2Ratio = (float)prevH / (float)prevW;
            dsr.DRatio = (float)viewHeight / (float)viewWidth;


            dsr.S2_2_D_XRatio = (float)prevW / (float)viewWidth;
            dsr.S2_2_D_YRatio = (float)prevH / (float)viewHeight;

            // The larger of the two ratios decides the axis to correct, and CorrectionScale is
            // that ratio divided by the smaller one, so it is at least 1. With X 1080/1080 = 1 and
            // Y 1440/2000 = 0.72, Y correction is chosen with scale 1/0.72 = 1.389. Only X
            // correction sets CorrectionXShift; for example, a view 1000 wide with an X ratio of
            // 0.8 gives -200.
            if (dsr.S2_2_D_XRatio > dsr.S2_2_D_YRatio)
            {
                dsr.CorrectionType = DimStudyResult.ScaleCorrection.Y;
                dsr.CorrectionScale = dsr.S2_2_D_XRatio / dsr.S2_2_D_YRatio;
            }
            else
            {
                dsr.CorrectionType = DimStudyResult.ScaleCorrection.X;
                dsr.CorrectionScale = dsr.S2_2_D_YRatio / dsr.S2_2_D_XRatio;
                dsr.CorrectionXShift = -viewWidth * (1 - dsr.S2_2_D_XRatio);
            }

            SB?.Append($"\nS2_2_D_XRatio {dsr.S2_2_D_XRatio} S2_2_D_YRatio {dsr.S2_2_D_YRatio} \n");
            SB?.Append($"{ viewWidth }DX {mPreviewSize.Width}SX { viewHeight }DY {mPreviewSize.Height}SY");
            SB?.Append("\n");
            // The full text of SB, including earlier calls, is appended again each time.
            confsString += SB?.ToString();

            return dsr;
        }

        public (float, float)? ScaleDims { get; set; }

        public void ConfigureTransform(int viewWidth, int viewHeight)
        {
            Android.App.Activity activity = null;
            // Reading Activity can throw ObjectDisposedException when the managed peer has been
            // disposed; the method then logs and returns without changing the transform.
            try
            {
                activity = Activity;
            }
            catch (ObjectDisposedException oex)
            {
                Utils.Log(oex);
                return;
            }
            // Returns quietly when called before the view or the preview size exists.
            if (null == mTextureView || null == mPreviewSize || null == activity)
            {
                return;
            }
            var rotation = (int)activity.WindowManager.DefaultDisplay.Rotation;
            Matrix matrix = mTextureView.Matrix;
            Matrix matrix2 = new Matrix();
            RectF viewRect = new RectF(0, 0, viewWidth, viewHeight);
            // The buffer rectangle uses the preview height as its width, which means it treats the
            // camera image as rotated by 90 degrees.
            RectF bufferRect = new RectF(0, 0, mPreviewSize.Height, mPreviewSize.Width);
            float centerX = viewRect.CenterX();
            float centerY = viewRect.CenterY();

            // Collect texture view ratio
            int bufferLen, bufferWidth;

            // bufferLen is always the short side and bufferWidth the long side, whatever the
            // preview's orientation.
            if (mPreviewSize.Height < mPreviewSize.Width)
            {
                bufferWidth = mPreviewSize.Width;
                bufferLen = mPreviewSize.Height;
            }
            else
            {
                bufferLen = mPreviewSize.Width;
                bufferWidth = mPreviewSize.Height;
            }

            var dimsRes = StudyDimensions(viewWidth, viewHeight, bufferLen, bufferWidth);
            DSR = dimsRes;

            float sX = 1;
            float sY = 1;

            Android.Graphics.Point displaySize = new Android.Graphics.Point();
            GetDisplayMetrics(ref displaySize);

            // The X-only scaling is kept only for classes C2 and C3. With view 1080x2000 and
            // buffer 1440x1080 (C2), sX = 1/(1.333/1.852) = 1.389 and sY = 1.
            sX = (float)1 / (((float)(bufferWidth) / (float)bufferLen) / ((float)viewHeight / (float)viewWidth));
            sY = 1;

            // Every other class scales Y instead. For view 1200x1920 with the same buffer (C1), sY
            // = 1.333/1.6 = 0.833.
            if (dimsRes.SDType != DimStudyResult.SDClass.C3 && dimsRes.SDType != DimStudyResult.SDClass.C2)
            {
                sY = (((float)bufferWidth) / (float)bufferLen) / ((float)viewHeight / (float)viewWidth);
                sX = 1;
                ScalingType = SclngType.Y;
            }

            var sizeRatio1 = ((float)viewHeight / (float)viewWidth) / (((float)bufferWidth) / (float)bufferLen);

            // When the view is relatively taller than the buffer, both scales grow by that ratio.
            // In the C1 example the ratio is 1.6/1.333 = 1.2, giving sX 1.2 and sY 1.0.
            if (sizeRatio1 > 1 && dimsRes.SDType != DimStudyResult.SDClass.C2 && dimsRes.SDType != DimStudyResult.SDClass.C3)
            {
                sX *= sizeRatio1;
                sY *= sizeRatio1;
            }

            // MLKitBCG reads these scales through Current to map and convert barcode boxes.
            ScaleDims = (sX, sY);
            float transY = 0;
            transY = (viewHeight - 1.5013888f * mPreviewSize.Height) / 2;

            // In natural orientation the texture is scaled about its top-left corner, not about
            // its center.
            if (rotation == (int)SurfaceOrientation.Rotation0)
            {
                // This forumla fit the preview to the view size
                matrix2.SetRectToRect(viewRect, bufferRect, Matrix.ScaleToFit.Center);
                matrix.Reset();
                matrix.SetScale(sX, sY);

            }
            else if ((int)SurfaceOrientation.Rotation90 == rotation || (int)SurfaceOrientation.Rotation270 == rotation)
            {

                // For landscape rotations the buffer rectangle is centred on the view, mapped,
                // scaled to cover the view, and rotated by 90 * (rotation - 2) degrees. Rotation90
                // (1) gives -90 and Rotation270 (3) gives 90.
                bufferRect.Offset(centerX - bufferRect.CenterX(), centerY - bufferRect.CenterY());

                matrix.SetRectToRect(viewRect, bufferRect, Matrix.ScaleToFit.Fill);

                float scale = (float)Java.Lang.Math.Max(
                            (float)viewHeight / (float)mPreviewSize.Height,
                            (float)viewWidth / (float)mPreviewSize.Width);
                matrix.PostScale(scale, scale, centerX, centerY);
                matrix.PostRotate(90 * (rotation - 2), centerX, centerY);
            }
            else if ((int)SurfaceOrientation.Rotation180 == rotation)
            {
                matrix.PostRotate(180, centerX, centerY);
            }

            GetConstantScalingM(0);
            // TransformMatrix keeps the same matrix that the texture view now uses.
            mTextureView.SetTransform(matrix);
            TransformMatrix = matrix;
            MLKitUtils.PrintOut(viewRect, "viewRect - Output view size");
            MLKitUtils.PrintOut(bufferRect, "bufferRect - Preview stream size");
            MLKitUtils.PrintOut($"{ mTextureView.Width } { mTextureView.Height}", "mTextureView dimensions");
            MLKitUtils.PrintOut(transY.ToString(), "yTranslation");
            MLKitUtils.PrintOut(matrix2, "matrix - SetRectToRect (old scaling)");
            MLKitUtils.PrintOut(matrix, "matrix - SetScale (old Scaled matrix)");

            // Must run last: it reads DSR, ScaleDims and ScalingType, all set above, through
            // Current instead of this.
            MLKitBCG.CalcCoefficients();
        }

        /// <summary>
        /// Builds a uniform scale matrix with the given vertical translation and returns it.
        /// </summary>
        private Matrix GetConstantScalingM(float translation)
        {
            Matrix matrix = new Matrix();

            matrix.SetValues(new float[]
                {
                    0.66605f, 0f, 0.0f,
                    0f, 0.66605f, translation,
                    0f, 0f, 1f
                });
            Matrix matrix2 = new Matrix();

            matrix2.SetValues(new float[]
                {
                0.62f, 0f, 0.0f,
                0f, 0.62f, 0f,
                0f, 0f, 1f
                });



            return new List<Matrix>() { matrix, matrix2 }[0];
        }
        /// <summary>
        /// Scales only the X axis and adds a vertical translation.
        /// </summary>
        private Matrix GetConstantXVariableYScalingM(float translation, int streamY)
        {
            Matrix matrix = new Matrix();
            matrix.SetValues(new float[] { 0.66605f, 0f,    0.0f,
                                           0f,         1,    translation,
                                           0f,         0f,    1f});
            return matrix;
        }

        /// <summary>
        /// Initiate a still image capture.
        /// </summary>
        private void TakePicture()
        {
            // A still capture starts with the focus lock; each later step is driven from
            // mCaptureCallback through mState.
            LockFocus();
        }

        /// <summary>
        /// Captures a still picture immediately.
        /// </summary>
        public void TakePictureFromPreview()
        {
            try
            {
                // The autofocus trigger stays set on the builder, so later builds from it carry it
                // until UnlockFocus sets Cancel. A session that is not yet open leaves
                // mCaptureSession null, and the call then throws an exception that this catch does
                // not handle.
                mPreviewRequestBuilder.Set(CaptureRequest.ControlAfTrigger, (int)ControlAFTrigger.Start);
                mState = STATE_PREVIEW_PICTURE_TAKEN;
                mCaptureSession.Capture(mPreviewRequestBuilder.Build(), mCaptureCallback, mBackgroundHandler);
            }
            catch (CameraAccessException e)
            {
                e.PrintStackTrace();
            }
        }

        /// <summary>
        /// Lock the focus as the first step for a still image capture.
        /// </summary>
        private void LockFocus()
        {
            try
            {
                // This is how to tell the camera to lock focus.
                mPreviewRequestBuilder.Set(CaptureRequest.ControlAfTrigger, (int)ControlAFTrigger.Start);
                // Tell #mCaptureCallback to wait for the lock.
                mState = STATE_WAITING_LOCK;
                mCaptureSession.Capture(mPreviewRequestBuilder.Build(), mCaptureCallback,
                        mBackgroundHandler);
            }
            catch (CameraAccessException e)
            {
                e.PrintStackTrace();
            }
        }

        /// <summary>
        /// Run the precapture sequence for capturing a still image. This method should be called when
        /// we get a response in {@link #mCaptureCallback} from {@link #lockFocus()}.
        /// </summary>
        public void RunPrecaptureSequence()
        {
            try
            {
                // This is how to tell the camera to trigger.
                mPreviewRequestBuilder.Set(CaptureRequest.ControlAePrecaptureTrigger, (int)ControlAEPrecaptureTrigger.Start);
                // Tell #mCaptureCallback to wait for the precapture sequence to be set.
                mState = STATE_WAITING_PRECAPTURE;
                mCaptureSession.Capture(mPreviewRequestBuilder.Build(), mCaptureCallback,
                        mBackgroundHandler);
            }
            catch (CameraAccessException e)
            {
                e.PrintStackTrace();
            }
        }

        /// <summary>
        /// Unlock the focus. This method should be called when still image capture sequence is
        /// finished.
        /// </summary>
        public void UnlockFocus()
        {
            try
            {
                // Cancels the autofocus trigger, reapplies auto flash, and sends one capture with
                // those settings. The repeating request uses the stored mPreviewRequest, not the
                // builder, so the trigger changes do not carry into it.
                mPreviewRequestBuilder.Set(CaptureRequest.ControlAfTrigger, (int)ControlAFTrigger.Cancel);
                SetAutoFlash(mPreviewRequestBuilder);
                mCaptureSession.Capture(mPreviewRequestBuilder.Build(), mCaptureCallback,
                        mBackgroundHandler);
                // After this, the camera will go back to the normal state of preview.
                mState = STATE_PREVIEW;
                mCaptureSession.SetRepeatingRequest(mPreviewRequest, mCaptureCallback,
                         mBackgroundHandler);
            }
            catch (CameraAccessException e)
            {
                e.PrintStackTrace();
            }
        }

        /// <summary>
        /// Handles clicks on the Cancel button and the capture button; any other view is ignored.
        /// </summary>
        public void OnClick(View v)
        {
            if (v.Id == Resource.Id.btnCancel)
            {
                BtnCancel_Click(v, null);
            }
            else if (v.Id == Resource.Id.capture)
            {
                TakePictureFromPreview();
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Passes the activity to the static cancel handler; nothing happens when none was
            // given.
            CancelHandler?.BtnCancel_Click(sender, e, Activity);
        }

        public void SetAutoFlash(CaptureRequest.Builder requestBuilder)
        {
            if (mFlashSupported)
            {
                requestBuilder.Set(CaptureRequest.ControlAeMode, (int)ControlAEMode.OnAutoFlash);
            }
        }

        public void BarcodeGraphicTracker_OnBarcodeDetected(string barcodestr)
        {
            // Detections are ignored while scanning is paused or stopped.
            if (!_running)
            {
                Utils.Log(NLog.Level.WARN, "OnBarcodeDetected, Scanner not running, Returning");
                return;
            }

            try
            {

                // Spaces are removed. If the last character is not an ASCII digit ('0' to '9',
                // codes 48 to 57), it is dropped: "12345A" becomes "12345". An empty string makes
                // the index lookup throw, and the empty catch swallows that.
                barcodestr = barcodestr.Replace(" ", "");

                var lc = barcodestr[barcodestr.Length - 1];

                if (lc >= 48 && lc <= 57)
                {

                }
                else
                {
                    barcodestr = barcodestr.Substring(0, barcodestr.Length - 1);
                }
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// The overlay methods below let ScanningManager code manage the boxes drawn for
        /// detections.
        /// </summary>
        internal void ClearBoundingBoxes()
        {
            mGraphicOverlay.Clear();
        }

        internal void InvalGraphOverlay()
        {
            mGraphicOverlay.PostInval();
        }

        /// <summary>
        /// Each detected barcode becomes a new graphic on the overlay. Drawing that graphic is what
        /// reports the result to ScanHandler.
        /// </summary>
        internal void DrawBoundingBox(Xamarin.Google.MLKit.Vision.Barcode.Common.Barcode bc, (int, int)? imgDims = null)
        {
            var bcg = new MLKitBCG(mGraphicOverlay, bc, imgDims);
            mGraphicOverlay.Add(bcg);
        }

        internal void DrawSimBoundingBox(string bc, string type = null, (int, int)? imgDims = null)
        {
            var displaySize = new Android.Graphics.Point();
            GetDisplayMetrics(ref displaySize);

            // A stubbed value and format are looked up for the code. When none is found, the code
            // itself is used as the value, with the Code 128 format.
            var selection = StubDataManager.ScanningSim.SecondPhaseBarcodeAndFormatsMap.TryGetValue(bc, out var selected) ? selected : (bc, Barcode.FormatCode128);

            // The rectangle does not affect drawing, because simulated graphics draw a fixed box
            // in DrawSim.
            Rect r = new Rect(20, 40, 150, 150);
            var s = new SimBarcode() { BoundingBox = r, DisplayValue = selection.Item1, RawValue = selection.Item1, Format = selection.Item2 };
            var bcg = new MLKitBCG(mGraphicOverlay, s, imgDims);
            mGraphicOverlay.Add(bcg);
        }


        /// <summary>
        /// Java runnable that carries the context and text to the UI thread for ShowToast.
        /// </summary>
        private class ShowToastRunnable : Java.Lang.Object, Java.Lang.IRunnable
        {

            private string text;

            private Context context;

            public ShowToastRunnable(Context context, string text)
            {
                this.context = context;
                this.text = text;
            }

            public void Run()
            {
                Toast.MakeText(context, text, ToastLength.Short).Show();
            }
        }




        private class TextureChangeListener : Java.Lang.Object, View.IOnLayoutChangeListener
        {
            public void OnLayoutChange(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
            }
        }

        public override void OnDestroy()
        {
            // Takes the same monitor that the constructor locks, then lets ScanningManager clean
            // up its reference to the fragment.
            System.Threading.Monitor.Enter(CreateDestroyLock);
            base.OnDestroy();

            var p = mPreview;

            ScanningManager.CleanMLKitFrag();
        }

        private static void ReshowActionBar()
        {
            // Static and dependent on Current. The bar is shown again only when Current's activity
            // is a RoutesActivity or a TerminalActivity; errors on the UI thread are logged.
            RoutesActivity ra = Current.Activity as RoutesActivity;
            TerminalActivity ta = Current.Activity as TerminalActivity;
            AppCompatActivity act = ra ?? (AppCompatActivity)ta;
            act?.RunOnUiThread(() =>
            {
                try
                {
                    act.SupportActionBar.Show();
                }
                catch (System.Exception ex)
                {
                    Utils.Log(NLog.Level.ERROR, ex.ToString());
                }
            });
        }


        /// <summary>
        /// Retrieves the JPEG orientation from the specified screen rotation.
        /// </summary>
        /// <param name="rotation">The screen rotation.</param>
        /// <returns>The JPEG orientation (one of 0, 90, 270, and 360)</returns>
        private int GetOrientation(int rotation)
        {
            // Sensor orientation is 90 for most devices, or 270 for some devices (eg. Nexus 5X)
            // We have to take that into account and rotate JPEG properly.
            // For devices with orientation of 90, we simply return our mapping from ORIENTATIONS.
            // For devices with orientation of 270, we need to rotate the JPEG 180 degrees.
            return (ORIENTATIONS.Get(rotation) + mSensorOrientation + 270) % 360;
        }

        public bool OverrideTitleHide { get; set; }

        /// <summary>
        /// Title visibility and the notification methods below delegate to the shared notification
        /// helper.
        /// </summary>
        private void UnhideTitle()
        {
            mUINotifs.UnhideTitle();
        }

        private void HideTitle()
        {
            mUINotifs.HideTitle();
        }

        public string TitleTxt
        {
            get { return titleTxt; }
            set { titleTxt = value; }
        }

        public bool IsTryAgainVisible()
        {
            return mUINotifs.IsTryAgainVisible();
        }

        public void HideTryAgainButtons()
        {
            mUINotifs.HideTryAgainButtons();
        }

        /// <summary>
        /// The public overload delegates to the shared helper; the private one below drives this
        /// fragment's own notification view.
        /// </summary>
        public void ShowScannerNotification(object value, ScanningManager.InfoMessageType success, int? extraTime = null)
        {
            mUINotifs.ShowScannerNotification(value, success, extraTime);
        }

        /// <summary>
        /// Shows an notification on the screen
        /// </summary>
        /// <param name="value">Message text, expected to be a string</param>
        /// <param name="msgType"></param>
        /// <param name="showToast"></param>
        /// <param name="extraTime">Time is in milliseconds</param>
        private void ShowScannerNotification(object value, ScanningManager.InfoMessageType msgType, bool showToast = false, int? extraTime = null)
        {
            // Because + binds tighter than ??, a null extraTime makes the sum null and falls back
            // to 3000; an extraTime of 500 gives 3500. The same holds for the 5000 value.
            double tTime1 = 3000 + extraTime ?? 3000;
            double tTime2 = 5000 + extraTime ?? 5000;

            string msg = (string)value;

            // The timer fires once (AutoReset is false) and hides the message on the UI thread. It
            // is created only once and reused for later messages.
            if (notificationTimer == null)
            {
                notificationTimer = new System.Timers.Timer(tTime1);
                notificationTimer.AutoReset = false;
                notificationTimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
                {
                    notificationTimer.Stop();
                    base.Activity.RunOnUiThread(() => { notificationTextView.Visibility = ViewStates.Gone; });
                };
            }


            // Errors stay visible for 3 seconds and other types for 5 seconds, plus any extra
            // time. Setting Interval and calling Start again restarts the countdown for each new
            // message.
            if (msgType == ScanningManager.InfoMessageType.Error)
            {
                notificationTimer.Interval = tTime1;
            }
            else
            {
                notificationTimer.Interval = tTime2;
            }

            notificationTimer.Start();

            Activity.RunOnUiThread(() =>
                {
                    HideTitle();
                    notificationTextView.Visibility = ViewStates.Visible;
                    notificationTextView.Text = msg;
                    // Errors get a red background; every other type uses the info background.
                    if (msgType == ScanningManager.InfoMessageType.Error)
                    {
                        notificationTextView.SetBackgroundResource(Resource.Color.bg_red);
                    }
                    else if (msgType == ScanningManager.InfoMessageType.Info)
                    {
                        notificationTextView.SetBackgroundResource(Resource.Color.info_bg);
                    }
                    else
                    {
                        notificationTextView.SetBackgroundResource(Resource.Color.info_bg);
                    }
                });
        }

        public void ShowTryAgainButtons()
        {
            mUINotifs.ShowTryAgainButtons();
        }

        public void ShowInfoMessage(string msg, ScanningManager.InfoMessageType msgType, bool hideTitle = true)
        {
            mUINotifs.ShowInfoMessage(msg, msgType, hideTitle);
        }

        public void HideInfoMessage(Android.App.Activity act)
        {
            mUINotifs.HideInfoMessage(act);
        }

        /// <summary>
        /// Set from the MAUI display info each time CameraSetup runs.
        /// </summary>
        public static Point DisplaySize { get; private set; }

        public bool ClearUIOnStop { get; internal set; }

        public void SetTitleText(TerminalActivity.ColorTitle ct)
        {
            mUINotifs.SetTitleText(ct, null);
        }

        public void SetTitleText(string text, string data = null)
        {
            mUINotifs.SetTitleText(text, data);
        }

        /// <summary>
        /// These only flip the running flag: the camera session and frame delivery continue, and
        /// BarcodeGraphicTracker_OnBarcodeDetected ignores results while the flag is false.
        /// </summary>
        public void ContinueScanning()
        {
            _running = true;
        }

        public void PauseScanning()
        {
            _running = false;
        }

        public void Stop()
        {
            _running = false;
        }

        public void ScanningFinished()
        {
        }

        private void BtnTryAgain_Click(object sender, EventArgs e)
        {
            TerminalActivity ta = Activity as TerminalActivity;
            RoutesActivity ra = Activity as RoutesActivity;

            // Releases the TerminalActivity semaphore only while its count is below 1, so one
            // click raises the count from 0 to 1 and never beyond.
            if (ta != null)
            {
                if (ta.SemaphoreSlim != null && ta.SemaphoreSlim.CurrentCount < 1)
                {
                    ta.SemaphoreSlim.Release();
                }
            }
        }

        internal void SetTitleText(string title)
        {
            mUINotifs.SetTitleText(title, null);
        }

        /// <summary>
        /// Defers restoring the UI to the next OnResume, when the views and the notification helper
        /// are bound again.
        /// </summary>
        public void RestoreUI()
        {
            _restoreUI = true;
        }

        internal void PopBackStack(int tryCount = 0)
        {
            try
            {
                // Stops scanning first, then pops the back stack on the UI thread, but only while
                // the fragment is visible. CheckIfReallyClosed checks again 750 ms later and calls
                // this method again if the fragment is still visible. On the normal path tryCount
                // keeps increasing; only the exception path compares it with 4 before retrying.
                Stop();
                Utils.Log(NLog.Level.INFO, "About to close MLKit fragment");
                Activity.RunOnUiThread(() =>
                {
                    if (IsVisible)
                    {
                        FragmentManager.PopBackStackImmediate();
                        return;
                    }
                    Utils.Log(NLog.Level.WARN, "Not closing MLKitFragment since it is not visible");
                });
                CheckIfReallyClosed(++tryCount);
            }
            catch (System.Exception ex)
            {
                Utils.Log(ex);
                if (tryCount < 4)
                {
                    CheckIfReallyClosed(++tryCount);
                }
            }
        }

        private void CheckIfReallyClosed(int tryCount)
        {
            // Runs on a thread-pool thread. A disposed fragment ends the retries, and a hidden one
            // is treated as closed.
            Task.Run(async () =>
            {
                await Task.Delay(750);
                if (IsDisposed())
                {
                    return;
                }
                if (IsVisible)
                {
                    Utils.Log(NLog.Level.INFO, "Retrying close");
                    PopBackStack(tryCount);
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reading IsVisible on a disposed managed peer throws ObjectDisposedException, which this
        /// turns into true.
        /// </summary>
        internal bool IsDisposed()
        {
            try
            {
                _ = IsVisible;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Holds what StudyDimensions found about the buffer and view sizes. Only SDType,
        /// CorrectionType and CorrectionScale are read in this file, by ConfigureTransform and
        /// CalcCoefficients; the other fields are for diagnostics.
        /// </summary>
        public class DimStudyResult
        {
            public enum SDClass
            {
                C1, C2, C3, C4, C5, C6, C7, C8, C9
            }

            public enum ScaleCorrection
            {
                X, Y
            }

            public SDClass SDType { get; set; }
            public ScaleCorrection CorrectionType { get; set; }
            public float CorrectionScale { get; set; }
            public float S2Ratio { get; set; }
            public float DRatio { get; set; }

            public float S2_2_D_XRatio { get; set; }
            public float S2_2_D_YRatio { get; set; }

            /// <summary>
            /// Keeps the default 200 unless StudyDimensions chooses X correction, in which case it
            /// is overwritten.
            /// </summary>
            public float CorrectionXShift { get; set; } = 200;

            public bool SXG_and_SYS { get; set; }

            public bool? SourcePortrait { get; set; }
            public bool? DestinationPortrait { get; set; }

            public string LPConf { get; set; } = string.Empty;
            public string SDComp { get; set; } = string.Empty;

            public float SDPortraitRatio { get; set; }


            /// <summary>
            /// Lists every public property as "Name: value" lines through reflection, skipping Str
            /// itself to avoid recursing.
            /// </summary>
            public string Str
            {
                get
                {
                    Java.Lang.StringBuilder sb = new Java.Lang.StringBuilder();
                    foreach (var prop in this.GetType().GetProperties())
                    {
                        if (prop.Name == nameof(DimStudyResult.Str)) continue;
                        sb.Append($"{prop.Name}: {prop.GetValue(this)}\n");
                    }
                    return sb.ToString();
                }
            }

            public int CamOutputId { get; internal set; }
        }

        /// <summary>
        /// Common shape for real ML Kit barcodes and simulated ones, so MLKitBCG can draw and
        /// report either kind.
        /// </summary>
        public interface IBarcode
        {
            Rect BoundingBox { get; }
            string RawValue { get; }
            string DisplayValue { get; }
            int Format { get; }

        }

        public class SimBarcode : IBarcode
        {
            public Rect BoundingBox { get; set; }

            public string RawValue { get; set; }

            public string DisplayValue { get; set; }

            public int Format { get; set; }
        }

        /// <summary>
        /// Forwards each member to the wrapped ML Kit barcode.
        /// </summary>
        public class BarcodeWrapper : IBarcode
        {
            private Barcode barcode { get; }
            public BarcodeWrapper(Barcode bc)
            {
                barcode = bc;
            }

            public Rect BoundingBox => barcode.BoundingBox;

            public string RawValue => barcode.RawValue;

            public string DisplayValue => barcode.DisplayValue;

            public int Format => barcode.Format;
        }

        public enum SclngType
        {
            X, Y
        }


        /// <summary>
        /// Graphic instance for rendering barcode position, size, and ID within an associated graphic
        /// overlay view.
        /// </summary>
        public class MLKitBCG : GraphicOverlay.Graphic
        {

            private Android.Graphics.Paint mRectPaint;
            private Android.Graphics.Paint mTextPaint;

            /// <summary>
            /// Boxes are drawn as 4-pixel outlines and labels in 40-pixel text, in the colour
            /// given.
            /// </summary>
            private void SetPaints(Android.Graphics.Color selectedColor)
            {
                mRectPaint = new Android.Graphics.Paint { Color = selectedColor, StrokeWidth = 4.0f };
                mRectPaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
                mTextPaint = new Android.Graphics.Paint { Color = selectedColor, TextSize = 40.0f };
            }

            /// <summary>
            /// Barcode and SimBarcode graphics get a Bc and report a result when drawn. The Rect
            /// and RectF constructors leave Bc null, so they only draw a box. Each constructor
            /// writes its imgDims argument, null included, into the static ImgDims.
            /// </summary>
            public MLKitBCG(GraphicOverlay graphicOverlay,
                                      Barcode bc,
                                      (int, int)? imgDims = null) : base(graphicOverlay)
            {
                ImgDims = imgDims;
                ImageRect = bc.BoundingBox;
                Bc = new BarcodeWrapper(bc);
                Android.Graphics.Color selectedColor = Android.Graphics.Color.OrangeRed;

                SetPaints(selectedColor);
                Sim = false;
            }

            public MLKitBCG(GraphicOverlay graphicOverlay,
                                      SimBarcode bc,
                                      (int, int)? imgDims = null) : base(graphicOverlay)
            {
                ImgDims = imgDims;
                ImageRect = bc.BoundingBox;
                Bc = bc;
                Android.Graphics.Color selectedColor = Android.Graphics.Color.OrangeRed;

                SetPaints(selectedColor);
                Sim = true;
            }


            public MLKitBCG(GraphicOverlay graphicOverlay,
                                      Android.Graphics.Rect rect,
                                      (int, int)? imgDims = null) : base(graphicOverlay)
            {
                ImgDims = imgDims;
                ImageRect = rect;

                SetPaints(Android.Graphics.Color.White);
            }


            /// <summary>
            /// A relative rectangle holds fractions of the canvas size; InitBoundingBox multiplies
            /// them by the canvas width and height.
            /// </summary>
            public MLKitBCG(GraphicOverlay graphicOverlay,
                                      Android.Graphics.RectF relativeRect,
                                      (int, int)? imgDims = null)
                                      : base(graphicOverlay)
            {

                ImgDims = imgDims;
                RelativeRect = relativeRect;
                SetPaints(Android.Graphics.Color.White);
            }

            /// <summary>
            /// Static and shared by every graphic: the last constructor or CalcCoefficients call
            /// sets what all Draw calls read. Draw needs it to be non-null.
            /// </summary>
            public static (int, int)? ImgDims { get; set; }

            public static (float, float)? ScaleDims
            {
                get
                {
                    return Current.ScaleDims;
                }
            }

            public Android.Graphics.RectF RelativeRect
            {
                get;
            }

            public Android.Graphics.Rect ImageRect
            {
                get;
            }

            public Android.Graphics.Rect BoundingBox { get; set; }

            public Android.Graphics.Rect Rect { get; }

            public IBarcode Bc { get; }

            public bool Sim { get; }

            public RectF RelBoundingBox { get; private set; }

            /// <summary>
            /// Static factors shared by every graphic, computed by CalcCoefficients from the
            /// current fragment's layout.
            /// </summary>
            private static float WFactor { get; set; }
            private static float HFactor { get; set; }

            private static float XShift { get; set; } = (-0f);


            /// <summary>
            /// Scale by dimension 1
            /// </summary>
            public static void CalcCoefficients()
            {
                // Sets ImgDims to the preview width and height. For Y scaling, view X comes from
                // image Y and view Y from image X. Example: view 1200x1920, preview 1440x1080 and
                // ScaleDims (1.2, 1.0) give WFactor 1.2*1200/1080 = 1.333 and HFactor 1920/1440 =
                // 1.333. A Y correction of 1.2 then raises HFactor to 1.6.
                var sSize = Current.mPreviewSize;
                ImgDims = (sSize.Width, sSize.Height);

                (int width, int height) viewDims
                    = (Current.mTextureView.Width, Current.mTextureView.Height);

                var dimStudy = Current.DSR;
                XShift = -0;

                if (Current.ScalingType == SclngType.Y)
                {
                    WFactor = ((ScaleDims ?? (1f, 1f)).Item1 * viewDims.width) / ImgDims.Value.Item2;
                    HFactor = ((ScaleDims ?? (1f, 1f)).Item2 * viewDims.height) / ImgDims.Value.Item1;

                    if (dimStudy.CorrectionType == DimStudyResult.ScaleCorrection.X)
                    {
                        WFactor *= dimStudy.CorrectionScale;
                        // With X correction the boxes shift right by the view width times one
                        // minus the Y scale.
                        XShift = viewDims.width * (1 - ScaleDims.Value.Item2);
                    }
                    else
                    {
                        HFactor *= dimStudy.CorrectionScale;
                    }
                }
                else
                {
                    // Branch taken with X scaling, which means C2 and C3. In the C2 example (view
                    // 1080x2000, ScaleDims (1.389, 1)), WFactor = 1080/1440 = 0.75 and HFactor =
                    // 1.389*2000/1080 = 2.572. The Y correction then makes HFactor 2.572*0.75 =
                    // 1.929 and WFactor 1.389.
                    WFactor = ((ScaleDims ?? (1f, 1f)).Item2 * viewDims.width) / ImgDims.Value.Item1;
                    HFactor = ((ScaleDims ?? (1f, 1f)).Item1 * viewDims.height) / ImgDims.Value.Item2;

                    if (dimStudy.CorrectionType == DimStudyResult.ScaleCorrection.Y)
                    {
                        HFactor *= WFactor;
                        WFactor = dimStudy.CorrectionScale;
                        XShift = 0f;
                        // For C3, WFactor becomes the square root of the product held in HFactor,
                        // and HFactor becomes CorrectionScale times that root.
                        if (dimStudy.SDType == DimStudyResult.SDClass.C3)
                        {
                            (var a, WFactor) = (WFactor, HFactor);
                            var w = Java.Lang.Math.Sqrt(WFactor);
                            (HFactor, WFactor) = (a * (float)w, (float)w);
                        }
                    }
                }
            }







            /// <summary>
            /// Rotates the image box by 90 degrees into view coordinates: view X comes from the
            /// preview height minus image Y, and view Y from image X. With ImgDims (1440, 1080), a
            /// box (100, 200, 300, 400), WFactor 1.333, HFactor 1.6 and no shift, the result is
            /// about (906.7, 160, 1173.3, 480).
            /// </summary>
            public override void Draw(Android.Graphics.Canvas canvas)
            {
                if (Sim)
                {
                    DrawSim(canvas);
                    return;
                }

                InitBoundingBox(canvas);

                RectF r = new RectF((ImgDims.Value.Item2 - BoundingBox.Bottom) * WFactor + XShift,
                    BoundingBox.Left * HFactor,
                    (ImgDims.Value.Item2 - BoundingBox.Top) * WFactor + XShift,
                    BoundingBox.Right * HFactor);

                RectF rClean = new RectF(0,
                          0,
                          Current.mTextureView.Width,
                          Current.mTextureView.Height);

                // Only boxes lying fully inside the texture view are drawn and reported.
                // ScanHandler runs each time Draw runs for such a graphic, not only once per
                // barcode.
                if (rClean.Contains(r))
                {
                    PrintRectF(r);
                    canvas.DrawRect(r, mRectPaint);
                    if (Bc == null)
                    {
                        return;
                    }
                    canvas.DrawText(Bc.RawValue, r.Left, r.Bottom + 30, mTextPaint);

                    ScanHandler?.Invoke(new ScanResultEventArgs() { Barcode = Bc.DisplayValue, MLKitBarcodeFormat = Bc.Format });
                    return;
                }
            }

            /// <summary>
            /// Simulated graphics ignore the stored box and draw a fixed square near the top-left
            /// corner before reporting the simulated value.
            /// </summary>
            private void DrawSim(Canvas canvas)
            {
                var r = new RectF(10, 10, 150, 150);
                canvas.DrawRect(r, mRectPaint);
                canvas.DrawText(Bc.RawValue, 10, 10, mTextPaint);

                ScanHandler?.Invoke(new ScanResultEventArgs() { Barcode = Bc.DisplayValue, MLKitBarcodeFormat = Bc.Format });
                return;
            }

            private void DrawRelative(Canvas canvas)
            {
                PrintRectF(RelativeRect);
                PrintRectF(RelBoundingBox);
                canvas.DrawRect(RelBoundingBox, mRectPaint);
            }

            /// <summary>
            /// Undoes the preview scaling by dividing by ScaleDims and truncating to int: with
            /// (1.2, 1.0), Left 100 becomes 83 and Top stays the same. Without ScaleDims the box is
            /// returned unchanged.
            /// </summary>
            private Rect ScaleConvert(Rect boundingBox)
            {
                if (ScaleDims != null)
                {
                    return new Rect(
                        (int)(1 / ScaleDims.Value.Item1 * boundingBox.Left),
                        (int)(1 / ScaleDims.Value.Item2 * boundingBox.Top),
                        (int)(1 / ScaleDims.Value.Item1 * boundingBox.Right),
                        (int)(1 / ScaleDims.Value.Item2 * boundingBox.Bottom));
                }
                else
                {
                    return boundingBox;
                }
            }

            /// <summary>
            /// An image rectangle takes precedence and sets BoundingBox. A relative rectangle
            /// instead fills RelBoundingBox from the canvas size and is the only case that returns
            /// true.
            /// </summary>
            private bool InitBoundingBox(Android.Graphics.Canvas canvas)
            {
                if (ImageRect != null)
                {
                    BoundingBox = ScaleConvert(ImageRect);
                    return false;
                }

                if (RelativeRect != null)
                {
                    RectF boundingBox = new RectF();
                    int width = canvas.Width;
                    int height = canvas.Height;
                    boundingBox.Left = (int)(width * RelativeRect.Left);
                    boundingBox.Top = (int)(height * RelativeRect.Top);
                    boundingBox.Right = (int)(width * RelativeRect.Right);
                    boundingBox.Bottom = (int)(height * RelativeRect.Bottom);
                    RelBoundingBox = boundingBox;
                    return true;
                }
                return false;
            }

            private void PrintRectF(RectF rect)
            {
            }
        }
    }
}
