/*
 * Runs one terminal-side polling pass on the activity's handler, then posts a fresh runnable for a
 * minute later, so polling repeats while logged in and not in offline dev mode. Each pass adds to
 * the activity's idle counter, awaits the message poll, then reposts.
 */
using System;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Views;
using AndroidX.AppCompat.App;
using Realms;
using Java.Lang;
using Android.Content.Res;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using Android.Graphics;
using AndroidX.SwipeRefreshLayout.Widget;

namespace CalvaTo
{
    internal class TrmRunnableClassForPolling : Java.Lang.Object, IRunnable
    {
        TerminalActivity activity;
        public TrmRunnableClassForPolling(TerminalActivity act)
        {
            activity = act;
        }
        public async void Run()
        {
            if (LoginFragment.LoggedInToTerminalSide && !StubDataManager.OffLineDevMode)
            {
                var reRun = false;
                try
                {
                    System.Console.WriteLine($"RunnableClassForPolling - Run()");

                    Utils.Log(NLog.Level.INFO, $"Terminalside polling run");

                    // Nanoseconds divided by 1,000,000 give milliseconds.
                    long CurrentNanoTimeInMilliSeconds = (Java.Lang.JavaSystem.NanoTime() / 1000000);

                    // Adds elapsed whole seconds; each value is divided by 1000 first, so 61,900
                    // ms and 1,200 ms add 61 - 1 = 60.
                    activity.ElapsedTimeFromLastUserAction = (activity.ElapsedTimeFromLastUserAction + (CurrentNanoTimeInMilliSeconds / 1000) - (activity.PreviousNanoTimeInMilliSeconds / 1000));
                    activity.PreviousNanoTimeInMilliSeconds = CurrentNanoTimeInMilliSeconds;

                    await activity.PollMessagesAsync(true);
                    

                    reRun = activity.pollHandler.PostDelayed(new TrmRunnableClassForPolling(activity), 60000);
                }
                catch (System.Exception e)
                {
                    Utils.Log(e);
                    // An exception still schedules the next pass, so polling keeps going.
                    if (!reRun)
                    {
                        activity.pollHandler.PostDelayed(new TrmRunnableClassForPolling(activity), 60000);
                    }
                }
            }
            else
            {
                // Ends the chain: nothing is reposted and the running flag is cleared.
                TerminalActivity.PollThreadRunning = false;
            }
        }
    }
}
