using EPiServer.ContentCollaboration.Core;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.SignalR
{
    /// <summary>
    /// Pushes a TData change as JSON to client groups and can also raise a remote event for other
    /// servers.
    /// </summary>
    public abstract class EchoServiceBase<TData> : IEchoService where TData : class, new()
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        protected Injected<ServiceAccessor<IContentConnectionManager>> _connectionManager;

        protected abstract IEnumerable<object> GetClientsGroup(TData data);

        protected abstract object CreateViewModel(string actionName, TData data);

        /// <summary>
        /// Target type, with this type, 
        /// the system can detect which tye of class can be handled by the echo service
        /// </summary>
        public virtual bool CanHandle(object data)
        {
            // data must not be null, since GetType is called on it.
            return typeof(TData).IsAssignableFrom(data.GetType());
        }

        /// <summary>
        /// Broadcast the content action to the given clients
        /// The formart of the broadcast is: content action and data related to the action
        /// The content action will decide which component on the client would handle the data
        /// </summary>
        public void BroadcastToClients(string action, object data)
        {
            // This overload always raises the remote event.
            BroadcastToClients(action, (TData)data, true);
        }

        public virtual void BroadcastToClients(string action, object data, bool raiseRemoteEvent)
        {
            // The view model is serialized once, and the same JSON goes to every group.
            var jsonData = CreateViewModel(action, (TData)data).ToJson();
            _logger.Debug("Begin to broadcast data to clients: {0}", jsonData);
            foreach (dynamic clientGroup in this.GetClientsGroup((TData)data))
            {
                clientGroup.BroadCast(jsonData);
            }

            // Pass false to push only to this server's clients.
            if (raiseRemoteEvent)
            {
                RemoteEventHandler.Raise(action, data);
            }
        }

        public void ExcuteAction(string actionName, TData data, Action action)
        {
            // The action runs first, so if it throws nothing is broadcast.
            action();
            BroadcastToClients(actionName, data);
        }
    }
}
