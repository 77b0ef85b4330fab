using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CalvaTo.Managers;

namespace CalvaTo
{
    /// <summary>
    /// The helpers of the wizards and the exception screens.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// The exception types of the context: those that have each of its flags (all types for
        /// NONE), after the "0000" entry that means no exception.
        /// </summary>
        public static List<SubException> GetExceptions(ExceptionContext context)
        {
            var exceptions = new List<SubException> { new SubException { Code = "0000", Title = "Valitse poikkeama" } };
            exceptions.AddRange(DeliveryTypeMngr.Instance.GetExceptionTypes().Where(e => ExceptionFits(e, context)));
            return exceptions;
        }

        public static bool ExceptionFits(SubException exception, ExceptionContext context)
        {
            return (!context.HasFlag(ExceptionContext.FOR_ROUTE_VISIT) || exception.ForRouteVisit)
                && (!context.HasFlag(ExceptionContext.FOR_PICK) || exception.ForPick)
                && (!context.HasFlag(ExceptionContext.FOR_DROP) || exception.ForDrop)
                && (!context.HasFlag(ExceptionContext.FOR_PARCEL) || exception.ForParcel);
        }

        /// <summary>
        /// A new file for a photo in the app's pictures folder, e.g. "lp_kolli_20231106_103000_1.jpg".
        /// </summary>
        public static Java.IO.File CreateImageFile(string prefix, Context context)
        {
            var dir = context.GetExternalFilesDir("Pictures");
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            int n = 1;
            Java.IO.File file;
            while ((file = new Java.IO.File(dir, $"{prefix}{stamp}_{n}.jpg")).Exists())
            {
                n++;
            }
            return file;
        }

        /// <summary>
        /// A date and time as the backend writes them ("yyyy-MM-ddTHH:mm:ss"); null for null or
        /// text that is no date.
        /// </summary>
        public static DateTime? ParseDefaultDateTime(string dateTime)
        {
            DateTime result;
            if (dateTime != null && DateTime.TryParse(dateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return null;
        }

        public static string DateTime2String(DateTime? dateTime)
        {
            return dateTime?.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// One line an exception sent: its type and whether it went, with the backend's instruction
        /// or problem; null when none were sent.
        /// </summary>
        public static string ProcessResultDicts(List<(Dictionary<string, object> result, ExceptionRequest Excep)> results)
        {
            if (results == null || results.Count == 0)
            {
                return null;
            }
            return string.Join(", ", results.Select(r =>
            {
                var title = r.Excep?.SubException?.Title ?? r.Excep?.SubException?.Code;
                object obj;
                if (r.result != null && r.result.TryGetValue("success", out obj))
                {
                    var instruction = (obj as ExceptionResponse)?.Enough?.Instruction;
                    return string.IsNullOrEmpty(instruction) ? $"{title}: lähetetty" : $"{title}: lähetetty ({instruction})";
                }
                if (r.result != null && r.result.TryGetValue("error", out obj) && obj is JsonProblem problem)
                {
                    return $"{title}: ei lähetetty ({problem.Title} {problem.Detail})";
                }
                return $"{title}: ei lähetetty";
            }));
        }

        public static void ShowUnknownPkgToast(Activity activity, string barcode)
        {
            activity.RunOnUiThread(() => Toast.MakeText(activity, $"Tuntematon kolli {barcode}", ToastLength.Short).Show());
        }

        public static void Log(NLog.Level level, string format, params object[] args)
        {
            Log(level, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void HideSoftKeyboard(View view, Activity activity)
        {
            var imm = activity?.GetSystemService(Context.InputMethodService) as InputMethodManager;
            imm?.HideSoftInputFromWindow(view?.WindowToken, HideSoftInputFlags.None);
        }
    }
}
