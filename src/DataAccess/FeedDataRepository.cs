/*
 * Stores feed items in a dynamic data store and reads the children of a feed. GetChildren builds
 * equality parameters from the IParameterFiltering services, queries the store with them, and then
 * narrows the result in memory with the IQueryableFiltering services. Save and delete run inside
 * ExecuteInTransaction. For comment items they also adjust the parent item's CommentNumber. Each
 * write is reported through INotificationRepository. Delete only removes items the current user
 * created, and never activity items, unless the caller forces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Data.Dynamic;
using EPiServer.Data;
using EPiServer.Events.Clients;
using EPiServer.Framework;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.ContentCollaboration.DataAccess.Filtering;
namespace EPiServer.ContentCollaboration.DataAccess
{

    /// <summary>
    /// Supply repository contracts which provide acces to the Feed Content Collaboration data.
    /// </summary>
    [ServiceConfiguration(ServiceType = typeof(IFeedDataRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    public class FeedDataRepository : DataRepositoryBase<FeedData>, IFeedDataRepository
    {
        private const string FeedChildrenCachePrefix = "EPFeedChildrenData:";

        IEnumerable<IFiltering> _filters;
        private INotificationRepository _notificationRepository;
        /// <summary>
        /// Parameterless constructor for the service container; it resolves the store factory,
        /// filters and notification repository globally.
        /// </summary>
        public FeedDataRepository() : this(DynamicDataStoreFactory.Instance, ServiceLocator.Current.GetAllInstances<IFiltering>(), ServiceLocator.Current.GetInstance<INotificationRepository>())
        {
        }


        public FeedDataRepository(
            DynamicDataStoreFactory dynamicDataStoreFactory, IEnumerable<IFiltering> filters,INotificationRepository notificationRepository)
            : base(dynamicDataStoreFactory)
        {
            _filters = filters;
            _notificationRepository = notificationRepository;
        }

        #region IFeedBlogRepository Members
        /// <summary>
        /// Returns the items whose ParentFeedId matches. The filter services are resolved from the
        /// service locator on each call, and each runs only if its CanFilter accepts the context.
        /// </summary>
        public IEnumerable<FeedData> GetChildren(Guid parentFeedId, FilteringContext filterContext)
        {
            var parameters = new Dictionary<string, object> { { "ParentFeedId", parentFeedId } };
            // Parameter filters run in ascending Priority. Example: a context with a ContentLink
            // and a TypeIdentifier adds ContentLink (100) and then FeedType (300), after
            // ParentFeedId. Dictionary.Add throws if two filters add the same key.
            foreach (var filter in ServiceLocator.Current.GetAllInstances<IParameterFiltering>().Where(f=>f.CanFilter(filterContext)).OrderBy(f=>f.Priority))
            {
                filter.AddFilterParameters(filterContext, parameters);
            }
            // The collected property/value pairs become the store query, so every parameter
            // narrows the result.
            IEnumerable<FeedData> data = ContainerStore.Find<FeedData>(parameters);
            // In-memory filters are chained in ascending Priority, each wrapping the sequence the
            // previous one returned.
            foreach (var filter in ServiceLocator.Current.GetAllInstances<IQueryableFiltering>().Where(f=>f.CanFilter(filterContext)).OrderBy(f=>f.Priority))
            {
                data = filter.Filter(filterContext, data);
            }
            return data;
        }
        #endregion


        #region IFeedBlogRepository
        /// <summary>
        /// Plain saves count as SaveActions.Save, with no subscription maps.
        /// </summary>
        public override Guid Save(FeedData feedItem)
        {
            return Save(feedItem, SaveActions.Save);
        }

        public Guid Save(FeedData feedItem, SaveActions action)
        {
            return Save(feedItem, action, null);
        }

        public Guid Save(FeedData feedItem, SaveActions action, IEnumerable<SubscribeMap> subcribeMaps)
        {
            _logger.Debug("Save feed item {0} for content {1}", feedItem.Id, feedItem.ContentName);

            return ExecuteInTransaction(() =>
                {
                    // A comment requires its parent to exist; ThrowIfNull throws when the load
                    // finds nothing. Only SaveActions.Save increments the count, so re-saving a
                    // comment with another action rewrites the parent unchanged. Example: a parent
                    // with CommentNumber 2 gets a new comment and becomes 3.
                    if (feedItem.FeedType == FeedTypes.Comment)
                    {
                        var parentFeedItem = ContainerStore.Load<FeedData>(feedItem.ParentFeedId);
                        Validator.ThrowIfNull("parentFeedItem", parentFeedItem);
                        if (action == SaveActions.Save)
                        {
                            parentFeedItem.CommentNumber += 1;
                        }
                        InsertOrUpdateItemToCacheAndRepository(parentFeedItem, string.Empty);
                    }
                    InsertOrUpdateItemToCacheAndRepository(feedItem, string.Empty);
                    // The notification is raised after both the parent and the item are written.
                    // It carries the action and the caller's subscription maps, which may be null.
                    _notificationRepository.OnSavedFeedData(this, new FeedEventArgs { SaveAction = action, FeedId = feedItem.Id, LastUpdatedDate = feedItem.LastUpdateDate, ContentLink = feedItem.ContentLink, Language = feedItem.Language, SubscribeMaps = subcribeMaps});
                    return feedItem.Id;
                });
        }

        /// <summary>
        /// Empty override: any base-class call to it updates no cache.
        /// </summary>
        protected override void InsertUpdateDeleteItemFromCache(FeedData item, string cacheKey, Func<FeedData, bool> comparer)
        {
            return;
        }

        /// <summary>
        /// An unforced delete, subject to the ownership check below.
        /// </summary>
        public override void Delete(FeedData feedItem)
        {
            Delete(feedItem, false);
        }

        public void Delete(FeedData feedItem, bool forceDelete)
        {
            // Unless forced, the delete returns silently for Activity items and for items whose
            // CreatedBy differs from the current principal's name, compared case-insensitively.
            if (!forceDelete && (feedItem.FeedType.Equals(FeedTypes.Activity) || !feedItem.CreatedBy.Equals(PrincipalInfo.Current.Name, StringComparison.InvariantCultureIgnoreCase)))
                return;
            ExecuteDelete(feedItem);
        }

        private void ExecuteDelete(FeedData feedItem)
        {
            this.ExecuteInTransaction(() =>
                {
                    // Finds children by scanning all items for a ParentFeedId equal to this item's
                    // Id.
                    var children = ContainerStore.Items<FeedData>().Where(f => f.ParentFeedId.Equals(feedItem.Id));
                    if (children == null || children.Count() <= 0)
                    {
                        // A childless comment decrements its parent's count first. Example:
                        // CommentNumber 3 becomes 2, then the comment is removed.
                        if (feedItem.FeedType == FeedTypes.Comment)
                        {
                            var parentFeedItem = ContainerStore.Load<FeedData>(feedItem.ParentFeedId);
                            Validator.ThrowIfNull("parentFeedItem", parentFeedItem);
                            parentFeedItem.CommentNumber -= 1;
                            InsertOrUpdateItemToCacheAndRepository(parentFeedItem, string.Empty);
                        }
                        DeleteItem(feedItem, string.Empty);
                    }
                    else                     {
                        // When there are children, each child is removed through DeleteItem and
                        // then the item itself. No CommentNumber is adjusted in this branch.
                        foreach (var childItem in children)
                        {
                            DeleteItem(childItem, string.Empty);
                        }
                        DeleteItem(feedItem, string.Empty);
                    }                   
                    return feedItem.Id;
                });
        }

        /// <summary>
        /// Every removal, children included, is logged, deleted in the base class and then reported
        /// as SaveActions.Delete.
        /// </summary>
        protected override void DeleteItem(FeedData item, string cacheKey, Func<FeedData, bool> comparer)
        {
            _logger.Debug("Delete feed item {0} for content {1}", item.Id, item.ContentName);
            base.DeleteItem(item, cacheKey, comparer);
            _notificationRepository.OnDeletedFeedData(this, new FeedEventArgs { SaveAction = EPiServer.ContentCollaboration.DataAccess.SaveActions.Delete, FeedId = item.Id, LastUpdatedDate = item.LastUpdateDate, ContentLink=item.ContentLink, Language = item.Language});
        }
        /// <summary>
        /// Every item gets the same empty cache key.
        /// </summary>
        protected override string BuildDataCacheKey(object key)
        {
            return string.Empty;
        }

        #endregion IFeedBlogRepository


        /// <summary>
        /// One logger is shared by all instances.
        /// </summary>
        protected static readonly EPiServer.Logging.ILogger _logger = EPiServer.Logging.LogManager.GetLogger();

    }
}
