/*
 * Cleaner that, after a publish, a revert to published or a version deletion, clears subscriptions
 * for the event's content and the feed item's language. It then removes each affected user's
 * connection from the matching SignalR discussion and pushes a subscription update. Its priority
 * of 200 makes it run after cleaners using the default 100.
 */
using System.Threading.Tasks;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Core
{
    [ServiceConfiguration(typeof(IActivityCleaner))]
    internal sealed class ActivitySubscriptionsCleaner: ActivityCleanerBase
    {
        private SubscribeRepository _subscribeRepository;
        private IContentConnectionManager _contentConnectionManager;
        private SubscriptionEchoService _subscriptionEchoService;

        public ActivitySubscriptionsCleaner()
            : this(ServiceLocator.Current.GetInstance<SubscribeRepository>(),
            ServiceLocator.Current.GetInstance<IContentConnectionManager>(),
            ServiceLocator.Current.GetInstance<SubscriptionEchoService>())
        { }

        public ActivitySubscriptionsCleaner(SubscribeRepository subscribeRepository, IContentConnectionManager contentConnectionManager, SubscriptionEchoService subscriptionEchoService)
        {
            _subscribeRepository = subscribeRepository;
            _contentConnectionManager = contentConnectionManager;
            _subscriptionEchoService = subscriptionEchoService;
        }

        public override int Priority
        {
            get
            {
                return 200;
            }
        }

        protected override bool IsValid(FeedData activityFeedItem, ContentEventArgs contentEventArgs)
        {
            // Accepts Published, RevertToPublished and DeleteContentVersion activities regardless
            // of ClearFeedWhenDeleteVersions.
            if (activityFeedItem.ActivityType.Equals(ActivityTypes.Published.ToString()))
            {
                return true;
            }

            return activityFeedItem.ActivityType.Equals(ActivityTypes.RevertToPublished.ToString()) ||
                         activityFeedItem.ActivityType.Equals(ActivityTypes.DeleteContentVersion.ToString());
        }

        public override Task Clean()
        {
            return Task.Run(() =>
            {
                var contentLink = ContentEventData.ContentLink;
                var language = ActivityFeedItem.Language;
                // DeleteLanguageBranch is read as text. A value that bool.Parse reads as true
                // selects ClearSubscriptionOnTheLanguage; a missing or empty item selects
                // ClearSubscriptionOnTheVersion.
                var isDeleteLanguage = ContentEventData != null && ContentEventData.Items["DeleteLanguageBranch"] != null ? ContentEventData.Items["DeleteLanguageBranch"].ToString() : null;

                foreach (var expiredSubscription in !string.IsNullOrEmpty(isDeleteLanguage) && bool.Parse(isDeleteLanguage) ? _subscribeRepository.ClearSubscriptionOnTheLanguage(contentLink, language) : _subscribeRepository.ClearSubscriptionOnTheVersion(contentLink, language))
                {
                    var clientId = _contentConnectionManager.GetClientIdByUser(expiredSubscription.Subscriber);
                    // Users without a current client id get neither a group change nor a
                    // broadcast; their subscriptions are still cleared by the repository call
                    // above.
                    if(!string.IsNullOrEmpty(clientId))
                    {      
                        // The group left matches the cleared subscription's type: All leaves every
                        // language discussion, LanguageOnly leaves the one for its language,
                        // VersionUntilPublished leaves the version discussion, and None does
                        // nothing.
                        switch(expiredSubscription.SubscribeType)
                        {
                            case SubscribeTypes.All:
                                // The returned leave tasks are not awaited, so the broadcast below
                                // may go out before the connection has left the group.
                                _contentConnectionManager.LeaveAllContentLanguageDiscussion(clientId, expiredSubscription.ContentLink);
                                break;
                            case SubscribeTypes.LanguageOnly:
                                _contentConnectionManager.LeaveContentLanguageDicussion(clientId, expiredSubscription.ContentLink, expiredSubscription.Language);
                                break;
                            case SubscribeTypes.VersionUntilPublished:
                                _contentConnectionManager.LeaveContentVersionDicussion(clientId, expiredSubscription.ContentLink);
                                break;
                            default:
                                break; 
                        }
                        _subscriptionEchoService.BroadcastToClients(SubscriptionActions.UPDATE, expiredSubscription);
                    }
                }
            });
        }
    }
}
