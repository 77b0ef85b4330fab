using System.Collections.Specialized;

namespace CalvaTo
{
    /// <summary>
    /// Helper class to use when deserializing json models with Newtonsoft.Json. Marks property as specified when deserializing it from json
    /// </summary>
    static class Specified
    {
        /// <summary>
        /// Assigns the value and marks its bit in the mask, so a reply that sent a default value
        /// still counts as set.
        /// </summary>
        internal static void SetValue<T>(ref BitVector32 specifiedMask, int fieldMask, ref T field, T value)
        {
            field = value;
            specifiedMask[fieldMask] = true;
        }

        /// <summary>
        /// Clearing also resets the field to its default, so an unspecified field holds no stale
        /// value.
        /// </summary>
        internal static void SetSpecified<T>(ref BitVector32 specifiedMask, int fieldMask, ref T field, bool value)
        {
            if (value)
            {
                specifiedMask[fieldMask] = true;
            }
            else
            {
                specifiedMask[fieldMask] = false;
                field = default(T);
            }
        }
    }

}
