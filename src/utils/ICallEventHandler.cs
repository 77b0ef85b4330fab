/*
 * Declares hooks run around method calls on a target object: before, after, and on exception.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;


namespace CalvaTo.utils
{
    public interface ICallEventHandler
    {
        object Target { set; get; }

        void AfterCall(MethodInfo msg, object stackObj);

        object BeforeCall(MethodInfo msg);

        void ExceptionInCall(MethodInfo msg, Exception ex, object stackObj);
    }
}
