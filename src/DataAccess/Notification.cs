/*
 * Dynamic Data Store record that links a user to a feed item on a content item. Its store is
 * created and remapped automatically, and UserName, FeedId and ContentLink are indexed for Find
 * lookups.
 */
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using System;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [Serializable]
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true)]
    public class Notification
    {
        public Notification()
        {
            // A newly built record gets its own key without the caller setting one.
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        [EPiServerDataIndex]
        public string UserName { get; set; }
        [EPiServerDataIndex]
        public Guid FeedId { get; set; }
        [EPiServerDataIndex]
        public ContentReference ContentLink { get; set; }
        public Guid SubscribeId { get; set; }
        public DateTime LastUpdatedDate { get; set; }
    }
}
