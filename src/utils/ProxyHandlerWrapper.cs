using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CalvaTo.utils
{
    /// <summary>
    /// A ProxyWrapper for an object whose calls must run on its own thread (a Realm instance is
    /// bound to the thread that opened it). A call made on another thread is posted to the
    /// target's HandlerAccess and waited for; its result or exception comes back to the caller.
    /// </summary>
    public class ProxyHandlerWrapper<T> : ProxyWrapper<T> where T : class
    {
        public static new T Wrap(T target, IErrorNotify errorNotify = null, bool trackTime = false)
        {
            return Init(DispatchProxy.Create<T, ProxyHandlerWrapper<T>>(), target, errorNotify, trackTime);
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var access = (IHandlerAccess)mTarget;
            if (access.HandlerThread == Thread.CurrentThread)
            {
                return base.Invoke(targetMethod, args);
            }

            object result = null;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                access.HandlerAccess.Post(() =>
                {
                    try
                    {
                        result = base.Invoke(targetMethod, args);
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }
    }
}
