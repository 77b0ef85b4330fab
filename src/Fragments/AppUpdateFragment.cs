/*
 * Dialog that offers an app update. The caller must set Response, holding the status, version and
 * HTTP response, before showing it. The yes button hands the version and response to
 * AppUpdateManager.DoUpdate, shows a toast and dismisses. The no-button handler dismisses the
 * dialog and posts a delayed action through mSnoozeHandler. That action shows a fresh,
 * non-cancelable copy with the same Response, using the static mActivity to reach the fragment
 * manager.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Managers;
using CalvaTo.NLog;
using System;
using System.Net;
using System.Net.Http;
using CalvaTo.JsonModels;





namespace CalvaTo.Fragments
{
    public class AppUpdateFragment : DialogFragment
    {
        private AppUpdateManager mUpdMngr;
        ProgressBar mUpdateProgress;
        TextView mUpdateProgressTxt;

        public Tuple<HttpStatusCode, JsonAppUpdateVersion, HttpResponseMessage> Response { get; internal set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            mUpdMngr = AppUpdateManager.GetAppUpdateManager();
            // Frameless dialog style; the theme argument is passed through as given.
            SetStyle(DialogFragment.StyleNoFrame, 1);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var view = inflater.Inflate(Resource.Layout.layout_trm_appupdatedialog, container, false);
            
            var updateYesBtn = view.FindViewById<Button>(Resource.Id.button_app_update_yes);
            var updateNoBtn = view.FindViewById<Button>(Resource.Id.button_app_update_no);
            var updateMessageTxt = view.FindViewById<TextView>(Resource.Id.textview_app_update_msg);
            updateMessageTxt.Text = GetString(Resource.String.trm_appupdate_title);
            // The no button is hidden, so the visible choice is the yes button.
            updateNoBtn.Visibility = ViewStates.Invisible;
            mUpdateProgress = view.FindViewById<ProgressBar>(Resource.Id.progressBarAppUpdate);
            mUpdateProgress.Visibility = ViewStates.Invisible;
            mUpdateProgressTxt = view.FindViewById<TextView>(Resource.Id.textviewUpdateProgress);

            updateYesBtn.Click += (s, e) =>
            {
                 mUpdateProgress.Visibility = ViewStates.Visible;
                 updateMessageTxt.Text = GetString(Resource.String.trm_appupdatemsg_downloading);
                // Response must be non-null here. Item2 is the version model and Item3 is the raw
                // HTTP response passed to the update manager.
                mUpdMngr.DoUpdate(Response.Item2, Activity, Response.Item3);
                Toast.MakeText(Context, GetString(Resource.String.trm_appupdatemsg_after) , ToastLength.Long).Show() ;
                Dismiss();
                
            };
            updateNoBtn.Click += (s, e) =>
            {
                // Stored statically so the delayed callback can still reach an activity after this
                // dialog has been dismissed.
                mActivity = Activity;
                mSnoozeHandler.PostDelayed(() =>
                {
                    try
                    {
                        // The new instance carries the same Response, so the re-shown dialog
                        // offers the same update. Any exception during showing is only logged at
                        // ERROR level.
                        var appUpdtDialogFrag = new AppUpdateFragment();
                        appUpdtDialogFrag.Cancelable = false;
                        appUpdtDialogFrag.Response = Response;
                        var ft = (mActivity as AndroidX.AppCompat.App.AppCompatActivity).SupportFragmentManager.BeginTransaction();
                        appUpdtDialogFrag.Show(ft, "appUpdateFragment");
                    }
                    catch (Exception ex)
                    {
                        Utils.Log(Level.ERROR, ex.Message);
                    }
                }, 600000); //update after 10 minutes
                Dismiss();

            };

            return view;
        }
        /// <summary>
        /// Created with no looper argument, so the handler is tied to the thread that constructs
        /// the fragment, normally the UI thread.
        /// </summary>
        public Handler mSnoozeHandler = new Handler();
        static Android.App.Activity mActivity;

        /// <summary>
        /// Android recreates fragments through a public parameterless constructor, so this one must
        /// exist.
        /// </summary>
        public AppUpdateFragment()
        {
        }
    }
}
