using System;

namespace CalvaTo.Managers
{
    public static class EnumManager
    {
        /// <summary>
        /// Where an exception is entered: the exception types offered have every flag given (none
        /// given offers all).
        /// </summary>
        [Flags]
        public enum ExceptionContext
        {
            NONE = 0,
            FOR_ROUTE_VISIT = 1,
            FOR_PICK = 2,
            FOR_DROP = 4,
            FOR_PARCEL = 8
        }
    }
}
