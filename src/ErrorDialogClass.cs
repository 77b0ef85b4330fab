using System;
using Android.App;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// The error dialog: title "Virhe", the message and its additional info, an OK button. It may
    /// be called from any thread; the dialog opens on the UI thread.
    /// </summary>
    public class ErrorDialogClass
    {
        public static void ShowErrorDialog(Activity act, string msg, string additionalInfo = null, EventHandler okHandler = null)
        {
            act.RunOnUiThread(() =>
            {
                new AndroidX.AppCompat.App.AlertDialog.Builder(act)
                    .SetTitle(act.GetString(Resource.String.error))
                    .SetMessage(string.IsNullOrEmpty(additionalInfo) ? msg : msg + "\n" + additionalInfo)
                    .SetPositiveButton(act.GetString(Resource.String.ok), (s, e) => okHandler?.Invoke(s, e))
                    .Show();
            });
        }

        /// <summary>
        /// With logIt the message also goes to the log.
        /// </summary>
        public static void ShowErrorDialog(Activity act, string msg, string additionalInfo, bool logIt)
        {
            if (logIt)
            {
                Utils.Log(Level.ERROR, $"ShowErrorDialog: {msg} {additionalInfo}");
            }
            ShowErrorDialog(act, msg, additionalInfo, (EventHandler)null);
        }
    }
}
