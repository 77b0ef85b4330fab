using System;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Widget;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// The helpers of the terminal side: unit load codes, beeps, backend errors shown to the user.
    /// </summary>
    public static partial class Utils
    {
        public enum BeepType
        {
            Freq500,
            Freq1000
        }

        /// <summary>
        /// Unit load codes start with "LPKY", e.g. "LPKY00000001".
        /// </summary>
        public static bool IsUnitloadBarcode(string barcode)
        {
            return barcode != null && barcode.StartsWith("LPKY");
        }

        /// <summary>
        /// The scanner's beep: 500 Hz for a good read, 1000 Hz for an error; long ones for the
        /// terminal's attach results. The device has no tone here, so the beep is logged.
        /// </summary>
        public static void PlayBeep(BeepType type, bool longBeep = false)
        {
            Log(Level.INFO, $"beep {type}{(longBeep ? " long" : "")}");
        }

        public static bool NonNulTrue(bool? value)
        {
            return value == true;
        }

        public static Activity GetValidActivity()
        {
            return GetActiveActivity();
        }

        public static void ShowToast(string message, ToastLength length)
        {
            var activity = GetActiveActivity();
            activity.RunOnUiThread(() => Toast.MakeText(activity, message, length).Show());
        }

        /// <summary>
        /// A toast from any thread; a toast that fails is only logged.
        /// </summary>
        public static void ShowNonCrashingToast(Activity activity, string message)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    Toast.MakeText(activity, message, ToastLength.Short).Show();
                }
                catch (Exception e)
                {
                    Log(e);
                }
            });
        }

        public static void ShowDictionaryException(DictionaryExp dex)
        {
            ShowDictionaryException(GetActiveActivity(), dex);
        }

        /// <summary>
        /// The backend's problem as "title detail"; logged too unless told not to.
        /// </summary>
        public static void ShowDictionaryException(Activity activity, DictionaryExp dex, bool log = true)
        {
            string text = $"{dex.GetProblemByKey("title")} {dex.GetProblemByKey("detail")}".Trim();
            if (log)
            {
                Log(dex);
            }
            ShowAlert(string.IsNullOrEmpty(text) ? Error.ErrorTerminal_ActionFailed : text, activity);
        }

        /// <summary>
        /// A failed backend request told to the user: the backend's problem, a connection problem
        /// or a plain failure. An exception from a task may come wrapped.
        /// </summary>
        public static void HandleWebReqExp(Exception e, bool terminalUsage = false)
        {
            if (e is AggregateException ae && ae.InnerException != null)
            {
                e = ae.InnerException;
            }
            Log(e);
            var activity = terminalUsage ? TerminalActivity.Current ?? GetActiveActivity() : GetActiveActivity();
            if (e is DictionaryExp dex)
            {
                ShowDictionaryException(activity, dex, false);
            }
            else if (e is HttpRequestException)
            {
                ShowAlert(Error.ErrorTerminal_BackendActionFailedDueToConnectionProblem, activity);
            }
            else
            {
                ShowAlert(Error.ErrorTerminal_ActionFailed, activity);
            }
        }

        /// <summary>
        /// The device's memory now; printing checks it before many labels.
        /// </summary>
        public static ActivityManager.MemoryInfo GetMemoryInfo()
        {
            var memoryInfo = new ActivityManager.MemoryInfo();
            var activityManager = (ActivityManager)Application.Context.GetSystemService(Context.ActivityService);
            activityManager.GetMemoryInfo(memoryInfo);
            return memoryInfo;
        }
    }
}
