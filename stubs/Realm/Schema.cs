// Replacement for Realm .NET's schema registration (Realms.Schema).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Realms.Schema
{
    /// <summary>
    /// The classes a realm holds: the registered default types and every type stored so far.
    /// </summary>
    public class RealmSchema : IEnumerable<ObjectSchema>
    {
        internal static readonly List<Type> DefaultTypes = new List<Type>();

        private readonly List<ObjectSchema> objects = new List<ObjectSchema>();

        internal RealmSchema(IEnumerable<Type> types)
        {
            foreach (var type in types)
            {
                objects.Add(new ObjectSchema(type));
            }
        }

        public static void AddDefaultTypes(IEnumerable<Type> types)
        {
            lock (DefaultTypes)
            {
                foreach (var type in types)
                {
                    if (!DefaultTypes.Contains(type))
                    {
                        DefaultTypes.Add(type);
                    }
                }
            }
        }

        public IEnumerator<ObjectSchema> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ObjectSchema
    {
        internal ObjectSchema(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        /// <summary>
        /// This is always the class name; in Realm a MapTo attribute on the class gives its schema
        /// another name.
        /// </summary>
        public string Name { get { return Type.Name; } }
    }
}
