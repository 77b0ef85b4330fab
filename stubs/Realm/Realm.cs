// Replacement for Realm .NET's Realm class: objects live in memory for the life of the process,
// shared by every instance opened on the same path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Realms.Exceptions;
using Realms.Schema;

namespace Realms
{
    /// <summary>
    /// The objects of one database path, by type. Every access takes Lock.
    /// </summary>
    internal class RealmStore
    {
        internal static readonly Dictionary<string, RealmStore> Stores = new Dictionary<string, RealmStore>();

        internal readonly object Lock = new object();
        internal readonly Dictionary<Type, List<RealmObjectBase>> Objects = new Dictionary<Type, List<RealmObjectBase>>();
        internal ulong? SchemaVersion;

        internal List<RealmObjectBase> ListOf(Type type)
        {
            List<RealmObjectBase> list;
            if (!Objects.TryGetValue(type, out list))
            {
                list = new List<RealmObjectBase>();
                Objects[type] = list;
            }
            return list;
        }

        internal IEnumerable<RealmObjectBase> All()
        {
            return Objects.Values.SelectMany(l => l).ToList();
        }

        /// <summary>
        /// A woven object is known by its row, which instances added over the same key share.
        /// </summary>
        internal static object Identity(RealmObjectBase obj)
        {
            return (object)obj.Row ?? obj;
        }

        /// <summary>
        /// Points every link and list item of the stored objects that is a key of map to its value;
        /// a null value unlinks it.
        /// </summary>
        internal void Relink(Dictionary<object, RealmObjectBase> map)
        {
            foreach (var obj in All())
            {
                var info = RealmTypeInfo.Get(obj.GetType());
                foreach (var p in info.Links)
                {
                    var child = (RealmObjectBase)p.Get(obj);
                    RealmObjectBase to;
                    if (child != null && map.TryGetValue(Identity(child), out to))
                    {
                        p.Set(obj, to);
                    }
                }
                foreach (var p in info.ObjectLists)
                {
                    var list = (IList)p.Get(obj);
                    for (int i = list == null ? -1 : list.Count - 1; i >= 0; i--)
                    {
                        RealmObjectBase to;
                        if (list[i] != null && map.TryGetValue(Identity((RealmObjectBase)list[i]), out to))
                        {
                            if (to == null)
                            {
                                list.RemoveAt(i);
                            }
                            else
                            {
                                list[i] = to;
                            }
                        }
                    }
                }
            }
        }
    }

    public class Realm : IDisposable
    {
        private readonly RealmStore store;
        private Transaction activeTransaction;

        private Realm(RealmConfiguration config, RealmStore store)
        {
            Config = config;
            this.store = store;
        }

        /// <summary>
        /// Opens the store of config's path. A higher schema version than the store's runs the
        /// migration callback, or empties the store when ShouldDeleteIfMigrationNeeded is set.
        /// </summary>
        public static Realm GetInstance(RealmConfiguration config)
        {
            RealmStore store;
            lock (RealmStore.Stores)
            {
                if (!RealmStore.Stores.TryGetValue(config.DatabasePath, out store))
                {
                    store = new RealmStore();
                    RealmStore.Stores[config.DatabasePath] = store;
                }
            }

            var realm = new Realm(config, store);
            lock (store.Lock)
            {
                if (store.SchemaVersion > config.SchemaVersion)
                {
                    throw new RealmException("Provided schema version " + config.SchemaVersion + " is less than last set version " + store.SchemaVersion + ".");
                }
                if (store.SchemaVersion < config.SchemaVersion)
                {
                    if (config.ShouldDeleteIfMigrationNeeded)
                    {
                        realm.RemoveAll();
                    }
                    else if (config.MigrationCallback != null)
                    {
                        config.MigrationCallback(new Migration(new Realm(config, store), realm), store.SchemaVersion.Value);
                    }
                }
                store.SchemaVersion = config.SchemaVersion;
            }
            return realm;
        }

