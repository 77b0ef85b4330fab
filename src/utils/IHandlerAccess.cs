/*
 * Gives access to an Android message Handler and an associated thread.
 */
using System.Reflection.Emit;
using System.Threading;
using Android.OS;
using CalvaTo.Managers;

namespace CalvaTo.utils
{
    public interface IHandlerAccess
    {
        Handler HandlerAccess { get; }
        Thread HandlerThread { get; }
    }
}
