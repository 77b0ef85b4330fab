/*
 * Signs the driver in again with the remembered credentials and, if the backend reports an error,
 * shows a dialog that lets the user reconnect through MainActivity or leave the app. A static
 * read-once flag marks that such a reconnect is under way. UsedActivity must be set before
 * ReloginHandler is called.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using System;
using System.Text;
using System.Threading.Tasks;

using CalvaTo.NLog;

namespace CalvaTo
{
    class ReLoginManager
    {
        static bool reloginOnTheWay = false;
        /// <summary>
        /// Reading the property returns the flag and clears it, so only the first reader after a
        /// set sees true.
        /// </summary>
        public static bool ReloginOnTheWay { 
            get 
            {
                var oldVal = reloginOnTheWay;
                reloginOnTheWay = false;
                return oldVal;
            } 
            set => reloginOnTheWay = value; 
        }
        public static AppCompatLogger UsedActivity { get; set; }

        public static async Task<bool> ReloginHandler()
        {
            if (UsedActivity == null)
            {
                throw new Exception("No activity on relogin handler");
            }

            // Reads the field, not the property, so this check leaves the flag set.
            if (reloginOnTheWay)
            {
                return false;
            }
            var loginManager = new LoginManager();
            var previousUserInfo = loginManager.IsPreviousUser();
            string previousUser = previousUserInfo["previousUser"];
            string previousPass = previousUserInfo["previousPass"];
            var response = await loginManager.CheckCredentials(previousUser, previousPass);

            // Success here means a non-null response without an "error" key, by which point
            // CheckCredentials has already stored the new tokens. A null response returns false
            // without showing the dialog.
            if (response != null && !response.ContainsKey("error"))
            {
                UsedActivity.Log(Level.TRACE, "DoLogin() - Relogin success");
                Managers.TrmUnitLoadMngr.Instance.FetchData(null);
                return true;
            }
            else if (response != null && response.ContainsKey("error"))
            {
                var problem = (JsonProblem)response["error"];
                string message = $"Error in relogin: {problem.Title} with status: {problem.Status}";
                UsedActivity.Log(Level.ERROR, message);
                ShowReloginDialog(UsedActivity);
                
            }
            return false;
        }

        public static void ShowReloginDialog(Android.App.Activity activity)
        {
            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
            builder.SetTitle(activity.GetString(Resource.String.session_timeout_relogin_title));
            builder.SetMessage(activity.GetString(Resource.String.session_timeout_relogin_message));
            builder.SetPositiveButton(activity.GetString(Resource.String.session_relogin_button_connect), delegate
            {
                // The flag is set before MainActivity starts, so the next read of ReloginOnTheWay
                // sees true once.
                ReLoginManager.ReloginOnTheWay = true;
                activity.StartActivity(typeof(MainActivity));
            });

            builder.SetNegativeButton(activity.GetString(Resource.String.session_relogin_button_exit), delegate
            {
                // FinishAffinity closes this activity and the ones below it in the same task.
                activity.FinishAffinity();
            });

            builder.Show();
        }
    }
}
