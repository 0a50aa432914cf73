/*
 * Relays collaboration events between load-balanced servers through a CMS remote event identified
 * by a fixed Guid. Raise wraps an action name, a payload and the payload's runtime type name in a
 * RemoteEventParam, serialises it to JSON and raises it tagged with this process's raiser id. The
 * handler attached by Initialize ignores events carrying its own raiser id and rebuilds the
 * payload as the recorded type. It passes FeedData payloads to the notification handler, then
 * gives the payload to every IEchoService that says it can handle it. Uninitialize detaches the
 * handler.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.Notification;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Events;
using EPiServer.Events.Clients;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Linq;

namespace EPiServer.ContentCollaboration.Core
{
    /// <summary>
    /// CC works with SignalR hub across sites with load balance. CMS as an event service to coordinate between CC and SignalR hub
    /// </summary>
    public class RemoteEventHandler
    {
        protected static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Fixed value, so every server subscribes to and raises the same event.
        /// </summary>
        public static readonly Guid ContentCollaborationEventId = new Guid("{5F427083-CA26-4397-BCE1-268473D4111D}");
        /// <summary>
        /// Created once per process when the type loads, so each server can tell its own events
        /// from others'.
        /// </summary>
        public static readonly Guid ContentCollaborationEventRaiserId = Guid.NewGuid();

        protected Injected<ServiceAccessor<NotificationHandler>> _notificationHandler;

        public void Initialize()
        {
            Event.Get(ContentCollaborationEventId).Raised += RemoteEventHandler_Raised;
        }

        public void Uninitialize()
        {
            Event.Get(ContentCollaborationEventId).Raised -= RemoteEventHandler_Raised;
        }

        /// <summary>
        ///  Send remote event, will triggle all others sites on load balance
        /// </summary>
        /// <param name="eventActionName"></param>
        /// <param name="eventData"></param>
        public static void Raise(string eventActionName, Object eventData)
        {
            var remoteEventParam = new RemoteEventParam()
            {
                EventActionName = eventActionName,
                EventData = eventData,
                EventDataType = eventData.GetType().ToString()
            };

            Event.Get(ContentCollaborationEventId).Raise(ContentCollaborationEventRaiserId, RemoteEventParam.Serialize(remoteEventParam));
        }

        /// <summary>
        ///  Handle remote event and send to local client
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RemoteEventHandler_Raised(object sender, EventNotificationEventArgs e)
        {
            // Events raised by this same process are dropped, so only the other servers act on
            // them.
            if (e.RaiserId == ContentCollaborationEventRaiserId)
            {
                _logger.Debug("Will not execute self-raised event {0}.", e.RaiserId);
                return;
            }

            // A non-string Param becomes null through the as cast before deserialising.
            var remoteEventParam = RemoteEventParam.Deserialize(e.Param as string);
            if (remoteEventParam == null)
            {
                _logger.Debug("Remove event {0} data is null.", e.RaiserId);
                return;
            }
            Type remoteEventDataType = Type.GetType(remoteEventParam.EventDataType);
            // EventData is declared as Object, so its string form is parsed a second time into the
            // type named by EventDataType.
            var remoteEventData = remoteEventParam.EventData.ToString().JsonParse(remoteEventDataType);
            _logger.Debug("Remove event {0} data: {1}.", e.RaiserId, remoteEventData);

            //1. handle feed update event
            if (typeof(FeedData).IsAssignableFrom(remoteEventDataType))
            {
                _notificationHandler.Service().Process(remoteEventData as FeedData);
            }

            //2. Broadcast to client side
            foreach (var echoService in ServiceLocator.Current.GetAllInstances<IEchoService>().Where(s => s.CanHandle(remoteEventData)))
            {
                echoService.BroadcastToClients(remoteEventParam.EventActionName, remoteEventData, false);
            }
        }
    }

    /// <summary>
    /// Serializable for remove event
    /// </summary>
    [Serializable]
    public class RemoteEventParam
    {
        public string EventActionName
        {
            get;
            set;
        }

        public Object EventData
        {
            get;
            set;
        }

        public string EventDataType
        {
            get;
            set;
        }

        /// <summary>
        /// JSON round trip used by Raise to build the event parameter and by the handler to read it
        /// back.
        /// </summary>
        public static string Serialize(RemoteEventParam remoteEventParam)
        {
            return remoteEventParam.ToJson();
        }

        public static RemoteEventParam Deserialize(string buffer)
        {
            return buffer.JsonParse<RemoteEventParam>();
        }
    }
}
