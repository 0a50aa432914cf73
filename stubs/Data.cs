// Stand-in for the EPiServer CMS dynamic data store (EPiServer.Data, EPiServer.Data.Dynamic):
// one in-memory store per type, thread safe, identity is the Id property, copies in and out.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EPiServer.Data
{
    public interface IDatabaseHandler
    {
        TResult ExecuteTransaction<TResult>(Func<TResult> action);
    }
}

namespace EPiServer.Data.Dynamic
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyRemapStore { get; set; }
        public bool AutomaticallyCreateStore { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EPiServerDataIndexAttribute : Attribute { }

    public class DynamicDataStoreFactory
    {
        private static readonly ConcurrentDictionary<Type, DynamicDataStore> _stores = new ConcurrentDictionary<Type, DynamicDataStore>();
        private static readonly DynamicDataStoreFactory _instance = new DynamicDataStoreFactory();

        public static DynamicDataStoreFactory Instance { get { return _instance; } }

        public virtual DynamicDataStore GetStore(Type storeType)
        {
            return _stores.GetOrAdd(storeType, t => new DynamicDataStore());
        }
    }

    public class DynamicDataStore
    {
        private static readonly MethodInfo _memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly Dictionary<Guid, object> _items = new Dictionary<Guid, object>();

        /// <summary>
        /// Always null in this stub.
        /// </summary>
        public object DataStoreProvider { get { return null; } }

        /// <summary>
        /// MemberwiseClone copies only the item itself, so lists and other objects it refers to
        /// stay shared between caller and store, unlike EPiServer's database-backed store, which
        /// returns separate objects.
        /// </summary>
        private static object Copy(object item) { return item == null ? null : _memberwiseClone.Invoke(item, null); }

        private static Guid IdOf(object item) { return (Guid)item.GetType().GetProperty("Id").GetValue(item); }

        public Guid Save(object item)
        {
            var id = IdOf(item);
            lock (_items) _items[id] = Copy(item);
            return id;
        }

        public T Load<T>(Guid id)
        {
            object item;
            lock (_items) _items.TryGetValue(id, out item);
            return item is T ? (T)Copy(item) : default(T);
        }

        public IEnumerable<T> Items<T>()
        {
            lock (_items) return _items.Values.OfType<T>().Select(i => (T)Copy(i)).ToList();
        }

        public IEnumerable<T> Find<T>(string propertyName, object value)
        {
            return Find<T>(new Dictionary<string, object> { { propertyName, value } });
        }

        public IEnumerable<T> Find<T>(IDictionary<string, object> parameters)
        {
            return Items<T>().Where(item => parameters.All(p => Matches(item.GetType().GetProperty(p.Key).GetValue(item), p.Value))).ToList();
        }

        private static bool Matches(object stored, object value)
        {
            return value is string ? stored != null && stored.ToString() == (string)value : Equals(stored, value);
        }

        public void Delete(object item) { Delete(IdOf(item)); }

        public void Delete(Guid id)
        {
            lock (_items) _items.Remove(id);
        }
    }
}
