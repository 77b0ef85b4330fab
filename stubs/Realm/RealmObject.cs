// Replacement for Realm .NET's RealmObject: plain classes whose values the in-memory store keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Realms.Weaving;

namespace Realms
{
    public abstract class RealmObjectBase : INotifyPropertyChanged
    {
        internal RealmStore Store;

        /// <summary>
        /// Values of a managed woven object (one with a WovenAttribute); instances added over the
        /// same key share one row.
        /// </summary>
        internal Dictionary<string, object> Row;

        /// <summary>
        /// Gives get-only IList properties without an initialiser a list of their own.
        /// </summary>
        protected RealmObjectBase()
        {
            foreach (var field in RealmTypeInfo.Get(GetType()).ListFields)
            {
                if (field.GetValue(this) == null)
                {
                    field.SetValue(this, Activator.CreateInstance(typeof(List<>).MakeGenericType(field.FieldType.GetGenericArguments())));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsManaged { get { return Realm != null; } }

        /// <summary>
        /// False once the object has been removed from its realm.
        /// </summary>
        public bool IsValid { get; internal set; } = true;

        public Realm Realm { get; internal set; }

        protected object GetValue(string propertyName)
        {
            lock (Row)
            {
                object value;
                return Row.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        protected void SetValue(string propertyName, object value)
        {
            lock (Row)
            {
                Row[propertyName] = value;
            }
        }

        /// <summary>
        /// The primary key's setter; the key was checked when the object was added.
        /// </summary>
        protected void SetValueUnique(string propertyName, object value)
        {
            // Any value is written here, even to the key of a managed object, whereas Realm throws
            // when a managed object's primary key is changed.
            SetValue(propertyName, value);
        }

        /// <summary>
        /// The event fires only when this is called; Realm also raises it for a managed object's
        /// properties when a committed write changes them.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class RealmObject : RealmObjectBase
    {
    }

    /// <summary>
    /// What the store reads from a model class by reflection, found once a type.
    /// </summary>
    internal class RealmTypeInfo
    {
        private static readonly Dictionary<Type, RealmTypeInfo> infos = new Dictionary<Type, RealmTypeInfo>();

        internal RealmProperty PrimaryKey;
        internal IRealmObjectHelper Helper;
        internal List<RealmProperty> Values = new List<RealmProperty>();
        internal List<RealmProperty> Lists = new List<RealmProperty>();
        internal List<RealmProperty> Links = new List<RealmProperty>();
        internal List<RealmProperty> ObjectLists = new List<RealmProperty>();
        internal List<FieldInfo> ListFields = new List<FieldInfo>();

        internal static RealmTypeInfo Get(Type type)
        {
            lock (infos)
            {
                RealmTypeInfo info;
                if (!infos.TryGetValue(type, out info))
                {
                    info = new RealmTypeInfo(type);
                    infos[type] = info;
                }
                return info;
            }
        }

        private RealmTypeInfo(Type type)
        {
            var woven = type.GetCustomAttribute<WovenAttribute>();
            if (woven != null)
            {
                Helper = (IRealmObjectHelper)Activator.CreateInstance(woven.HelperType, true);
            }

            foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (p.DeclaringType == typeof(RealmObjectBase) || p.GetIndexParameters().Length > 0 || p.GetGetMethod() == null ||
                    p.IsDefined(typeof(IgnoredAttribute)) || p.IsDefined(typeof(BacklinkAttribute)))
                {
                    continue;
                }
                var property = new RealmProperty(p);
                if (p.IsDefined(typeof(PrimaryKeyAttribute)))
                {
                    PrimaryKey = property;
                }

                var listOf = p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(IList<>)
                    ? p.PropertyType
                    : p.PropertyType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
                if (listOf != null && p.PropertyType != typeof(string))
                {
                    Lists.Add(property);
                    if (typeof(RealmObjectBase).IsAssignableFrom(listOf.GetGenericArguments()[0]))
                    {
                        ObjectLists.Add(property);
                    }
                    if (p.GetSetMethod() == null && p.PropertyType.IsInterface)
                    {
                        var field = p.DeclaringType.GetField("<" + p.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (field != null)
                        {
                            ListFields.Add(field);
                        }
                    }
                }
                else if (p.GetSetMethod() != null)
                {
                    Values.Add(property);
                    if (typeof(RealmObjectBase).IsAssignableFrom(p.PropertyType))
                    {
                        Links.Add(property);
                    }
                }
            }
        }

        internal object KeyOf(RealmObjectBase obj)
        {
            return PrimaryKey.Get(obj);
        }

        /// <summary>
        /// Every related object: direct links first, then list items.
        /// </summary>
        internal IEnumerable<RealmObjectBase> Related(RealmObjectBase obj)
        {
            foreach (var p in Links)
            {
                var child = (RealmObjectBase)p.Get(obj);
                if (child != null)
                {
                    yield return child;
                }
            }
            foreach (var p in ObjectLists)
            {
                var list = (IList)p.Get(obj);
                if (list != null)
                {
                    foreach (RealmObjectBase child in list.Cast<RealmObjectBase>().ToList())
                    {
                        if (child != null)
                        {
                            yield return child;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A kept property with a compiled getter, as the store reads them on every write.
    /// </summary>
    internal class RealmProperty
    {
        internal readonly PropertyInfo Info;
        internal readonly Func<object, object> Get;

        internal RealmProperty(PropertyInfo info)
        {
            Info = info;
            var obj = Expression.Parameter(typeof(object));
            Get = Expression.Lambda<Func<object, object>>(
                Expression.Convert(Expression.Property(Expression.Convert(obj, info.DeclaringType), info), typeof(object)), obj).Compile();
        }

        internal string Name { get { return Info.Name; } }

        internal void Set(object obj, object value)
        {
            Info.SetValue(obj, value);
        }
    }
}
