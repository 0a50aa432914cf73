/*
 * Broadcasts feed changes to the connections subscribed to the feed's content. Each feed item fans
 * out to three hub groups built from its ContentLink and Language, reaching version,
 * language-specific and all-language subscribers. The payload carries the action name together
 * with a view model of the feed.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.ServiceLocation;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.SignalR
{
    /// <summary>
    /// Service class used to broadcast the feeds
    /// </summary>
    [ServiceConfiguration(typeof(IEchoService), Lifecycle = ServiceInstanceScope.Singleton)]
    [ServiceConfiguration(typeof(FeedEchoService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class FeedEchoService : EchoServiceBase<FeedData>
    {
        protected override IEnumerable<object> GetClientsGroup(FeedData data)
        {
            var clientGroups = new List<object>();

            // Group names come from the connection manager, so they match the names used when the
            // connections joined. A connection that belongs to several of these groups receives
            // the message once per group.
            var group = _connectionManager.Service().GetContentVersionDiscussionName(data.ContentLink);
            clientGroups.Add(_connectionManager.Service().GetGroup(group));

            var specificLanguageGroup = _connectionManager.Service().GetContentLanguageDiscussionName(data.ContentLink, data.Language);
            clientGroups.Add(_connectionManager.Service().GetGroup(specificLanguageGroup));

            var allLanguageGroup = _connectionManager.Service().GetAllContentLanguageDiscussionName(data.ContentLink);
            clientGroups.Add(_connectionManager.Service().GetGroup(allLanguageGroup));

            return clientGroups;
        }

        protected override object CreateViewModel(string actionName, FeedData data)
        {
            return new { Action = actionName, FeedData = data.ToViewModel<FeedDataViewModel, FeedData>() };
        }
    }
}
