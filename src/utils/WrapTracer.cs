using System;
using System.Diagnostics;
using System.Reflection;
using CalvaTo.NLog;

namespace CalvaTo.utils
{
    /// <summary>
    /// Logs the calls of a wrapped object and the exceptions they throw; an exception is also
    /// told to the error notify, when one is given.
    /// </summary>
    public class WrapTracer : ICallEventHandler
    {
        private readonly IErrorNotify mErrNotify;

        public WrapTracer(object target, IErrorNotify errNotify)
        {
            Target = target;
            mErrNotify = errNotify;
        }

        public object Target { get; set; }

        public virtual object BeforeCall(MethodInfo msg)
        {
            Utils.Log(Level.TRACE, Target.GetType().Name + "." + msg.Name);
            return null;
        }

        public virtual void AfterCall(MethodInfo msg, object stackObj)
        {
        }

        public void ExceptionInCall(MethodInfo msg, Exception ex, object stackObj)
        {
            Utils.Log(Level.ERROR, Target.GetType().Name + "." + msg.Name + " - " + ex);
            mErrNotify?.ErrorInCall(msg, ex);
        }
    }

    /// <summary>
    /// A tracer that also logs how long each call took.
    /// </summary>
    public class WrapTimeTracer : WrapTracer
    {
        public WrapTimeTracer(object target, IErrorNotify errNotify) : base(target, errNotify)
        {
        }

        public override object BeforeCall(MethodInfo msg)
        {
            return Stopwatch.StartNew();
        }

        public override void AfterCall(MethodInfo msg, object stackObj)
        {
            Utils.Log(Level.TRACE, Target.GetType().Name + "." + msg.Name + " " + ((Stopwatch)stackObj).ElapsedMilliseconds + " ms");
        }
    }
}
