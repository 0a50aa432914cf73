/*
 * Echoes subscription changes back to the subscribing user's own connections rather than to any
 * content group.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.SignalR
{
    /// <summary>
    /// Service class used to broadcast the content subscription
    /// </summary>
    [ServiceConfiguration(typeof(IEchoService), Lifecycle = ServiceInstanceScope.Singleton)]
    [ServiceConfiguration(typeof(SubscriptionEchoService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SubscriptionEchoService : EchoServiceBase<SubscribeMap>
    {
        protected override IEnumerable<object> GetClientsGroup(SubscribeMap data)
        {
            // A null subscription targets the current principal, and otherwise the subscriber
            // named on the map. In both cases a single user-addressed client proxy is returned.
            return new object[] { _connectionManager.Service().GetClientByUser(data == null ? PrincipalInfo.Current.Name : data.Subscriber) };
        }

        protected override object CreateViewModel(string actionName, SubscribeMap data)
        {
            // A null map still broadcasts, sending a null SubscriptionData alongside the action
            // name.
            return new { Action = actionName, SubscriptionData = data == null ? null : data.ToViewModel<ContentSubscriptionViewModel, SubscribeMap>() };
        }
    }
}
