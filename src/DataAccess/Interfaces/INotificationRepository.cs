/*
 * Notification store queried per user and content or by a feed item's followers, with handlers for
 * feed save, feed delete and user tagging events.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.DataAccess
{
    public interface INotificationRepository
    {
        Notification Get(Guid id);
        IEnumerable<Notification> GetNofiticationsList(string userName, ContentReference contentLink);
        IEnumerable<Notification> FindFollowers(Guid feedItemId);
        void OnSavedFeedData(object sender, FeedEventArgs e);
        void OnDeletedFeedData(object sender, FeedEventArgs e);
        void OnTaggedUser(object sender, TaggedUserArgs e);
    }
}
