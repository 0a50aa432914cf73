/*
 * Stores Notification records and keeps them in step with feed events. OnSavedFeedData,
 * OnDeletedFeedData and OnTaggedUser turn feed event arguments into inserts, date updates or
 * removals, and each batch runs in one transaction. Reads query the store directly by indexed
 * field. The cache patch from the base class is a no-op, so writes reach only the store. When an
 * event names no explicit subscribers, subscriptions come from the injected ISubscribeRepository.
 */
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(ServiceType = typeof(INotificationRepository), Lifecycle = EPiServer.ServiceLocation.ServiceInstanceScope.Singleton)]
    public class NotificationRepository : DataRepositoryBase<Notification>, INotificationRepository
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        private ISubscribeRepository _subscribeRepository;
        /// <summary>
        /// Resolves the subscription repository from the service locator, so that service must be
        /// registered before this singleton is built.
        /// </summary>
        public NotificationRepository() : this(DynamicDataStoreFactory.Instance, ServiceLocator.Current.GetInstance<ISubscribeRepository>()) { }
        public NotificationRepository(DynamicDataStoreFactory dynamicDataStoreFactory, ISubscribeRepository subscribeRepository)
            : base(dynamicDataStoreFactory)
        {
            _subscribeRepository = subscribeRepository;
        }

        /// <summary>
        /// Left empty so base-class saves and deletes write only to the store and leave
        /// CacheManager untouched.
        /// </summary>
        protected override void InsertUpdateDeleteItemFromCache(Notification item, string cacheKey, Func<Notification, bool> comparer)
        {
            
        }

        /// <summary>
        /// We don't need to support other caching besides caching notifications or subscriptions
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        protected override string BuildDataCacheKey(object key)
        {
            // Ignores key and gives the same result for every input.
            return string.Empty;
        }

        /// <summary>
        /// Sort by lastet updated date
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="contentLink"></param>
        /// <returns></returns>
        public IEnumerable<Notification> GetNofiticationsList(string userName, ContentReference contentLink)
        {
            // Finds by the indexed UserName, drops notifications whose ContentLink text equals
            // that of contentLink, and orders the rest newest LastUpdatedDate first.
            return ContainerStore.Find<Notification>("UserName", userName).Where(n=>!n.ContentLink.ToString().Equals(contentLink.ToString())).OrderByDescending(n => n.LastUpdatedDate);
        }

        public IEnumerable<Notification> FindFollowers(Guid feedItemId)
        {
            return ContainerStore.Find<Notification>("FeedId", feedItemId);
        }

        /// <summary>
        /// Update re-dates every existing notification of the feed item, Save creates one
        /// notification per subscription, and any other SaveAction does nothing.
        /// </summary>
        public void OnSavedFeedData(object sender, FeedEventArgs e)
        {
            if (e.SaveAction == SaveActions.Update)
            {
                ExecuteInTransaction(() =>
                {
                    var notifications = ContainerStore.Find<Notification>("FeedId", e.FeedId);
                    foreach (var notification in notifications)
                    {
                        notification.LastUpdatedDate = e.LastUpdatedDate;
                        ContainerStore.Save(notification);
                    }
                    return notifications;
                });
            }
            else if (e.SaveAction == SaveActions.Save)
            {
                ExecuteInTransaction(()=>
                {
                    // An explicit SubscribeMaps list takes precedence even when it is empty.
                    // Otherwise each subscriber's chosen active subscription for the content and
                    // language is used, which gives at most one notification per subscriber.
                    var subscriptions = e.SubscribeMaps != null ? e.SubscribeMaps : _subscribeRepository.GetRegisteredSubList(e.ContentLink, e.Language);

                    foreach (var subscription in subscriptions)
                    {
                        // SubscribeId ties the new row to the subscription that caused it, and
                        // UserName is copied from that subscription's subscriber.
                        ContainerStore.Save(new Notification
                        {
                            FeedId = e.FeedId,
                            ContentLink = e.ContentLink,
                            SubscribeId = subscription.Id,
                            UserName = subscription.Subscriber,
                            LastUpdatedDate = e.LastUpdatedDate
                        });
                    }

                    return subscriptions;
                });
            }
        }

        public void OnDeletedFeedData(object sender, FeedEventArgs e)
        {
            // Removes all notifications of the feed item within one transaction.
            ExecuteInTransaction(() =>
            {
                var notifications = ContainerStore.Find<Notification>("FeedId", e.FeedId);
                foreach (var notification in notifications)
                {
                    ContainerStore.Delete(notification.Id);
                }
                return notifications;
            });
        }

        public void OnTaggedUser(object sender, TaggedUserArgs e)
        {
            // Inserts a new row for the tagged user, whatever subscriptions that user has.
            Save(new Notification
            {
                FeedId = e.FeedId,
                ContentLink = e.ContentLink,
                SubscribeId = e.SubscribeId,
                UserName = e.Subscriber,
                LastUpdatedDate = e.LastUpdatedDate
            });
        }

        public override Guid Save(Notification changedModel)
        {
            _logger.Debug("Save notification {0} for feed {1}, user {2}", changedModel.Id, changedModel.FeedId, changedModel.UserName);

            return ExecuteInTransaction(() =>
            {
                ContainerStore.Save(changedModel);
                return changedModel.Id;
            });
        }

        public override void Delete(Notification deletedModel)
        {
            // Notifications are removed only through OnDeletedFeedData; a direct delete throws.
            throw new NotSupportedException("Delete notification is not supported right now!");
        }
    }
}
