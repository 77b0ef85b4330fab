using System;
using System.Reflection;

namespace CalvaTo.utils
{
    /// <summary>
    /// Told by a call tracer when a wrapped call throws.
    /// </summary>
    public interface IErrorNotify
    {
        void ErrorInCall(MethodInfo method, Exception ex);
    }
}
