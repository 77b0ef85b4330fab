/*
 * Wraps an object in a DispatchProxy so that each call through the proxy reports to a call-event
 * handler before the call, when it throws or its returned Task faults, and after it. The value
 * BeforeCall returns is handed back to the later notifications for the same call. ThreadUtility
 * and UserInfoClass are small helpers: a foreground-thread check and a holder of user details.
 */
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalvaTo.NLog;
using CalvaTo.utils;

namespace CalvaTo
{

    public class ObjectLoggerWrapper : DispatchProxy
    {
        private ICallEventHandler? mCallEventHandler;
        private object target;
        public LoggerClass Logger { get; set; }

        public ObjectLoggerWrapper(
            object target,
            ICallEventHandler? ceh)
        {
            this.target = target;
            mCallEventHandler = ceh;
        }

        /// <summary>
        /// DispatchProxy.Create builds the proxy through this parameterless constructor; Wrap sets
        /// the target and handler afterwards.
        /// </summary>
        public ObjectLoggerWrapper()
        {
            target = null!;
        }

        /// <summary>
        /// The proxy implements T, which DispatchProxy requires to be an interface. trackTime true
        /// selects WrapTimeTracer, otherwise WrapTracer; both get the target and error notifier.
        /// </summary>
        public static T Wrap<T>(T target, IErrorNotify? pErrNotify = null, bool trackTime = false) where T : class
        {
            ObjectLoggerWrapper decoratedDecorator = DispatchProxy.Create<T, ObjectLoggerWrapper>() as ObjectLoggerWrapper;
            decoratedDecorator.target = target as T;
            if (trackTime == false)
            {
                decoratedDecorator.mCallEventHandler = new WrapTracer(target, pErrNotify);
            }
            else
            {
                decoratedDecorator.mCallEventHandler = new WrapTimeTracer(target, pErrNotify);
            }
            return decoratedDecorator as T;
        }


        /// <summary>
        /// Exceptions from the wrapped method reach this catch wrapped in
        /// TargetInvocationException, since the call goes through MethodInfo.Invoke. They are
        /// reported and thrown on to the caller as the method threw them.
        /// </summary>
        protected override object Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var methodCall = targetMethod;
            object so = null;
            // Runs even when targetMethod is null, in which case Invoke returns null without
            // calling anything.
            so = mCallEventHandler?.BeforeCall(methodCall);
            if (methodCall is not null)
            {
                try
                {
                    var returnValue = methodCall.Invoke(target, args);
                    // A Task result returns before the work ends, so AfterCall in the finally
                    // fires first; a later fault is reported only through this continuation.
                    if (returnValue != null && returnValue is Task)
                    {
                        Task task = (Task)returnValue;
                        task.ContinueWith(x => {
                            if (task.IsFaulted)
                            {
                                mCallEventHandler?.ExceptionInCall(methodCall, task.Exception, so);
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted
                        );
                    }
                    return returnValue;
                }
                catch (Exception ex)
                {
                    mCallEventHandler?.ExceptionInCall(methodCall, ex, so);
                    // Rethrows the unwrapped exception while keeping its original stack trace.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw();
                }
                finally
                {
                    mCallEventHandler?.AfterCall(methodCall, so);
                }
            }
            return null;
        }
    }

    public class ThreadUtility
    {
        public static bool IsUIThread()
        {
            // Any foreground thread counts as the UI thread, so a console app's main thread also
            // returns true.
            return !Thread.CurrentThread.IsBackground;
        }

        public static ThreadInfo GetThreadInfo()
        {
            var currentThread = Thread.CurrentThread;
            return new ThreadInfo { IsUiThread = !currentThread.IsBackground };
        }

        public class ThreadInfo
        {
            public bool IsUiThread { get; set; }
        }
    }

    internal class UserInfoClass
    {
        public string? FirstName { get; set; }
        public string? SurName { get; set; }
        public string? UserIdent { get; set; }
        public string? UserPassword { get; set; }
        public string? Auth { get; set; }
        public string? InstallationSecret { get; set; }
        /// <summary>
        /// These two are static, so one value is shared by every instance.
        /// </summary>
        public static string? RegistrationSecret { get; set; }

        public static string? RetryKey { get; set; }
    }

}
