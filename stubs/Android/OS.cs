// Stand-in for Android.OS: bundles, the main looper and handlers over the device's queue.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.StandIn;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public partial class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        public Bundle()
        {
        }

        internal void Put(string key, object value) => map[key] = value;
        public object Get(string key) => map.TryGetValue(key, out var v) ? v : null;
        public bool ContainsKey(string key) => map.ContainsKey(key);
        public ICollection<string> KeySet() => map.Keys.ToList();

        public void PutString(string key, string value) => Put(key, value);
        public void PutBoolean(string key, bool value) => Put(key, value);
        public void PutInt(string key, int value) => Put(key, value);
        public void PutLong(string key, long value) => Put(key, value);
        public string GetString(string key) => Get(key) as string;
        public string GetString(string key, string defaultValue) => Get(key) as string ?? defaultValue;
        public bool GetBoolean(string key) => GetBoolean(key, false);
        public bool GetBoolean(string key, bool defaultValue) => Get(key) is bool b ? b : defaultValue;
        public int GetInt(string key) => GetInt(key, 0);
        public int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;
        public long GetLong(string key, long defaultValue = 0) => Get(key) is long l ? l : defaultValue;
    }

    public partial class Looper : Java.Lang.Object
    {
        public static Looper MainLooper { get; } = new Looper();
        public static void Prepare()
        {
        }
    }

    public partial class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public object Obj { get; set; }
    }

    public partial class Handler : Java.Lang.Object
    {
        readonly ICallback callback;
        readonly HandlerThread thread;

        public interface ICallback
        {
            bool HandleMessage(Message msg);
        }

        /// <summary>
        /// With no looper given, posts go to the device's main queue whatever thread creates the
        /// handler, unlike Android, which binds the handler to the calling thread's looper.
        /// </summary>
        public Handler()
        {
        }

        public Handler(Looper looper)
        {
            thread = looper is HandlerThreadLooper l ? l.Thread : null;
        }

        public Handler(Looper looper, ICallback callback) : this(looper)
        {
            this.callback = callback;
        }

        public Handler(ICallback callback)
        {
            this.callback = callback;
        }

        public Looper Looper => thread != null ? thread.Looper : Looper.MainLooper;

        public bool Post(Action action) => PostDelayed(action, 0);
        public bool Post(Java.Lang.IRunnable r) => PostDelayed(r.Run, 0);
        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis) => PostDelayed(r.Run, delayMillis);

        public bool PostDelayed(Action action, long delayMillis)
        {
            if (thread != null)
            {
                // On a HandlerThread the delay is ignored and the work runs as soon as the thread
                // reaches it, unlike Android, which waits delayMillis first.
                thread.Enqueue(action);
            }
            else
            {
                Device.Post(new Posted(this, action).Run, delayMillis);
            }
            // Always true in this stub, even when the HandlerThread has quit and Enqueue dropped
            // the work, where Android returns false for a looper that is exiting.
            return true;
        }

        public void RemoveCallbacks(Java.Lang.IRunnable r)
        {
            Device.RemoveWhere(a => a.Target is Posted p && p.Owner == this && p.Action.Target == r);
        }

        public virtual void HandleMessage(Message msg)
        {
            callback?.HandleMessage(msg);
        }

        partial class Posted
        {
            public Posted(Handler owner, Action action)
            {
                Owner = owner;
                Action = action;
            }

            public Handler Owner { get; }
            public Action Action { get; }
            public void Run() => Action();
        }
    }

    partial class HandlerThreadLooper : Looper
    {
        public HandlerThread Thread;
    }

    /// <summary>A background thread running posted work in order.</summary>
    public partial class HandlerThread : Java.Lang.Object
    {
        readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
        readonly HandlerThreadLooper looper;
        System.Threading.Thread thread;

        public HandlerThread(string name)
        {
            Name = name;
            looper = new HandlerThreadLooper { Thread = this };
        }

        public string Name { get; }
        public Looper Looper => looper;

        public void Start()
        {
            thread = new System.Threading.Thread(() =>
            {
                foreach (var a in work.GetConsumingEnumerable())
                {
                    Device.OperationStarted();
                    try
                    {
                        a();
                    }
                    catch (Exception ex)
                    {
                        Device.Emit("CRASH (" + Name + "): " + ex);
                    }
                    finally
                    {
                        Device.OperationCompleted();
                    }
                }
            }) { IsBackground = true, Name = Name };
            thread.Start();
        }

        internal void Enqueue(Action a)
        {
            if (!work.IsAddingCompleted)
            {
                work.Add(a);
            }
        }

        public bool QuitSafely()
        {
            work.CompleteAdding();
            return true;
        }
    }

    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33
    }

    public static partial class Build
    {
        public static string Manufacturer => "StandIn";
        public static string Device => "host";

        public static partial class VERSION
        {
            /// <summary>
            /// Fixed at API 33 and release 13 in this stub, where Android reports the device's own
            /// version.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
        }
    }
}
