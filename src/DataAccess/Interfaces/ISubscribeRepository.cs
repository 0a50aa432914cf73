/*
 * Stores user subscriptions to content per language. Lookups go by user, by content and language,
 * or both. Register creates a subscription of a given type and date, and callers check its result
 * for null. The two Clear methods return subscriptions that the subscriptions cleaner then removes
 * from their SignalR groups.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.DataAccess
{
    public interface ISubscribeRepository
    {
        SubscribeMap Get(Guid id);
        Guid Save(SubscribeMap subcribeMap);
        void Delete(SubscribeMap subcribeMap);
        IEnumerable<SubscribeMap> GetRegisteredSubList(string username);
        IEnumerable<SubscribeMap> GetRegisteredSubList(ContentReference contentLink, string language);
        IEnumerable<SubscribeMap> GetRegisteredSubList(string username, ContentReference contentLink, string language);
        SubscribeMap Register(string username, ContentReference contentLink, string language, DateTime registerDate, SubscribeTypes subscribeType);
        void Unregister(SubscribeMap subscribeMap);
        IEnumerable<SubscribeMap> ClearSubscriptionOnTheVersion(ContentReference contentLink, string language);
        IEnumerable<SubscribeMap> ClearSubscriptionOnTheLanguage(ContentReference contentLink, string language);
    }
}
