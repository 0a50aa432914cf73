/*
 * Provides a generic base for repositories that keep one model type in an EPiServer Dynamic Data
 * Store and hold filtered lists of it in CacheManager under keys built by each subclass.
 * ContainerStore looks up the store for TModel on every access, using the factory given at
 * construction. Reads go through GetListingFromCacheOrDDS, which returns a cached list or loads
 * and caches the matching store items. Writes and deletes run inside ExecuteInTransaction and then
 * patch the cached list under one key through InsertUpdateDeleteItemFromCache, which subclasses
 * may override.
 */
using EPiServer.Data.Dynamic;
using EPiServer.Logging;
using EPiServer.Security;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.DataAccess
{
    public abstract class DataRepositoryBase<TModel> where TModel : class, new()
    {        
        private static readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Source of the store for TModel; the parameterless constructor passes the shared
        /// DynamicDataStoreFactory.Instance.
        /// </summary>
        private EPiServer.Data.Dynamic.DynamicDataStoreFactory _dynamicDataStoreFactory;

        public DataRepositoryBase() : this(DynamicDataStoreFactory.Instance) { }

        public DataRepositoryBase(EPiServer.Data.Dynamic.DynamicDataStoreFactory dynamicDataStoreFactory)
        {
            _dynamicDataStoreFactory = dynamicDataStoreFactory;
        }

        /// <summary>
        /// Implement for caching
        /// </summary>
        /// <param name="key">an object as criteria of key</param>
        /// <returns></returns>
        protected abstract string BuildDataCacheKey(object key);

        protected EPiServer.Data.Dynamic.DynamicDataStore ContainerStore
        {
            get
            {
                return _dynamicDataStoreFactory.GetStore(typeof(TModel));
            }
        }

        /// <summary>
        /// Executes an action in a DDS transaction.
        /// </summary>
        /// <typeparam name="TResult">The return type of the action.</typeparam>
        /// <param name="action">The action to execute, the returned value of this action will be returned by this method.</param>
        /// <returns>The value returned by the action.</returns>
        /// <remarks>
        /// Code based on extensions in EPiServer.Data.
        /// </remarks>
        protected TResult ExecuteInTransaction<TResult>(Func<TResult> action)
        {
            // A transaction is used only when the store's provider also implements
            // IDatabaseHandler; otherwise the action runs with no transaction around it.
            var databaseHandler = ContainerStore.DataStoreProvider as EPiServer.Data.IDatabaseHandler;
            if (databaseHandler == null)
            {
                // just execute outside any transaction
                return action();
            }

            return databaseHandler.ExecuteTransaction(action);
        }

        protected virtual bool HasAccess(AccessLevel access)
        {
            // True only when every bit of AccessLevel.Edit is set in access; for example Read
            // combined with Edit passes, while Read alone does not.
            return ((access & AccessLevel.Edit) == AccessLevel.Edit);
        }

        public virtual TModel Get(Guid id)
        {
            return ContainerStore.Load<TModel>(id);
        }

        /// <summary>
        /// Returns the items passing comparer, taken from the list cached under
        /// BuildDataCacheKey(key) or, on a miss, read from the store and then cached.
        /// </summary>
        protected virtual IEnumerable<TModel> GetListingFromCacheOrDDS(object key, Func<TModel, bool> comparer)
        {
            string cacheKey = BuildDataCacheKey(key);

            // A missing entry, or one of another type, becomes an empty list, and an empty cached
            // list counts as a miss, so the store is queried again.
            IEnumerable<TModel> ddsFeedMappings = CacheManager.Get(cacheKey) as IEnumerable<TModel> ?? new List<TModel>();
            if (ddsFeedMappings != null && ddsFeedMappings.Count() > 0)
            {
                _logger.Information("Cache hit with key = {0}.", cacheKey);
                // Cached items are filtered again, so callers sharing one key but using different
                // comparers each get only their own matches.
                return ddsFeedMappings.Where(comparer);
            }

            //In this scenario we'll need to use Read method from OptimisticCache to read data from DDS
            ddsFeedMappings = OptimisticCache<IEnumerable<TModel>>.Read(cacheKey, () =>
            {
                _logger.Information("No cache hit with key = {0}. Get data from DDS then add to cache.", cacheKey);

                // Only items that pass comparer are cached, as a read-only snapshot, so the key
                // holds the result of whichever comparer filled it.
                var ids = ContainerStore.Items<TModel>().Where(comparer);
                CacheManager.Insert(cacheKey, new ReadOnlyCollection<TModel>(ids.ToList()));

                return ids;
            });
            
            return ddsFeedMappings;
        }

        protected virtual void InsertOrUpdateItemToCacheAndRepository(TModel item, string cacheKey, Func<TModel, bool> comparer)
        {
            _logger.Debug("Insert/Update/Delete a specific item from cache and data repository");

            // The store save comes before the cache patch, so a save that throws leaves the cached
            // list unchanged.
            ExecuteInTransaction(() =>
            {
                ContainerStore.Save(item);
                InsertUpdateDeleteItemFromCache(item, cacheKey, comparer);

                return item;
            });
        }

        protected void InsertOrUpdateItemToCacheAndRepository(TModel item, string cacheKey)
        {
            // For the models shown, which do not override Equals, this comparer matches only the
            // very same object reference.
            InsertOrUpdateItemToCacheAndRepository(item, cacheKey, i => i.Equals(item));
        }

        protected void DeleteItem(TModel item, string cacheKey)
        {
            DeleteItem(item, cacheKey, i => i.Equals(item));
        }

        /// <summary>
        /// Rewrites the cached list under cacheKey by removing entries that match comparer and
        /// adding item when it is not null, so passing null deletes. Example: cached [A, B], a
        /// comparer matching B and item B2 give [A, B2]. When nothing is cached, the new list holds
        /// only item, or is empty for null.
        /// </summary>
        protected virtual void InsertUpdateDeleteItemFromCache(TModel item, string cacheKey, Func<TModel, bool> comparer)
        {
            _logger.Debug("Insert/Update/Delete a specific item from cache");

            IEnumerable<TModel> ddsFeedMappings = CacheManager.Get(cacheKey) as IEnumerable<TModel> ?? new List<TModel>();
            ddsFeedMappings = ddsFeedMappings.Except(ddsFeedMappings.Where(comparer));
            if (item != null) ddsFeedMappings = ddsFeedMappings.Union(new List<TModel>() { item });
            CacheManager.Insert(cacheKey, new ReadOnlyCollection<TModel>(ddsFeedMappings.ToList()));
        }

        protected virtual void DeleteItem(TModel item, string cacheKey, Func<TModel, bool> comparer)
        {
            ExecuteInTransaction(() =>
            {
                // The store row is removed before the cache patch, and null is passed so nothing
                // is added back.
                ContainerStore.Delete(item);
                InsertUpdateDeleteItemFromCache(null, cacheKey, comparer);
                return item;
            });
        }

        public abstract Guid Save(TModel changedModel);

        public abstract void Delete(TModel deletedModel);
    }
}