        public RealmConfiguration Config { get; }

        public RealmSchema Schema
        {
            get
            {
                List<Type> types;
                lock (RealmSchema.DefaultTypes)
                {
                    types = RealmSchema.DefaultTypes.ToList();
                }
                lock (store.Lock)
                {
                    return new RealmSchema(types.Union(store.Objects.Keys).ToList());
                }
            }
        }

        public Dynamic DynamicApi { get { return new Dynamic(this); } }

        public bool IsSameInstance(Realm other)
        {
            return other != null && other.store == store;
        }

        /// <summary>
        /// Every instance reads the same objects, so there is never a newer version to fetch.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// The objects stay in the store for other instances of the same path.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A query over the objects of type T as they are when it runs.
        /// </summary>
        public IQueryable<T> All<T>() where T : RealmObjectBase
        {
            return new StoreObjects<T>(store, typeof(T)).AsQueryable();
        }

        /// <summary>
        /// The objects of the class named by className (its name or full name).
        /// </summary>
        public IQueryable<RealmObject> All(string className)
        {
            var type = Schema.Select(s => s.Type).FirstOrDefault(t => t.Name == className || t.FullName == className);
            if (type == null)
            {
                throw new ArgumentException("The class " + className + " is not in the schema.");
            }
            return new StoreObjects<RealmObject>(store, type).AsQueryable();
        }

        public T Find<T>(string primaryKey) where T : RealmObjectBase
        {
            return (T)FindByKey(typeof(T), primaryKey);
        }

        public T Find<T>(long? primaryKey) where T : RealmObjectBase
        {
            return (T)FindByKey(typeof(T), primaryKey);
        }

        private RealmObjectBase FindByKey(Type type, object key)
        {
            var info = RealmTypeInfo.Get(type);
            if (info.PrimaryKey == null)
            {
                throw new RealmClassLacksPrimaryKeyException("The class " + type.Name + " has no primary key.");
            }
            lock (store.Lock)
            {
                return store.ListOf(type).FirstOrDefault(o => KeyEquals(info.KeyOf(o), key));
            }
        }

        private static bool KeyEquals(object a, object b)
        {
            return Equals(a, b) || ((a is int || a is long) && (b is int || b is long) && Convert.ToInt64(a) == Convert.ToInt64(b));
        }

        /// <summary>
        /// Adds obj and every object it links to or lists. With update an object whose key is
        /// already stored takes the stored one's place (links to that one then lead to it);
        /// without update such a key throws.
        /// </summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObjectBase
        {
            lock (store.Lock)
            {
                AddObject(obj, update);
            }
            return obj;
        }

        private void AddObject(RealmObjectBase obj, bool update)
        {
            if (obj.Store == store && obj.IsValid)
            {
                return;
            }

            var info = RealmTypeInfo.Get(obj.GetType());
            var list = store.ListOf(obj.GetType());
            object key = null;
            RealmObjectBase existing = null;
            if (info.PrimaryKey != null)
            {
                if (info.Helper != null)
                {
                    info.Helper.TryGetPrimaryKeyValue((RealmObject)obj, out key);
                }
                else
                {
                    key = info.KeyOf(obj);
                }
                existing = list.FirstOrDefault(o => KeyEquals(info.KeyOf(o), key));
                if (existing != null && !update)
                {
                    throw new RealmException("An object of class " + obj.GetType().Name + " with the key " + key + " is already stored.");
                }
            }

            obj.Store = store;
            obj.IsValid = true;
            if (info.Helper != null)
            {
                obj.Row = existing != null ? existing.Row : new Dictionary<string, object>();
                if (existing == null && info.PrimaryKey != null)
                {
                    obj.Row[info.PrimaryKey.Name] = key;
                }
                obj.Realm = this;
                info.Helper.CopyToRealm(obj, update, existing == null);
                if (existing == null)
                {
                    list.Add(obj);
                }
            }
            else
            {
                obj.Realm = this;
                if (existing != null)
                {
                    list[list.IndexOf(existing)] = obj;
                    store.Relink(new Dictionary<object, RealmObjectBase>(ReferenceEqualityComparer.Instance) { { existing, obj } });
                }
                else
                {
                    list.Add(obj);
                }
            }

            foreach (var child in info.Related(obj))
            {
                AddObject(child, update);
            }
        }

