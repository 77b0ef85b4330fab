// Replacement for the Realm .NET attributes that CalvaTo's models carry.
using System;

namespace Realms
{
    /// <summary>
    /// Marks the property that Find looks objects up by.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>
    /// A property the store neither keeps nor follows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoredAttribute : Attribute
    {
    }

    /// <summary>
    /// An inverse relation; the store does not follow it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BacklinkAttribute : Attribute
    {
        public BacklinkAttribute(string property)
        {
            Property = property;
        }

        public string Property { get; }
    }

    /// <summary>
    /// Linker hint on Android; nothing strips members here.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    /// <summary>
    /// Names the helper of a class whose properties read and write through GetValue and SetValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WovenAttribute : Attribute
    {
        public WovenAttribute(Type helperType)
        {
            HelperType = helperType;
        }

        public Type HelperType { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WovenPropertyAttribute : Attribute
    {
    }
}
