/*
 * Delivers a feed item live to a user with an open real-time connection: CanNotify asks the
 * connection manager whether the user is connected, and Notify serializes the item as a view model
 * inside a JSON envelope and broadcasts it to that user's clients.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Notification
{
    [ServiceConfiguration(ServiceType = typeof(INotififcation))]
    public class OnlineNotification : INotififcation
    {
        private static readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Service() resolves the connection manager on each call rather than holding one instance.
        /// </summary>
        private Injected<ServiceAccessor<IContentConnectionManager>> _connectionManager;

        public int Priority
        {
            get { return 100; }
        }

        public void Notify(string userName, FeedData feedItem)
        {
            _logger.Debug("User {0} is online. Do notify for feed item {1}", userName, feedItem.Id);
            // The envelope's type field is "create", marking the payload as a new item for the
            // receiving client.
            var feedItemJson = new { type = "create", data = feedItem.ToViewModel<FeedDataViewModel, FeedData>() }.ToJson();
            // Notify does not check the connection itself; it relies on CanNotify having returned
            // true.
            _connectionManager.Service().GetClientByUser(userName).BroadCast(feedItemJson);
        }

        public bool CanNotify(string userName)
        {
            return _connectionManager.Service().IsConnected(userName);
        }
    }
}