        public void Remove(RealmObjectBase obj)
        {
            lock (store.Lock)
            {
                List<RealmObjectBase> list;
                if (store.Objects.TryGetValue(obj.GetType(), out list))
                {
                    var id = RealmStore.Identity(obj);
                    var removed = list.Where(o => RealmStore.Identity(o) == id).ToList();
                    RemoveObjects(list, removed);
                }
            }
        }

        public void RemoveAll<T>() where T : RealmObjectBase
        {
            lock (store.Lock)
            {
                var list = store.ListOf(typeof(T));
                RemoveObjects(list, list.ToList());
            }
        }

        public void RemoveAll()
        {
            lock (store.Lock)
            {
                foreach (var obj in store.All())
                {
                    obj.IsValid = false;
                }
                store.Objects.Clear();
            }
        }

        private void RemoveObjects(List<RealmObjectBase> list, List<RealmObjectBase> removed)
        {
            var unlink = new Dictionary<object, RealmObjectBase>(ReferenceEqualityComparer.Instance);
            foreach (var obj in removed)
            {
                list.Remove(obj);
                obj.IsValid = false;
                unlink[RealmStore.Identity(obj)] = null;
            }
            store.Relink(unlink);
        }

        /// <summary>
        /// A write inside a write joins it; only the outermost one commits or rolls back.
        /// </summary>
        public Transaction BeginWrite()
        {
            lock (store.Lock)
            {
                if (activeTransaction != null)
                {
                    return new Transaction(null, null);
                }
                activeTransaction = new Transaction(this, new StoreSnapshot(store));
                return activeTransaction;
            }
        }

