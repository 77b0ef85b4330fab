/*
 * Writes log lines to one file per day in the documents folder, gives the activity now in front,
 * and shows alerts and long toasts on that activity's UI thread. An alert or toast without a given
 * activity falls back to the current one.
 */
using System;
using System.IO;
using Android.App;
using Android.Widget;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// Shared helpers: logging to the day's log file, the active activity, alerts and toasts.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Shared by every Log call, so lines written from different threads do not interleave in
        /// the day's file.
        /// </summary>
        private static readonly object logLock = new object();

        public static LoggerClass AppLogger { get; } = new LoggerClass();

        /// <summary>
        /// Appends a line to Log_YYYY-MM-DD.log in the documents folder.
        /// </summary>
        public static void Log(Level level, string text)
        {
            var now = DateTime.Now;
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Month and day are padded to two digits: month 3 and day 5 give
            // "Log_<year>-03-05.log", so the names sort by date.
            string file = Path.Combine(folder, $"Log_{now.Year}-{now.Month.ToString("D2")}-{now.Day.ToString("D2")}.log");
            lock (logLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(file, $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}{Environment.NewLine}");
            }
        }

        public static void Log(Exception ex)
        {
            // ToString carries the type, message, stack trace and any inner exceptions, all on the
            // ERROR level.
            Log(Level.ERROR, ex.ToString());
        }

        public static Activity GetActiveActivity()
        {
            return Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        }

        public static void ShowAlert(string message, Activity activity = null)
        {
            activity = activity ?? GetActiveActivity();
            // Alerts may be asked for from background threads, but a dialog must be built and
            // shown on the UI thread.
            activity.RunOnUiThread(() =>
            {
                new AndroidX.AppCompat.App.AlertDialog.Builder(activity)
                    .SetMessage(message)
                    .SetPositiveButton("OK", (s, e) => { })
                    .Show();
            });
        }

        public static void ShowToast(string message)
        {
            var activity = GetActiveActivity();
            activity.RunOnUiThread(() => Toast.MakeText(activity, message, ToastLength.Long).Show());
        }
    }
}
