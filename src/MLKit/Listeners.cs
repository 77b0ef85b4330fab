/*
 * Holds the Camera2 callbacks that drive MLKitScannFragment's camera. A ready preview surface
 * opens the camera, and the opened device starts the preview session. Once configured, the session
 * starts a repeating preview request, and frames from an ImageReader go to ML Kit barcode
 * scanning. The callbacks read and write the fragment's fields directly, such as mCameraDevice,
 * mCaptureSession, mState and mCameraOpenCloseLock. mPreviewRequestBuilder and mBackgroundHandler
 * must be set before the session is configured. Scan results clear the overlay boxes and redraw
 * them.
 */
using System.Threading;
using Android.Gms.Tasks;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Media;
using Android.Runtime;
using Android.Views;
using Xamarin.Google.MLKit.Vision.Barcode.Common;
using Xamarin.Google.MLKit.Vision.Barcode;
using Xamarin.Google.MLKit.Vision.Common;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// The camera callbacks of the scanner fragment: the preview texture, the camera device, the
    /// capture session and the frames, which the ML Kit scanner reads and whose codes are boxed
    /// on the overlay.
    /// </summary>
    public static class Listeners
    {
        public class SurfaceTextureListener : Java.Lang.Object, TextureView.ISurfaceTextureListener
        {
            private readonly MLKitScannFragment owner;

            public SurfaceTextureListener(MLKitScannFragment owner)
            {
                this.owner = owner;
            }

            public void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height)
            {
                // The camera is opened only once a surface exists, and the view's size in pixels
                // is passed on.
                owner.OpenCamera(width, height);
            }

            public bool OnSurfaceTextureDestroyed(SurfaceTexture surface)
            {
                // Returning true lets the TextureView release the SurfaceTexture itself; nothing
                // else is done with the surface here.
                return true;
            }

            public void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height)
            {
                // A resize recomputes the preview transform for the new width and height.
                owner.ConfigureTransform(width, height);
            }

            public void OnSurfaceTextureUpdated(SurfaceTexture surface)
            {
            }
        }

        public class CameraStateListener : CameraDevice.StateCallback
        {
            private readonly MLKitScannFragment owner;

            public CameraStateListener(MLKitScannFragment owner)
            {
                this.owner = owner;
            }

            public override void OnOpened(CameraDevice camera)
            {
                // The lock taken in OpenCamera is given back once the camera is open.
                owner.mCameraOpenCloseLock.Release();
                // The device is stored before the session is created, because OnConfigured returns
                // early while mCameraDevice is null.
                owner.mCameraDevice = camera;
                owner.CreateCameraPreviewSession();
            }

            public override void OnDisconnected(CameraDevice camera)
            {
                // The lock is also released here, so a disconnect before OnOpened still gives it
                // back. Clearing mCameraDevice makes a later OnConfigured skip the session.
                owner.mCameraOpenCloseLock.Release();
                camera.Close();
                owner.mCameraDevice = null;
            }

            public override void OnError(CameraDevice camera, CameraError error)
            {
                Utils.Log(NLog.Level.ERROR, $"Kameran virhe {error}");
                // Errors reuse the disconnect path, so the lock is released and the device closed
                // and cleared before the toast is shown.
                OnDisconnected(camera);
                owner.ShowToast("Kameran virhe");
            }
        }

        public class CameraCaptureSessionCallback : CameraCaptureSession.StateCallback
        {
            private readonly MLKitScannFragment owner;

            public CameraCaptureSessionCallback(MLKitScannFragment owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// The preview starts with continuous focus and repeats until the session closes.
            /// </summary>
            public override void OnConfigured(CameraCaptureSession session)
            {
                // If the camera closed or disconnected while the session was being configured,
                // mCameraDevice is null and the session is not used.
                if (owner.mCameraDevice == null)
                    return;

                owner.mCaptureSession = session;
                try
                {
                    // Continuous picture focus keeps the preview focused without a trigger.
                    // SetAutoFlash adds the flash mode to the same builder before Build turns it
                    // into mPreviewRequest.
                    owner.mPreviewRequestBuilder.Set(CaptureRequest.ControlAfMode, (int)ControlAFMode.ContinuousPicture);
                    owner.SetAutoFlash(owner.mPreviewRequestBuilder);
                    owner.mPreviewRequest = owner.mPreviewRequestBuilder.Build();
                    owner.mCaptureCallback = new CameraCaptureListener(owner);
                    // The repeating request runs on mBackgroundHandler, and every completed frame
                    // reaches CameraCaptureListener.
                    session.SetRepeatingRequest(owner.mPreviewRequest, owner.mCaptureCallback, owner.mBackgroundHandler);
                }
                catch (CameraAccessException e)
                {
                    Utils.Log(e);
                }
            }

            public override void OnConfigureFailed(CameraCaptureSession session)
            {
                owner.ShowToast("Kameran esikatselu ei käynnistynyt");
            }
        }

        /// <summary>
        /// Follows a still capture through focus lock and precapture back to the preview.
        /// </summary>
        public class CameraCaptureListener : CameraCaptureSession.CaptureCallback
        {
            private readonly MLKitScannFragment owner;

            public CameraCaptureListener(MLKitScannFragment owner)
            {
                this.owner = owner;
            }

            public override void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result)
            {
                // WAITING_LOCK starts the precapture sequence, and WAITING_PRECAPTURE moves on to
                // WAITING_NON_PRECAPTURE. From WAITING_NON_PRECAPTURE or PREVIEW_PICTURE_TAKEN,
                // the state becomes PICTURE_TAKEN and focus is unlocked. Any other state is
                // ignored, so frames in any other state do nothing here.
                switch (owner.mState)
                {
                    case MLKitScannFragment.STATE_WAITING_LOCK:
                        owner.RunPrecaptureSequence();
                        break;
                    case MLKitScannFragment.STATE_WAITING_PRECAPTURE:
                        owner.mState = MLKitScannFragment.STATE_WAITING_NON_PRECAPTURE;
                        break;
                    case MLKitScannFragment.STATE_WAITING_NON_PRECAPTURE:
                    case MLKitScannFragment.STATE_PREVIEW_PICTURE_TAKEN:
                        owner.mState = MLKitScannFragment.STATE_PICTURE_TAKEN;
                        owner.UnlockFocus();
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one frame at a time with the ML Kit scanner; frames that come meanwhile are let
        /// go. The codes found replace the boxes on the overlay, and drawing a box reports its code.
        /// </summary>
        public class MLKitImageAvailableListener : Java.Lang.Object, ImageReader.IOnImageAvailableListener
        {
            private readonly MLKitScannFragment owner;
            /// <summary>
            /// One scanner client per listener, reused for every frame.
            /// </summary>
            private readonly IBarcodeScanner scanner = BarcodeScanning.GetClient();
            /// <summary>
            /// 0 while idle and 1 while a frame is being scanned; Interlocked.Exchange lets only
            /// one frame claim it.
            /// </summary>
            private int busy;

            public MLKitImageAvailableListener(MLKitScannFragment owner)
            {
                this.owner = owner;
            }

            public void OnImageAvailable(ImageReader reader)
            {
                // AcquireLatestImage drops older queued frames, so a slow scan picks up the newest
                // one; null means no frame is ready.
                var image = reader.AcquireLatestImage();
                if (image == null)
                    return;

                // Exchange sets busy to 1 and returns the old value. If that value was already 1,
                // a scan is running and this frame is closed at once; frames are also closed while
                // owner.Running is false. Every path closes the image, so the reader's buffers are
                // handed back.
                if (!owner.Running || Interlocked.Exchange(ref busy, 1) == 1)
                {
                    image.Close();
                    return;
                }

                // The frame stays in the sensor's orientation; the boxes are turned when drawn.
                var input = InputImage.FromMediaImage(image, 0);
                // The frame's width and height are kept as a tuple and passed with each code to
                // DrawBoundingBox.
                var dims = (image.Width, image.Height);
                image.Close();

                scanner.Process(input)
                    .AddOnSuccessListener(new Result(found =>
                    {
                        // The old boxes are cleared even when no code is found, so an empty result
                        // empties the overlay. InvalGraphOverlay then asks for a single redraw.
                        owner.ClearBoundingBoxes();
                        // The success result arrives as a Java list, and each item is cast to
                        // Barcode with JavaCast.
                        foreach (var item in (JavaList)found)
                        {
                            owner.DrawBoundingBox(item.JavaCast<Barcode>(), dims);
                        }
                        owner.InvalGraphOverlay();
                        // busy goes back to 0 only in these two listeners, so the next frame is
                        // scanned only after this one has succeeded or failed.
                        busy = 0;
                    }))
                    .AddOnFailureListener(new Result(failure =>
                    {
                        Utils.Log(NLog.Level.ERROR, $"Viivakoodin luku epäonnistui: {failure}");
                        busy = 0;
                    }));
            }

            /// <summary>
            /// One class serves as both the success and the failure listener; the wrapped handler
            /// receives either the result object or the exception.
            /// </summary>
            private class Result : Java.Lang.Object, IOnSuccessListener, IOnFailureListener
            {
                private readonly System.Action<object> handler;

                public Result(System.Action<object> handler)
                {
                    this.handler = handler;
                }

                public void OnSuccess(Java.Lang.Object result) => handler(result);

                public void OnFailure(Java.Lang.Exception e) => handler(e);
            }
        }
    }
}