        public void Write(Action action)
        {
            using (var transaction = BeginWrite())
            {
                action();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Objects put in a list or link of a stored object during the write are stored too.
        /// </summary>
        internal void EndWrite(StoreSnapshot rollbackTo)
        {
            lock (store.Lock)
            {
                activeTransaction = null;
                if (rollbackTo != null)
                {
                    rollbackTo.Restore();
                    return;
                }
                foreach (var obj in store.All())
                {
                    foreach (var child in RealmTypeInfo.Get(obj.GetType()).Related(obj))
                    {
                        AddObject(child, true);
                    }
                }
            }
        }

        /// <summary>
        /// The Realm.DynamicApi view: classes by name.
        /// </summary>
        public class Dynamic
        {
            private readonly Realm realm;

            internal Dynamic(Realm realm)
            {
                this.realm = realm;
            }

            public IQueryable<RealmObject> All(string className)
            {
                return realm.All(className);
            }
        }

        /// <summary>
        /// Enumerating takes the objects stored at that moment, so a query always sees the store
        /// as it is.
        /// </summary>
        private class StoreObjects<T> : IEnumerable<T>
        {
            private readonly RealmStore store;
            private readonly Type type;

            internal StoreObjects(RealmStore store, Type type)
            {
                this.store = store;
                this.type = type;
            }

            public IEnumerator<T> GetEnumerator()
            {
                lock (store.Lock)
                {
                    return store.ListOf(type).Cast<T>().ToList().GetEnumerator();
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }

    /// <summary>
    /// The store's objects and their kept values as they were when a write began.
    /// </summary>
    internal class StoreSnapshot
    {
        private readonly RealmStore store;
        private readonly Dictionary<Type, List<RealmObjectBase>> objects = new Dictionary<Type, List<RealmObjectBase>>();
        private readonly List<(RealmObjectBase Obj, object[] Values, object[][] Lists)> values = new List<(RealmObjectBase, object[], object[][])>();

        internal StoreSnapshot(RealmStore store)
        {
            this.store = store;
            foreach (var pair in store.Objects)
            {
                objects[pair.Key] = pair.Value.ToList();
                var info = RealmTypeInfo.Get(pair.Key);
                foreach (var obj in pair.Value)
                {
                    var vals = new object[info.Values.Count];
                    for (int i = 0; i < vals.Length; i++)
                    {
                        vals[i] = info.Values[i].Get(obj);
                    }
                    var lists = new object[info.Lists.Count][];
                    for (int i = 0; i < lists.Length; i++)
                    {
                        var list = (IList)info.Lists[i].Get(obj);
                        if (list != null)
                        {
                            lists[i] = new object[list.Count];
                            list.CopyTo(lists[i], 0);
                        }
                    }
                    values.Add((obj, vals, lists));
                }
            }
        }

        internal void Restore()
        {
            var kept = new HashSet<object>(values.Select(v => v.Obj), ReferenceEqualityComparer.Instance);
            foreach (var obj in store.All().Where(o => !kept.Contains(o)))
            {
                obj.Realm = null;
                obj.Store = null;
                obj.Row = null;
            }
            store.Objects.Clear();
            foreach (var pair in objects)
            {
                store.Objects[pair.Key] = pair.Value;
            }
            foreach (var (obj, vals, lists) in values)
            {
                var info = RealmTypeInfo.Get(obj.GetType());
                obj.Store = store;
                obj.IsValid = true;
                for (int i = 0; i < vals.Length; i++)
                {
                    info.Values[i].Set(obj, vals[i]);
                }
                for (int i = 0; i < lists.Length; i++)
                {
                    var list = (IList)info.Lists[i].Get(obj);
                    if (list != null && lists[i] != null)
                    {
                        list.Clear();
                        foreach (var item in lists[i])
                        {
                            list.Add(item);
                        }
                    }
                }
            }
        }
    }

    public class Transaction : IDisposable
    {
        private Realm realm;
        private readonly StoreSnapshot snapshot;

        internal Transaction(Realm realm, StoreSnapshot snapshot)
        {
            this.realm = realm;
            this.snapshot = snapshot;
        }

        public void Commit()
        {
            realm?.EndWrite(null);
            realm = null;
        }

        /// <summary>
        /// Puts back the stored objects and their values as they were when the write began.
        /// </summary>
        public void Rollback()
        {
            realm?.EndWrite(snapshot);
            realm = null;
        }

        /// <summary>
        /// A write that was not committed is rolled back.
        /// </summary>
        public void Dispose()
        {
            Rollback();
        }
    }

    public class RealmConfiguration
    {
        public delegate void MigrationCallbackDelegate(Migration migration, ulong oldSchemaVersion);

        public RealmConfiguration()
        {
            DatabasePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "default.realm"));
        }

        public string DatabasePath { get; private set; }

        public ulong SchemaVersion { get; set; }

        public bool ShouldDeleteIfMigrationNeeded { get; set; }

        public MigrationCallbackDelegate MigrationCallback { get; set; }

        /// <summary>
        /// A copy of this configuration for another database path.
        /// </summary>
        public RealmConfiguration ConfigWithPath(string newConfigPath)
        {
            var config = (RealmConfiguration)MemberwiseClone();
            config.DatabasePath = System.IO.Path.GetFullPath(newConfigPath);
            return config;
        }
    }

    /// <summary>
    /// Handed to the migration callback. The store keeps objects, not a file format, so the old
    /// and the new realm read the same objects.
    /// </summary>
    public class Migration
    {
        internal Migration(Realm oldRealm, Realm newRealm)
        {
            OldRealm = oldRealm;
            NewRealm = newRealm;
        }

        public Realm OldRealm { get; }

        public Realm NewRealm { get; }
    }
}
