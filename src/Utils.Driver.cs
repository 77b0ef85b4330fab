using System;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Text;
using CalvaTo.NLog;
using CalvaTo.utils;

namespace CalvaTo
{
    /// <summary>
    /// The helpers of the driver side: fragments shown, work on the database thread, times as
    /// text, errors shown to the driver.
    /// </summary>
    public static partial class Utils
    {
        public enum DateTimeForm
        {
            Date,
            DateTime
        }

        /// <summary>
        /// True when a fragment with the tag is added and visible.
        /// </summary>
        public static bool CheckIfFragmentIsDisplayed(AndroidX.Fragment.App.FragmentManager fm, string tag, out AndroidX.Fragment.App.Fragment fragment)
        {
            fragment = fm.FindFragmentByTag(tag);
            return fragment != null && fragment.IsVisible;
        }

        /// <summary>
        /// Runs the action on the handler's thread and waits for it at most timeoutMs; on that
        /// thread itself the action runs at once.
        /// </summary>
        public static void RunOnHandlerThread(Action action, IHandlerAccess access, int timeoutMs)
        {
            if (access.HandlerThread == Thread.CurrentThread)
            {
                action();
                return;
            }
            var done = new ManualResetEventSlim();
            access.HandlerAccess.Post(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            if (!done.Wait(timeoutMs))
            {
                Log(Level.WARN, $"RunOnHandlerThread: not done in {timeoutMs} ms");
            }
        }

        /// <summary>
        /// The backend's form: "2023-11-06T10:30:00".
        /// </summary>
        public static string DateTime2String(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// The form shown to the user: "6.11.2023 10:30".
        /// </summary>
        public static string DateTime2String2(DateTime dt)
        {
            return dt.ToString("d.M.yyyy HH:mm");
        }

        /// <summary>
        /// A backend time is a date ("2023-11-06") or a date and time ("2023-11-06T10:30:00");
        /// null when it is neither.
        /// </summary>
        public static (DateTimeForm, DateTime?) ParseDateTimeFormat(string text)
        {
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return (DateTimeForm.Date, date);
            }
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                return (DateTimeForm.DateTime, dt);
            }
            return (DateTimeForm.DateTime, null);
        }

        /// <summary>
        /// Updates are checked when log-in gave an update address.
        /// </summary>
        public static bool CheckForUpdate()
        {
            var prefs = Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private);
            return !string.IsNullOrEmpty(prefs.GetString("swupdateUrl", null));
        }

        public static string GetApplicationVersion()
        {
            return typeof(Utils).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// The error is logged and shown with the title, e.g. "Yhteysvirhe: No connection".
        /// </summary>
        public static void HandleShowError(Exception ex, string title = null)
        {
            Log(ex);
            ShowAlert(string.IsNullOrEmpty(title) ? ex.Message : title + ": " + ex.Message);
        }

        /// <summary>
        /// Takes the codes out of the scanned codes.
        /// </summary>
        public static void RemoveFromDict<T>(System.Collections.Concurrent.ConcurrentDictionary<string, T> dict, System.Collections.Generic.List<string> codes)
        {
            foreach (var code in codes ?? new System.Collections.Generic.List<string>())
            {
                dict.TryRemove(code, out _);
            }
        }

        public static ISpanned CallCorrectFromHtmlMethod(string html)
        {
            return Html.FromHtml(html, FromHtmlOptions.ModeLegacy);
        }

        /// <summary>
        /// The routes as received, one line a route with its visit and pair counts.
        /// </summary>
        public static void LogReceivedRouteResp(JsonModels.FetchRoutesVPResponse response)
        {
            foreach (var r in response.JsonRoutes ?? new System.Collections.Generic.List<JsonRoute>())
            {
                Log(Level.DEBUG, $"Received route {r.RouteIdentity} {r.RouteName}: visits {r.Visits?.Count}, pairs {r.VisitPairs?.Count}, cancel {r.Cancel}");
            }
        }
    }
}
