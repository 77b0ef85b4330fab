// Stand-in for the app's data folder (Context.DataDir) and for logcat
// (Android.Util.Log), whose lines go to logcat.txt in the host's data folder.
using System;
using System.IO;
using Android.StandIn;

namespace Android.Content
{
    public partial class Context
    {
        public virtual Java.IO.File DataDir => new Java.IO.File(Directory.CreateDirectory(Device.DataDir).FullName);
    }
}

namespace Android.Util
{
    public static partial class Log
    {
        static readonly object gate = new object();

        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            lock (gate)
            {
                System.IO.File.AppendAllText(Path.Combine(Device.DataDir, "logcat.txt"), $"{DateTime.Now:HH:mm:ss.fff} {level}/{tag}: {msg}{Environment.NewLine}");
            }
            return msg.Length;
        }
    }
}
