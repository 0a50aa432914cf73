/*
 * Cleaner that, after a revert to published or a version deletion, deletes every feed item under
 * the virtual root filtered to the event's content. Each deletion is sent through the feed echo
 * service. It runs only when ClearFeedWhenDeleteVersions is enabled and keeps the default priority
 * of 100.
 */
using System.Threading.Tasks;
using EPiServer.ContentCollaboration.Configuration;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.DataAccess.Filtering;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Core
{
    [ServiceConfiguration(typeof(IActivityCleaner))]
    internal sealed class ActivityFeedCleaner: ActivityCleanerBase
    {
        private FeedDataRepository _feedDataRepository;
        private FeedEchoService _feedEchoService;
        
        /// <summary>
        /// The parameterless constructor resolves the concrete repository and echo service from the
        /// service locator.
        /// </summary>
        public ActivityFeedCleaner():this(ServiceLocator.Current.GetInstance<FeedDataRepository>(),ServiceLocator.Current.GetInstance<FeedEchoService>())
        { }

        public ActivityFeedCleaner(FeedDataRepository feedDataRepository, FeedEchoService feedEchoService)
        {
           _feedDataRepository = feedDataRepository;
            _feedEchoService = feedEchoService;
        }
        
        protected override bool IsValid(FeedData activityFeedItem, ContentEventArgs contentEventArgs)
        {
            // A null feed item or the setting turned off rejects the event.
            if (ContentCollaborationSection.Instance.ClearFeedWhenDeleteVersions && activityFeedItem != null)
            {
                return activityFeedItem.ActivityType.Equals(ActivityTypes.RevertToPublished.ToString()) ||
                       activityFeedItem.ActivityType.Equals(ActivityTypes.DeleteContentVersion.ToString());
            }
            return false;
        }

        public override Task Clean()
        {
            // Runs on a thread-pool task; the broadcaster waits on it.
            return Task.Run(() =>
            {
                var context = new FilteringContext()
                {
                    ContentLink = ContentEventData.ContentLink
                };

                foreach (var feedItem in _feedDataRepository.GetChildren(FeedData.VirtualRoot, context))
                {
                    // Delete is called with forceDelete true inside the DELETE action callback.
                    _feedEchoService.ExcuteAction(FeedActions.DELETE, feedItem, () =>
                    {
                        _feedDataRepository.Delete(feedItem, true);
                    });
                }
            });
        }
    }
}
