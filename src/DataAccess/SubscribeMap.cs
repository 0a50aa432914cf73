/*
 * Dynamic Data Store record of one user's subscription to a content item in a language. It holds a
 * SubscribeType, an active flag, and register and unregister dates. The fields used in lookups are
 * indexed for store queries, and the store is created and remapped automatically.
 */
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using System;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [Serializable]
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true)]
    public class SubscribeMap
    {
        public SubscribeMap()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// A null source gives a blank map with a new Id. Otherwise every field, Id included, is
        /// copied, so the copy has the same identity as its source.
        /// </summary>
        public SubscribeMap(SubscribeMap subscribeMap)
        {
            if (subscribeMap == null)
            {
                Id = Guid.NewGuid();
                return;
            }
            Id = subscribeMap.Id;

            ContentLink = subscribeMap.ContentLink;
            Language = subscribeMap.Language;
            Subscriber = subscribeMap.Subscriber;
            SubscribeType = subscribeMap.SubscribeType;
            RegisterDate = subscribeMap.RegisterDate;
            UnregisterDate = subscribeMap.UnregisterDate;
            IsActive = subscribeMap.IsActive;
        }

        public Guid Id { get; set; }

        [EPiServerDataIndex]
        public ContentReference ContentLink { get; set; }

        [EPiServerDataIndex]
        public string Language { get; set; }

        [EPiServerDataIndex]
        public string Subscriber { get; set; }

        [EPiServerDataIndex]
        public SubscribeTypes SubscribeType { get; set; }

        public DateTime RegisterDate { get; set; }

        /// <summary>
        /// Set only by Unregister; in Register's reuse ordering, null dates sort before any date.
        /// </summary>
        public DateTime? UnregisterDate { get; set; }

        [EPiServerDataIndex]
        public bool IsActive { get; set; }
    }
}
