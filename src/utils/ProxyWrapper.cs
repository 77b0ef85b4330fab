using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace CalvaTo.utils
{
    /// <summary>
    /// Stands for an object behind its interface T and traces each call (WrapTracer, or
    /// WrapTimeTracer with trackTime). An exception of the call is traced and thrown on to the
    /// caller as it was.
    /// </summary>
    public class ProxyWrapper<T> : DispatchProxy where T : class
    {
        protected T mTarget;
        protected ICallEventHandler mCallEventHandler;

        public static T Wrap(T target, IErrorNotify errorNotify = null, bool trackTime = false)
        {
            return Init(DispatchProxy.Create<T, ProxyWrapper<T>>(), target, errorNotify, trackTime);
        }

        protected static T Init(T proxy, T target, IErrorNotify errorNotify, bool trackTime)
        {
            var wrapper = (ProxyWrapper<T>)(object)proxy;
            wrapper.mTarget = target;
            wrapper.mCallEventHandler = trackTime ? new WrapTimeTracer(target, errorNotify) : new WrapTracer(target, errorNotify);
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            object so = mCallEventHandler.BeforeCall(targetMethod);
            try
            {
                return targetMethod.Invoke(mTarget, args);
            }
            catch (TargetInvocationException ex)
            {
                mCallEventHandler.ExceptionInCall(targetMethod, ex.InnerException, so);
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            finally
            {
                mCallEventHandler.AfterCall(targetMethod, so);
            }
        }
    }
}
