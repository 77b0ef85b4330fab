using System.Collections;
using System.Linq;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// Writes the camera set-up values to the log.
    /// </summary>
    public static class MLKitUtils
    {
        public static void PrintOut(object value, string title)
        {
            string text = value is IEnumerable list && !(value is string)
                ? string.Join(", ", list.Cast<object>())
                : value?.ToString();
            Utils.Log(NLog.Level.INFO, $"{title}: {text}");
        }
    }
}
