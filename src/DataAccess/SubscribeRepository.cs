/*
 * Manages user subscriptions to content and caches each one in two lists, one keyed by subscriber
 * name and one keyed by the content reference without its version. Save writes the store and both
 * lists in a transaction, and Delete and the clear methods remove entries from both. Register and
 * Unregister reuse, create or deactivate a record. They then pass the user's other subscriptions
 * on that content to every ISubscriptionSynchronizer that accepts the changed map, along with Save
 * so those synchronizers can persist changes. Queries filter by user, language and content, and
 * match the exact version only for VersionUntilPublished.
 */
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISubscribeRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SubscribeRepository : DataRepositoryBase<SubscribeMap>, ISubscribeRepository
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        private const string EPiSubcribeCachePrefix = "EPiSubcribeData:";
        
        /// <summary>
        /// Loads every subscription on the content through the version-less content key, keeps the
        /// user's subscriptions other than savingSubscribeMap, and lets each matching synchronizer
        /// act on them.
        /// </summary>
        private void SynchronizeSubscriptions(string userName, ContentReference contentLink, string language, SubscribeMap savingSubscribeMap)
        {
            _logger.Debug("Synchronize subscription {0} for content {1}, user {2}", savingSubscribeMap.Id, contentLink, userName);
            
            string contentCacheKey = contentLink.ToReferenceWithoutVersion().ToString();
            // Any version of the same content maps to one key, and the comparer ignores WorkID, so
            // subscriptions on every version are included.
            var currentUserSubscribeMaps = GetListingFromCacheOrDDS(contentCacheKey, s => s.ContentLink.CompareToIgnoreWorkID(contentLink)) ?? new List<SubscribeMap>();

            //Get current user subscribe maps except the saving one
            var userSubscribeMaps = currentUserSubscribeMaps.Where(s => s.Subscriber.Equals(userName, StringComparison.InvariantCultureIgnoreCase) && !s.Id.Equals(savingSubscribeMap.Id));
            //Get appropriate action synchronize for each
            var synchronizers = ServiceLocator.Current.GetInstance<SubscriptionSynchronizeManager>().GetSynchronizers(savingSubscribeMap);
            // Synchronizers run one after another and each task is waited on, so this call blocks
            // until every synchronizer has finished.
            foreach (var synchronizer in synchronizers)
            {
                synchronizer.Process(userSubscribeMaps, Save).Wait();
            }
        }

        /// <summary>
        /// Deletes each map from the store and removes it from both its subscriber list and its
        /// content list in the cache.
        /// </summary>
        private IEnumerable<SubscribeMap> DoClear(IEnumerable<SubscribeMap> registeredSubList)
        {
            _logger.Debug("Clear registered subscriptions {0} for contents {1}", 
                string.Join(", ", registeredSubList.Select(s => s.Id.ToString()).ToArray()),
                string.Join(", ", registeredSubList.Select(s => s.ContentLink.ToString()).ToArray()));

            foreach (var registeredSub in registeredSubList)
            {
                this.DeleteItem(registeredSub, this.BuildDataCacheKey(registeredSub.Subscriber), s=>s.Id == registeredSub.Id);
                this.InsertUpdateDeleteItemFromCache(null, this.BuildDataCacheKey(registeredSub.Subscriber), s => s.Id == registeredSub.Id);
                // The content-keyed list must drop the entry as well, since DeleteItem patched
                // only the subscriber-keyed list.
                this.InsertUpdateDeleteItemFromCache(null, this.BuildDataCacheKey(registeredSub.ContentLink.ToReferenceWithoutVersion()), s => s.Id == registeredSub.Id);
            }

            return registeredSubList;
        }

        private bool IsExisted(SubscribeMap subscribeMap)
        {
            // Requires a non-null map, a non-empty Id and a row in the store; the store load runs
            // last and only if the first two checks pass.
            return subscribeMap != null && subscribeMap.Id != Guid.Empty
                && base.Get(subscribeMap.Id) != null;
        }
        
        protected override string BuildDataCacheKey(object key)
        {
            // Both key kinds share this prefix and are followed by either a user name or the text
            // of a version-less content reference.
            return string.Format("{0}{1}", EPiSubcribeCachePrefix, key.ToString());
        }

        public override Guid Save(SubscribeMap subscribeMap)
        {
            _logger.Debug("Save subscription {0} for user {0}, content {1}, language {2}, registered date {3}, subscription type {4}",
                subscribeMap.Subscriber, subscribeMap.ContentLink.ToString(), subscribeMap.RegisterDate.ToString("s"), subscribeMap.Language, subscribeMap.SubscribeType);

            return ExecuteInTransaction(() =>
            {
                InsertOrUpdateItemToCacheAndRepository(subscribeMap, BuildDataCacheKey(subscribeMap.Subscriber),
                    s=>s.Id == subscribeMap.Id);
                // The content-keyed list is patched with the same Id comparer, so both cached
                // lists hold this object afterwards.
                InsertUpdateDeleteItemFromCache(subscribeMap, 
                    BuildDataCacheKey(subscribeMap.ContentLink.ToReferenceWithoutVersion()), s => s.Id == subscribeMap.Id);

                return subscribeMap.Id;
            });
        }

        public override void Delete(SubscribeMap subscribeMap)
        {
            _logger.Debug("Delete subscription {0} for user {0}, content {1}, language {2}, registered date {3}, subscription type {4}",
                subscribeMap.Subscriber, subscribeMap.ContentLink.ToString(), subscribeMap.RegisterDate.ToString("s"), subscribeMap.Language, subscribeMap.SubscribeType);

            // Subscriber can't unregister subscription of other users
            if (!subscribeMap.Subscriber.Equals(PrincipalInfo.Current.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.Debug("Subscriber is not the owner of this subscription.");
                // A caller who is not the owner returns here with no exception and no change.
                return;
            }

            this.DeleteItem(subscribeMap, BuildDataCacheKey(subscribeMap.Subscriber), s=>s.Id == subscribeMap.Id);
            // DeleteItem updated only the subscriber list, so the content list is patched here.
            this.InsertUpdateDeleteItemFromCache(null, BuildDataCacheKey(subscribeMap.ContentLink.ToReferenceWithoutVersion()), s => s.Id == subscribeMap.Id);
        }

        public IEnumerable<SubscribeMap> GetRegisteredSubList(string username)
        {
            return this.GetRegisteredSubList(username, null, null);
        }

        public IEnumerable<SubscribeMap> GetRegisteredSubList(ContentReference contentLink, string language)
        {
            // Groups by subscriber and keeps, for each one, the active map whose SubscribeType
            // sorts lowest. Subscribers with no active map are dropped, so each subscriber appears
            // at most once.
            return this.GetRegisteredSubList(null, contentLink, language).GroupBy<SubscribeMap, string>(s => s.Subscriber).Select(g => g.OrderBy(e => e.SubscribeType).FirstOrDefault(s=>s.IsActive)).Where(s => s != null);
        }

        public IEnumerable<SubscribeMap> GetRegisteredSubList(string userName, ContentReference contentLink, string language)
        {
            // At least a user name or a content reference is required; with neither, an empty list
            // is returned.
            if (string.IsNullOrEmpty(userName) && ContentReference.IsNullOrEmpty(contentLink))
            {
                _logger.Debug("Invalid username or null content reference");
                return new List<SubscribeMap>();
            }

            // When a user name is given, the user-keyed cache list is used; otherwise the list
            // keyed by the version-less content reference is used.
            var cacheKey = !string.IsNullOrEmpty(userName) ? userName : contentLink.ToReferenceWithoutVersion().ToString();
            // Each filter applies only when its argument is given. A subscriber must equal
            // userName, ignoring case. A language matches when it is equal or when the type is
            // All. For content, VersionUntilPublished maps need an exact reference match, while
            // every other type ignores the version. Results are ordered by SubscribeType.
            return GetListingFromCacheOrDDS(cacheKey, s =>
                (string.IsNullOrEmpty(userName) || s.Subscriber.Equals(userName, StringComparison.InvariantCultureIgnoreCase)) &&
                (string.IsNullOrEmpty(language) || s.SubscribeType.Equals(SubscribeTypes.All) || s.Language.Equals(language)) &&
                (!ContentReference.IsNullOrEmpty(contentLink) ? 
                s.SubscribeType.Equals(SubscribeTypes.VersionUntilPublished) ? s.ContentLink.Equals(contentLink) : s.ContentLink.CompareToIgnoreWorkID(contentLink) :
                true)).OrderBy(s=>s.SubscribeType);
        }

        /// <summary>
        /// Activates a subscription for the user on the content and returns it, or returns null
        /// when an active one of the same type already exists.
        /// </summary>
        public SubscribeMap Register(string username, ContentReference contentLink, string language, DateTime registerDate, SubscribeTypes subscribeType)
        {
            _logger.Debug("Register subscription for user {0}, content {1}, language {2}, registered date {3}, subscription type {4}",
                username, contentLink.ToString(), language, registerDate.ToString("s"), subscribeType);

            //Get all registered subscriptions for this user and this content(including subscription type All)
            var subscribeMaps = GetRegisteredSubList(username, contentLink, language);

            //If there's one active then no effect
            var activeExisted = subscribeMaps.FirstOrDefault(s => s.IsActive);
            if (activeExisted != null)
            {
                //if active subscription has the same subscription type then no further process
                if (activeExisted.SubscribeType.Equals(subscribeType))
                {
                    return null;
                }
            }

            //Register
            var oldSubscribeMap = activeExisted;
            //If no active one then take the lastest unregistered subscription to reuse
            if (oldSubscribeMap == null)
            {
                // OrderBy followed by LastOrDefault picks the latest UnregisterDate; null dates
                // sort first, so they are picked only when no dated one exists.
                oldSubscribeMap = subscribeMaps.Where(s => !s.IsActive).OrderBy(s => s.UnregisterDate).LastOrDefault();
            }
            if (oldSubscribeMap == null)
            {
                //If no unregistered one also then initialize a new one
                oldSubscribeMap = new SubscribeMap();
            }
            
            // The reused or new map is fully overwritten, and its Id is kept, so saving it updates
            // the same record.
            oldSubscribeMap.ContentLink = contentLink;
            oldSubscribeMap.IsActive = true;
            oldSubscribeMap.Language = language;
            oldSubscribeMap.RegisterDate = registerDate;
            oldSubscribeMap.Subscriber = username;
            oldSubscribeMap.SubscribeType = subscribeType;

            //Save
            Save(oldSubscribeMap);

            //Process other states of this subscription
            //if new subscription map is active then we need to process others
            SynchronizeSubscriptions(username, contentLink, language, oldSubscribeMap);

            return oldSubscribeMap;
        }

        public void Unregister(SubscribeMap subscribeMap)
        {
            _logger.Debug("Unregister subscription for user {0}, content {1}, language {2}, registered date {3}, subscription type {4}",
                subscribeMap.Subscriber, subscribeMap.ContentLink.ToString(), subscribeMap.Language, subscribeMap.RegisterDate.ToString("s"), subscribeMap.SubscribeType);

            // Inactive maps and maps with no row in the store are ignored.
            if (subscribeMap.IsActive && this.IsExisted(subscribeMap))
            {
                // Records local time and deactivates the map instead of deleting it, so Register
                // can reuse it later.
                subscribeMap.UnregisterDate = DateTime.Now;
                subscribeMap.IsActive = false;
                Save(subscribeMap);

                SynchronizeSubscriptions(subscribeMap.Subscriber, subscribeMap.ContentLink, subscribeMap.Language, subscribeMap);
            }
        }

        public IEnumerable<SubscribeMap> ClearSubscriptionOnTheVersion(ContentReference contentLink, string language)
        {
            //Getting all subscribe maps of this content, language with "UntilMyArticleIsPublished" subscribe type
            var subscribeMaps = new Dictionary<string, object>();
            // ContentLink is matched by its full text, including any version, together with the
            // exact language and the VersionUntilPublished type.
            subscribeMaps.Add("ContentLink", contentLink.ToString());
            subscribeMaps.Add("Language", language);
            subscribeMaps.Add("SubscribeType", SubscribeTypes.VersionUntilPublished);

            var registeredSubList = ContainerStore.Find<SubscribeMap>(subscribeMaps as IDictionary<string, object>);

            return DoClear(registeredSubList);
        }

        public IEnumerable<SubscribeMap> ClearSubscriptionOnTheLanguage(ContentReference contentLink, string language)
        {
            // Selects through the content-keyed cache and clears only the LanguageOnly maps that
            // pass the language and content filters.
            return DoClear(this.GetRegisteredSubList(null, contentLink, language).Where(s => s.SubscribeType.Equals(SubscribeTypes.LanguageOnly)));
        }
    }
}
