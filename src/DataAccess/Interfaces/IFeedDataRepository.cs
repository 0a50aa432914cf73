/*
 * Storage for feed items addressed by Guid. It can fetch one item or list the children under a
 * parent with a filtering context. Items can be saved with an optional action and subscriptions,
 * or deleted, optionally forced.
 */
using System;
using System.Collections.Generic;
using EPiServer.ContentCollaboration.DataAccess.Filtering;

namespace EPiServer.ContentCollaboration.DataAccess
{
    public interface IFeedDataRepository
    {
        FeedData Get(Guid id);
        IEnumerable<FeedData> GetChildren(Guid parentFeedId, FilteringContext filterContext);
        Guid Save(FeedData feedItem);
        Guid Save(FeedData feedItem, SaveActions action);
        Guid Save(FeedData feedItem, SaveActions action, IEnumerable<SubscribeMap> subscribeMaps);
        void Delete(FeedData feedItem);
        void Delete(FeedData feedItem, bool forceDelete);
    }
}
