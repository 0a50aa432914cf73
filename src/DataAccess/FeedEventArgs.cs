/*
 * Carries a feed item change to event handlers: the kind of save, the feed id and its timestamp,
 * the content and language, and optionally an explicit set of subscriptions to notify.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.DataAccess
{
    public class FeedEventArgs : EventArgs
    {
        public SaveActions SaveAction { get; set; }
        public Guid FeedId { get; set; }
        public DateTime LastUpdatedDate { get; set; }
        public ContentReference ContentLink { get; set; }
        public string Language { get; set; }
        public IEnumerable<SubscribeMap> SubscribeMaps { get; set; }
    }

    /// <summary>
    /// Adds the single subscription id and subscriber name that a tagging event targets.
    /// </summary>
    public class TaggedUserArgs : FeedEventArgs
    {
        public Guid SubscribeId { get; set; }
        public string Subscriber { get; set; }
    }
}
