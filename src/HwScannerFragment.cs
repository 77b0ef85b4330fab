/*
 * While the fragment is resumed it keeps the hardware scanner running and passes each result to
 * HandleScannResult on the UI thread, and OnPause pauses the scanner. Texts, messages and
 * try-again buttons are all kept by a ScannUINotifs object made in the constructor, which is also
 * given PauseScanning and ContinueScanning; the cancel handler is linked back to this fragment
 * there too. Init sets the result handler and the title. RestoreUI only marks the UI for restoring
 * at the next OnResume.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo
{
    /// <summary>
    /// The screen of hardware scanning: title, data, messages and the stop and try-again buttons.
    /// While it is on screen the hardware scanner reads, and each code goes to HandleScannResult on
    /// the UI thread.
    /// </summary>
    public class HwScannerFragment : AndroidX.Fragment.App.Fragment, ScanningManager.IScannFragmentUIControl
    {
        /// <summary>
        /// Set both when an instance is made and on each resume, so it points to the last one made
        /// or resumed.
        /// </summary>
        public static HwScannerFragment Current { get; private set; }

        private readonly ScanningManager.CancelHandler cancelHandler;
        private readonly ScanningManager.ScannUINotifs uiNotifs;
        private bool restoreUI;

        public HwScannerFragment(ScanningManager.CancelHandler cancelHandler)
        {
            this.cancelHandler = cancelHandler;
            cancelHandler.ScannFragment = this;
            uiNotifs = new ScanningManager.ScannUINotifs(this, PauseScanning, ContinueScanning);
            Current = this;
        }

        public Action<ScanResult> HandleScannResult { get; set; }

        /// <summary>
        /// Both title values come from the static Stash of ScannUINotifs, not from this instance.
        /// </summary>
        public string TitleText => ScanningManager.ScannUINotifs.Stash.TitleText;
        public TerminalActivity.ColorTitle ColourTitleText => ScanningManager.ScannUINotifs.Stash.ColorTitle;

        /// <summary>
        /// When false, OnStop leaves the notification UI as it is instead of clearing it.
        /// </summary>
        public bool ClearOnStop { get; set; } = true;
        public bool UserWantsToStopScanning { get; set; }
        public bool Running { get; private set; }

        public void Init(string title, string data, Action<ScanResult> handleScannResult)
        {
            HandleScannResult = handleScannResult;
            SetTitleText(title, data);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Each new view starts with the stop request cleared.
            UserWantsToStopScanning = false;
            View view = inflater.Inflate(Resource.Layout.hwscanner, container, false);
            uiNotifs.OnCreateView(view, this);
            view.FindViewById<Button>(Resource.Id.btnBrarolixKorvaa).Click += (s, e) => cancelHandler.BtnCancel_Click(s, e, Activity);
            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            uiNotifs.PresetUITexts();
        }

        public override void OnResume()
        {
            base.OnResume();
            Current = this;
            // The restore runs once: the flag set by RestoreUI is cleared after use, and scanning
            // is started again afterwards.
            if (restoreUI)
            {
                uiNotifs.RestoreUI(this);
                restoreUI = false;
            }
            ContinueScanning();
        }

        public override void OnPause()
        {
            PauseScanning();
            base.OnPause();
        }

        public override void OnStop()
        {
            if (ClearOnStop)
                uiNotifs.Clear();
            base.OnStop();
        }

        public void ContinueScanning()
        {
            Running = true;
            // Activity is read when each result arrives; if the fragment is no longer attached it
            // is null and the result is dropped. With no scanner manager nothing starts, yet
            // Running is still set.
            ScanningManager.HwScannerManager?.StartScann(result =>
            {
                var act = Activity;
                act?.RunOnUiThread(() => HandleScannResult?.Invoke(result));
            });
        }

        public void PauseScanning()
        {
            Running = false;
            ScanningManager.HwScannerManager?.Pause();
        }

        public void RestoreUI()
        {
            restoreUI = true;
        }

        public void SetTitleText(string text, string data = null)
        {
            uiNotifs.SetTitleText(text, data);
        }

        public void SetTitleText(TerminalActivity.ColorTitle ct)
        {
            uiNotifs.SetTitleText(ct, null);
        }

        public bool IsTryAgainVisible()
        {
            return uiNotifs.IsTryAgainVisible();
        }

        public void HideTryAgainButtons()
        {
            uiNotifs.HideTryAgainButtons();
        }

        public void ShowTryAgainButtons()
        {
            uiNotifs.ShowTryAgainButtons();
        }

        public void ShowScannerNotification(object value, ScanningManager.InfoMessageType msgType, int? extraTime = null)
        {
            uiNotifs.ShowScannerNotification(value, msgType, extraTime);
        }

        public void ShowInfoMessage(string msg, ScanningManager.InfoMessageType msgType, bool hideTitle = true)
        {
            uiNotifs.ShowInfoMessage(msg, msgType, hideTitle);
        }

        public void HideInfoMessage(Activity activity)
        {
            uiNotifs.HideInfoMessage(activity);
        }
    }
}
