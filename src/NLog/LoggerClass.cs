using System;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;

namespace CalvaTo.NLog
{
    /// <summary>
    /// Base for classes that log; each line goes to the day's log file through Utils.Log.
    /// </summary>
    public class LoggerClass
    {
        public void Log(Level level, string text, params object[] args)
        {
            Utils.Log(level, args.Length > 0 ? string.Format(text, args) : text);
        }
    }

    /// <summary>
    /// AppCompatActivity that logs.
    /// </summary>
    public class AppCompatLogger : AppCompatActivity
    {
        public void Log(Level level, string text, params object[] args)
        {
            Utils.Log(level, args.Length > 0 ? string.Format(text, args) : text);
        }
    }

    /// <summary>
    /// Fragment that logs.
    /// </summary>
    public class FragmentLogger : Fragment
    {
        public void Log(Level level, string text, params object[] args)
        {
            Utils.Log(level, args.Length > 0 ? string.Format(text, args) : text);
        }
    }
}
