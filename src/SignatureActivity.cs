/*
 * Runs a landscape signature screen, plus a routes polling task that posts itself again every 60
 * seconds while the driver is logged in and not in offline dev mode. Callers pass their callbacks
 * through ShowSignatureActivity, which stores them in static members before starting the activity.
 * On confirm, the pad is rendered to a bitmap, shrunk, made opaque and PNG-encoded, then passed as
 * Base64 to the OK handler with the identities of removed packages. Static mode, counts and
 * package lists shared with other screens drive the stats menu title and what leaving without a
 * signature does.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CalvaTo.DataModels;
using CalvaTo.Fragments;
using CalvaTo.NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Android.Views.View;

namespace CalvaTo
{

    internal class RunnableClassForPolling : Java.Lang.Object, Java.Lang.IRunnable
    {
        RoutesActivity activity;
        public RunnableClassForPolling(RoutesActivity act)
        {
            this.activity = act;
        }
        /// <summary>
        /// Each run re-posts a new instance of itself only when it completes normally, so the
        /// polling chain stops as soon as the login or offline check fails.
        /// </summary>
        public async void Run()
        {

            if (LoginFragment.LoggedInToDriverSide && !(StubDataManager.OffLineDevMode))
            {
                // When the activity this runnable holds is destroyed, polling moves to the current
                // RoutesActivity, if that one is still alive, and this chain ends without
                // re-posting.
                if (activity.IsDestroyed)
                {
                    if (!RoutesActivity.CurrentRoutesAct.IsDestroyed)
                    {
                        RoutesActivity.CurrentRoutesAct.StartPollThread();
                    }
                    return;
                }
              
                Console.WriteLine("RunnableClassForPolling - Run()");
                // Converts the monotonic nanosecond clock to milliseconds.
                long now = Java.Lang.JavaSystem.NanoTime() / 1000000L;

                // Adds the whole seconds since the previous run to the idle time, e.g. previous
                // 120500 ms and now 180700 ms gives 180 - 120 = 60 seconds added.
                activity.ElapsedTimeFromLastUserAction = (activity.ElapsedTimeFromLastUserAction + (now / 1000) - (activity.PreviousNanoTimeInMilliSeconds / 1000));

                activity.PreviousNanoTimeInMilliSeconds = now;

                /* Polling Routes with login	*/
                await activity.PollRoutesAsync(true);

                /* Send response POST requests (UNSENT requests objects)	*/
                // no need to wait!
                try { activity.SendUnsendRequests(); } catch (Exception e) { }

                // Schedules the next poll 60000 ms from now; any exception from sending the
                // pending requests is ignored, so this line is still reached.
                activity.pollHandler.PostDelayed(new RunnableClassForPolling(activity), 60000);
            }
            else
            {
                // Logging out or switching to offline dev mode clears the running flag, so polling
                // can be started again later.
                RoutesActivity.PollThreadRunning = false;
            }
        }
    }
    [Activity(Label = "Signature")]
    public class SignatureActivity : AppCompatLogger
    {
        /// <summary>
        /// A null delegate, or one that returns true, lets the user leave without signing; a false
        /// return triggers the confirmation prompt.
        /// </summary>
        public static Func<bool> AllowExitWithoutSigning;

        /// <summary>
        /// Raised once per confirmed signature by CompressAndConvert; the last item holds the
        /// identities of the packages in Removeds, or an empty list.
        /// </summary>
        public static event Action<(
        string, //clarification
        string, //contentType,
        string, //base64Content
        List<string>
        )> OnOKButtonPressed;
     
        public static event Action NoSignatureAction;

        public bool DisabledMode { get; private set; }


        public enum SignatureMode
        {
            Unload,
            FreeScannAndExep,
            None
        }
        /// <summary>
        /// Selects how the stats menu item is titled and what tapping it does; None gives an empty
        /// title.
        /// </summary>
        public static SignatureMode SignMode { get; set; } = SignatureMode.None;
                                                                   
        public static string NoSignatureMessage;

        public static List<Package> Barcodes { get; internal set; }

        public static List<Package> Removeds { get; private set; }
 
        public static IMenuItem MenuStats { get; private set; }
        /// <summary>
        /// Item1 is reset to the Barcodes count by UpdateRemoveds; both values are shown in the
        /// stats menu title.
        /// </summary>
        public static (int, int) SignStats { get; set; } = (0, 0);
       

        private EditText mClarification;
        private bool mSignatureDrawn = false; // see if it's blank or not
        private Android.Views.View mBtnOk;


        /* 
         * Show Signature Activity during sign mode
        */
        public static void ShowSignatureActivity(Activity act,
            Action<(string,string,string,
            List<string>)> SignatureActivity_OnOKButtonPressed,
            Func<bool> allowExitWithoutSigning = null, Action noSignatureAction = null)
        {
            // Clears the earlier subscribers first, so only the callbacks of the most recent
            // caller are invoked.
            OnOKButtonPressed = null;
            AllowExitWithoutSigning = null;
            NoSignatureAction = null;
            OnOKButtonPressed += SignatureActivity_OnOKButtonPressed;
            AllowExitWithoutSigning += allowExitWithoutSigning;
            NoSignatureAction += noSignatureAction;

            var signatureIntent = new Intent(act, typeof(SignatureActivity));
            act.StartActivity(signatureIntent);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.SignatureLayout);
            RequestedOrientation = ScreenOrientation.Landscape;
          
            mBtnOk = FindViewById(Resource.Id.btnOk);
            mBtnOk.Click += okButton_Click;
            mClarification = FindViewById<EditText>(Resource.Id.sgt_ClarificationRow);
            mClarification.FocusChange += mClarification_FocusChange;

            AndroidX.AppCompat.Widget.Toolbar topBar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.topbar);
            SetSupportActionBar(topBar);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetTitle(Resource.String.signatureTitle);

            var signPad = FindViewById<Android.Gestures.GestureOverlayView>(Resource.Id.signature);
            // Any completed stroke on the pad marks the signature as drawn; Clear resets the flag.
            signPad.GestureEvent += (s, eargs) =>
            {
                mSignatureDrawn = true;
            };
        }

       

        private void mClarification_FocusChange(object sender, FocusChangeEventArgs e)
        {
            // FocusChange fires on both gaining and losing focus, so the keyboard is shown only
            // when the field has just gained focus.
            if (mClarification.IsFocused)
                ((InputMethodManager)(this?.GetSystemService(Context.InputMethodService)))
                               .ShowSoftInput(mClarification, ShowFlags.Implicit);
        }

        private async void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Confirming needs both a drawn signature and non-blank clarification text; either
                // missing shows a message and keeps the screen open.
                if (!mSignatureDrawn)
                {
                    AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                    dialog.SetTitle("");
                    dialog.SetMessage(GetString(Resource.String.noSignatureMessage));
                    dialog.SetPositiveButton(GetString(global::Android.Resource.String.Ok), (senderAlert, args) => {

                    });

                    dialog.Create().Show();
                    return;
                }

                if (string.IsNullOrWhiteSpace(mClarification.Text.Trim()))
                {
                    AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                    dialog.SetTitle("");
                    dialog.SetMessage(GetString(Resource.String.messageClarification));
                    dialog.SetPositiveButton(GetString(global::Android.Resource.String.Ok), (senderAlert, args) => {

                    });

                    dialog.Create().Show();
                    return;
                }

                // Disabling the button keeps a second tap from sending the signature again while
                // encoding runs.
                mBtnOk.Enabled = false;
                var signPad = FindViewById<Android.Gestures.GestureOverlayView>(Resource.Id.signature);


                var clarification = FindViewById<EditText>(Resource.Id.sgt_ClarificationRow).Text;
                // The pad is rendered before Finish, while the view is still laid out.
                var bm = GetBitmapFromView(signPad);
                Finish();
                await CompressAndConvert(clarification = mClarification.Text.Trim(), bm);
                // Handlers are cleared only after CompressAndConvert has invoked them.
                ClearOkHandlers();
            }
            catch (Exception ex) { Log(Level.TRACE, "SignatureActivity - OkButton_Click(), " + ex.ToString()); }
        }

        private static async Task CompressAndConvert(string clarification, Bitmap bm)
        {
            try
            {
                var stream = new MemoryStream();
                // Any exception from resizing, encoding or the handler itself is logged at TRACE
                // level and the handler gets no result.
                await Resize(bm).CompressAsync(Bitmap.CompressFormat.Png, 100, stream);
                var byteArray = stream.ToArray();
                if (OnOKButtonPressed != null)
                    OnOKButtonPressed((
                     clarification.Trim(),
                     "image/png",
                     Convert.ToBase64String(byteArray),
                     Removeds?.Select(p => p.PackageIdentity)?.ToList() ?? new List<string>()
                     ));
            }
            catch(Exception ex)
            {
                LoggerClass logger = new LoggerClass();
                logger.Log(NLog.Level.TRACE, ex.ToString());
            }
        }

        private Bitmap GetBitmapFromView(Android.Views.View view)
        {
            // Draws the view at its current pixel size into an ARGB_8888 bitmap.
            Bitmap returnedBitmap = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(returnedBitmap);
            view.Draw(canvas);
            return returnedBitmap;
        }

        private static Bitmap Resize(Bitmap originalImage)
        {
            var opt = new Android.Graphics.BitmapFactory.Options();
            opt.InPurgeable = true;
            var height = originalImage.Height;
            var width = originalImage.Width;
            // Integer division happens before the float conversion, e.g. a 1203x402 pad becomes
            // 300x100.
            float scaleHeight = height / 4, scaleWidth = width / 4;
            var img = Bitmap.CreateScaledBitmap(originalImage, (int)scaleWidth, (int)scaleHeight, true);
            // The RGB_565 copy has no alpha channel, so a fully transparent zero pixel would turn
            // black; such pixels are set to white first.
            SetZeroAlphasToWhite(img);

            Bitmap result = img.Copy(Bitmap.Config.Rgb565, img.IsMutable);
            // The scaled intermediate is recycled because only the RGB_565 copy is returned.
            img.Recycle();
            return result;
        }

        private static void SetZeroAlphasToWhite(Bitmap img)
        {
            var height = img.Height;
            var width = img.Width;

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    var s = img.GetPixel(i, j);
                    // The packed pixel value is split into its channels, so all four checks
                    // are true only when the pixel value is 0.
                    var color = new Color(s);
                    if (color.A == 0 && color.R == 0 && color.G == 0 && color.B == 0)
                        img.SetPixel(i, j, Color.White);
                }
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.signatureMenu, menu);
            MenuStats = menu.FindItem(Resource.Id.menuStats);
            UpdateStatText();
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// MenuStats must already be set by OnCreateOptionsMenu before this is called.
        /// </summary>
        private static void UpdateStatText()
        {
            if (SignMode == SignatureMode.Unload)
                MenuStats.SetTitle($"Kuitatut: {SignStats.Item1}, Poikkeamat: {SignStats.Item2}");
            else if (SignMode != SignatureMode.None)
            {
                // Outside Unload mode, (5, 0) shows only the first count, (5, 2) shows both, and
                // any case with Item1 equal to 0 shows both counts as 0.
                if (SignStats.Item1 != 0 && SignStats.Item2 != 0)
                    MenuStats.SetTitle($"Kuitatut: {SignStats.Item1}, Poikkeamat: {SignStats.Item2}");
                else
                if(SignStats.Item1 != 0 && SignStats.Item2 == 0)
                    MenuStats.SetTitle($"Kuitatut: {SignStats.Item1}");
                else MenuStats.SetTitle($"Kuitatut: 0, Poikkeamat: 0");
            }
            else MenuStats.SetTitle("");
        }
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case global::Android.Resource.Id.Home:
                    // Pressing Home follows the same exit rule as the Back button.
                    if (AllowExitWithoutSigning?.Invoke() != false)
                        Finish();
                    else ExitWithoutSignatureHandling();


                    return true;
                case Resource.Id.menuClear:
                    Clear();
                    return true;
                case Resource.Id.menuStats:
                    HandleStatsClick();
                    return true;
                

                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        private void HandleStatsClick()
        {
            switch (SignMode)
            {
                case SignatureMode.Unload:
                    // Switches the unload screen's done button to return to signing, then leaves
                    // this screen so that screen shows again.
                    UnloadCargoFragment.UnloadDoneButtonMode = UnloadCargoFragment.DoneButtonMode.ReturnToSign;
                    Finish();
                    base.OnBackPressed();
                    break;
                case SignatureMode.FreeScannAndExep:
                    // Passes the shared Barcodes list to the listing dialog before it is shown.
                    SignatureListingFragment.Init(Barcodes, this);
                    SignatureListingFragment signaturelstFrg = new SignatureListingFragment();
                    var transaction = SupportFragmentManager.BeginTransaction();
                    signaturelstFrg.Show(transaction, "signLstFrg");
                    break;
                default:
                    break;
            }
        }

        private void Clear()
        {
            var signPad = FindViewById<Android.Gestures.GestureOverlayView>(Resource.Id.signature);
            var imageView = FindViewById<ImageView>(Resource.Id.imgSignature);

            signPad.Clear(false);
            mSignatureDrawn = false;
            imageView.SetImageBitmap(null);
            FindViewById<EditText>(Resource.Id.sgt_ClarificationRow).Text = null;
        }

        public static void ClearOkHandlers()
        {
            OnOKButtonPressed = null;
            AllowExitWithoutSigning = null;
            NoSignatureAction = null;
            // Empties Removeds in place rather than setting it to null, so later calls to
            // NullCheckRemoveds keep the same list.
            Removeds?.Clear();
        }

        public override void OnBackPressed()
        {
            if (AllowExitWithoutSigning?.Invoke() != false)
            {
                ClearOkHandlers();
                base.OnBackPressed();
            }
            else 
                ExitWithoutSignatureHandling();
        }


        private async void ExitWithoutSignatureHandling()
        {
            // Only a yes answer runs NoSignatureAction and leaves the screen; a no answer keeps
            // the user on the signature screen.
            if (await AsyncYesNoDialog.ShowAsync(this, "Allekirjoitus pakollinen", NoSignatureMessage))
            {
                NoSignatureAction?.Invoke();
                ClearOkHandlers();
                base.OnBackPressed();
            }
        }

        internal void UpdateRemoveds(List<Package> includedPackages)
        {
            // Only the first count is refreshed from Barcodes; the second is kept as it is.
            SignStats = (Barcodes.Count,  SignStats.Item2);
            UpdateStatText();
            ZeroPkgsCheck();
        }

        private void ZeroPkgsCheck()
        {
            // In free scanning mode, an empty package list means there is nothing to sign, so OK
            // runs the no-signature action and closes the screen.
            if (SignMode == SignatureMode.FreeScannAndExep && Barcodes.Count == 0)
            {
                AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                dialog.SetTitle("");
                dialog.SetMessage(GetString(Resource.String.tryingSignZeroPkgs));
                dialog.SetPositiveButton(GetString(global::Android.Resource.String.Ok), (senderAlert, args) => {
                    NoSignatureAction?.Invoke();
                    Finish();

                });

                dialog.Create().Show();
            }
        }
        internal static void NullCheckRemoveds()
        {
            if (Removeds == null)
            {
                // Creates the list only when it is missing, so existing entries are kept.
                Removeds = new List<Package>();
            }
        }

        protected override void OnResume()
        {
            // Resets the unload done button to normal each time this screen comes to the
            // foreground, so ReturnToSign lasts only until the user returns here.
            UnloadCargoFragment.UnloadDoneButtonMode = UnloadCargoFragment.DoneButtonMode.Normal;
            base.OnResume();
        }
    }
}
