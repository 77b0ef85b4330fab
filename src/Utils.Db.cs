using System;
using System.Collections.Generic;
using System.Linq;
using CalvaTo.DataModels;
using CalvaTo.NLog;
using static CalvaTo.Managers.MessagingMngr;

namespace CalvaTo
{
    /// <summary>
    /// The helpers of the database and its models.
    /// </summary>
    public static partial class Utils
    {
        public static void Log(Exception ex, string text)
        {
            Log(Level.ERROR, text + " " + ex);
        }

        /// <summary>
        /// Now in local time, as the backend takes its times: "2023-11-06T10:30:00".
        /// </summary>
        public static string GetDateNow()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        public static bool NullBool(bool? value, bool nullValue = false)
        {
            return value ?? nullValue;
        }

        /// <summary>
        /// Copies each readable property of source to the writable property of the same name and
        /// type in dest, except those named in skipped.
        /// </summary>
        public static void PropertyCopy<S, D>(ref S source, ref D dest, List<string> skipped)
        {
            foreach (var (sp, dp) in CopyPairs(typeof(S), typeof(D), skipped))
            {
                dp.SetValue(dest, sp.GetValue(source));
            }
        }

        /// <summary>
        /// PropertyCopy that copies no nulls: a null in source keeps the value in dest.
        /// </summary>
        public static void PropertyCopyNOC<S, D>(S source, ref D dest, List<string> skipped)
        {
            foreach (var (sp, dp) in CopyPairs(typeof(S), typeof(D), skipped))
            {
                var value = sp.GetValue(source);
                if (value != null)
                {
                    dp.SetValue(dest, value);
                }
            }
        }

        private static IEnumerable<(System.Reflection.PropertyInfo, System.Reflection.PropertyInfo)> CopyPairs(Type s, Type d, List<string> skipped)
        {
            return s.GetProperties()
                .Where(sp => sp.CanRead && !skipped.Contains(sp.Name))
                .Select(sp => (sp, d.GetProperty(sp.Name)))
                .Where(p => p.Item2 != null && p.Item2.CanWrite && p.Item2.PropertyType.IsAssignableFrom(p.sp.PropertyType))
                .ToList();
        }

        /// <summary>
        /// Whom a stored message is for: the app types from its target's flags, and whether it
        /// names routes or users.
        /// </summary>
        public static void SetMetaDataTargetVals(RealmMessage rmsg, ref Message msg)
        {
            var t = rmsg.Target;
            bool driver = t.DriverApp == true;
            bool terminal = t.TerminalApp == true;
            msg.MetaData.AppType = t.AllMobile == true || driver == terminal ? AppType.All : driver ? AppType.Driver : AppType.Terminal;
            msg.MetaData.Type = t.RouteIds.Count > 0 ? MsgType.Route : t.UserIdents.Count > 0 ? MsgType.User : MsgType.None;
        }
    }
}
