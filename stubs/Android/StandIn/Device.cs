// Stand-in for the Android device and OS: the main looper with its clock, the activity stack, the
// app's resources and the lines the host prints. Not part of Android; the host program drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Android.StandIn
{
    public static partial class Device
    {
        static readonly object gate = new object();
        static readonly List<(long due, long seq, Action action)> queue = new List<(long, long, Action)>();
        static long seq;
        static int busy;
        static long lastPost = Environment.TickCount64;
        static readonly List<string> lines = new List<string>();

        public static Thread MainThread { get; private set; }
        public static LooperContext Context { get; private set; }

        /// <summary>Virtual milliseconds since start; `wait` advances it.</summary>
        public static long Now { get; private set; }
        public static string DataDir { get; set; } = Path.Combine(Path.GetTempPath(), "calvato-data");
        public static Assembly AppAssembly { get; set; }
        public static List<Android.App.Activity> Activities { get; } = new List<Android.App.Activity>();
        public static List<object> Dialogs { get; } = new List<object>();
        public static bool NetworkOn { get; set; } = true;

        public static void Emit(string line)
        {
            lock (lines)
            {
                lines.Add(line);
            }
        }

        public static List<string> TakeLines()
        {
            lock (lines)
            {
                var r = lines.ToList();
                lines.Clear();
                return r;
            }
        }

        /// <summary>
        /// Delays count on the virtual clock Now, not in real time: a post with a delay runs only
        /// once Advance has moved Now up to its due time, unlike Android's Handler.PostDelayed,
        /// which runs after the real time has passed.
        /// </summary>
        public static void Post(Action action, long delayMs = 0)
        {
            lock (gate)
            {
                queue.Add((Now + Math.Max(0, delayMs), seq++, action));
                lastPost = Environment.TickCount64;
                Monitor.PulseAll(gate);
            }
        }

        public static void RemoveWhere(Func<Action, bool> match)
        {
            lock (gate)
            {
                queue.RemoveAll(q => match(q.action));
            }
        }

        public static bool IsMainThread => Thread.CurrentThread == MainThread;

        public static void OperationStarted() => Interlocked.Increment(ref busy);
        public static void OperationCompleted()
        {
            Interlocked.Decrement(ref busy);
            lock (gate)
            {
                lastPost = Environment.TickCount64;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Starts the main looper thread.</summary>
        public static void StartMainThread()
        {
            var ready = new ManualResetEventSlim();
            MainThread = new Thread(() =>
            {
                Context = new LooperContext();
                SynchronizationContext.SetSynchronizationContext(Context);
                ready.Set();
                Loop();
            }) { IsBackground = true, Name = "main" };
            MainThread.Start();
            ready.Wait();
        }

        static void Loop()
        {
            while (true)
            {
                Action next = null;
                lock (gate)
                {
                    var due = queue.Where(q => q.due <= Now).OrderBy(q => q.due).ThenBy(q => q.seq).FirstOrDefault();
                    if (due.action != null)
                    {
                        queue.Remove(due);
                        next = due.action;
                    }
                    else
                    {
                        Monitor.Wait(gate, 50);
                    }
                }
                if (next != null)
                {
                    Interlocked.Increment(ref busy);
                    try
                    {
                        next();
                    }
                    catch (Exception ex)
                    {
                        // An exception from a posted action is caught here, printed as a CRASH
                        // line, and the looper goes on, whereas on Android an uncaught exception
                        // on the main thread ends the app's process.
                        Emit("CRASH: " + ex);
                    }
                    Interlocked.Decrement(ref busy);
                    lock (gate)
                    {
                        lastPost = Environment.TickCount64;
                    }
                }
            }
        }

        /// <summary>Runs an action on the main thread and waits until the looper is idle.</summary>
        public static void RunAndSettle(Action action, int maxMs = 20000)
        {
            Post(action);
            Settle(maxMs);
        }

        /// <summary>Waits until nothing is due, no async handler runs and nothing was posted for a while.</summary>
        public static void Settle(int maxMs = 20000, int quietMs = -1)
        {
            quietMs = quietMs < 0 ? QuietMs : quietMs;
            long end = Environment.TickCount64 + maxMs;
            lock (gate)
            {
                while (Environment.TickCount64 < end)
                {
                    bool due = queue.Any(q => q.due <= Now);
                    bool pending = due || Volatile.Read(ref busy) > 0;
                    long quiet = Environment.TickCount64 - lastPost;
                    // A handler that awaits the user's answer to an open dialog stays busy; after a
                    // quiet second the app is taken to wait on the user.
                    if ((!pending && quiet >= quietMs) || (!due && Dialogs.Count > 0 && quiet >= 1000))
                    {
                        return;
                    }
                    Monitor.Wait(gate, 20);
                }
            }
        }

        /// <summary>How long nothing must happen before the looper counts as idle.</summary>
        public static int QuietMs { get; set; } = 150;

        /// <summary>Advances the clock step by step, running what falls due.</summary>
        public static void Advance(long ms)
        {
            long target = Now + ms;
            while (true)
            {
                long next;
                lock (gate)
                {
                    next = queue.Where(q => q.due > Now && q.due <= target).Select(q => q.due).DefaultIfEmpty(target).Min();
                    Now = next;
                    Monitor.PulseAll(gate);
                }
                Settle();
                if (next >= target)
                {
                    break;
                }
            }
        }

        public static Android.App.Activity CurrentActivity => Activities.LastOrDefault(a => !a.IsFinishing);
    }

    /// <summary>Posts continuations to the main looper and counts running async void handlers.</summary>
    public partial class LooperContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Device.IsMainThread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Device.Post(() =>
            {
                try
                {
                    d(state);
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
        }

        public override void OperationStarted() => Device.OperationStarted();
        public override void OperationCompleted() => Device.OperationCompleted();
        public override SynchronizationContext CreateCopy() => this;
    }
}
