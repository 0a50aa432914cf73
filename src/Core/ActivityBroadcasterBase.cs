/*
 * Turns a content event into a feed activity and fans it out. BroadcastEvent builds the FeedData
 * and gathers subscriptions for the content and language, adding a default subscription for the
 * author when they have none. It saves the item with those subscriptions through the feed echo
 * service, queues email notifications, then runs matching cleaners in priority order. Services are
 * resolved through their accessors at each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.DataAccess.Filtering;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.Notification;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Core
{

    public abstract class ActivityBroadcasterBase : IActivityBroadcaster
    {
        protected Injected<ServiceAccessor<FeedEchoService>> _feedEchoService;
        protected Injected<ServiceAccessor<IFeedDataRepository>> _feedDataRepository;
        protected Injected<ServiceAccessor<ISubscribeRepository>> _subscribeRepository;
        protected Injected<ServiceAccessor<IContentConnectionManager>> _connectionManager;
        protected Injected<ServiceAccessor<ActivityDataFactory>> _activityDataFactory;
        protected Injected<ServiceAccessor<SubscriptionEchoService>> _subscriptionEchoService;
        protected static readonly ILogger _logger = LogManager.GetLogger();

        protected IContentEvents ContentEvents { get; set; }
        
        /// <summary>
        /// A null source is logged and leaves ContentEvents unchanged.
        /// </summary>
        public virtual void Initialize(IContentEvents contentEvents)
        {
            if (contentEvents == null)
            {
                _logger.Error("Cannot listen to Content Events");
                return;
            }
            ContentEvents = contentEvents;
        }

        /// <summary>
        /// Only validates and logs; ContentEvents is not cleared.
        /// </summary>
        public virtual void Uninitialize(IContentEvents contentEvents)
        {
            if (contentEvents == null)
            {
                _logger.Error("Cannot listen to Content Events");
                return;
            }
        }

        public virtual void BroadcastEvent(ContentEventArgs args, string activityType)
        {
            // The link comes from the content object when present, else from the event; the
            // language comes from localizable content, else from the event's ContentLanguage item.
            ContentReference contentLink = args.Content != null ? args.Content.ContentLink : args.ContentLink;
            ILocalizable content = (args.Content ?? contentLink.ToContent()) as ILocalizable;
            string contentLanguage = content != null ? content.Language.Name : (string)args.Items["ContentLanguage"];

            _logger.Debug("Broadcasting activity {0} for content {1}", activityType, contentLink.ToString());

            FeedData activityFeed = _activityDataFactory.Service.Invoke().CreateInstance(args, activityType);

            IEnumerable<SubscribeMap> subscriptions = _subscribeRepository.Service.Invoke().GetRegisteredSubList(contentLink, contentLanguage);

            // Names compare ignoring case, so an author already subscribed under different casing
            // gets no default subscription.
            if (!subscriptions.Any(s => s.Subscriber.Equals(activityFeed.CreatedBy, StringComparison.InvariantCultureIgnoreCase)))
            {
                SubscribeMap subscription = CreateDefaultSubscription(activityFeed);
                if (subscription != null)
                {
                    subscriptions = subscriptions.Concat(new[] { subscription }).ToList();
                }
            }

            // The save is handed to the feed echo service as a callback under FeedActions.CREATE.
            _feedEchoService.Service.Invoke().ExcuteAction(FeedActions.CREATE, activityFeed, () =>
            {
                _feedDataRepository.Service.Invoke().Save(activityFeed, SaveActions.Save, subscriptions);
            });

            var emailNotification = ServiceLocator.Current.GetInstance<EmailNotification>();
            foreach (var sub in subscriptions)
            {
                if (emailNotification.CanNotify(sub.Subscriber))
                {
                    // Mail goes out on unawaited thread-pool tasks, so the method does not wait
                    // for delivery; each iteration's sub is captured separately.
                    Task.Run(() =>
                    {
                        emailNotification.Notify(sub.Subscriber, activityFeed);
                    });    
                }
            }

            // OrderBy runs CanWork on every cleaner, storing the item and event on each match,
            // before any Clean starts. Matches then run lowest Priority first and each is waited
            // on, so the feed cleaner (100) finishes before the subscriptions cleaner (200).
            foreach (var cleaner in ServiceLocator.Current.GetAllInstances<IActivityCleaner>().Where(c => c.CanWork(activityFeed, args)).OrderBy(c => c.Priority))
            {
                cleaner.Clean().Wait();
            }
        }

        protected SubscribeMap CreateDefaultSubscription(FeedData activityFeed)
        {
            // RevertToPublished, DeleteContentVersion and NewDraftFromHere activities give the
            // author no subscription.
            if (activityFeed.ActivityType.Equals(
                ActivityTypes.RevertToPublished.ToString()) ||
                activityFeed.ActivityType.Equals(ActivityTypes.DeleteContentVersion.ToString()) ||
                activityFeed.ActivityType.Equals(ActivityTypes.NewDraftFromHere.ToString()))
            {
                return null;
            }
            
            var broadcastTo = activityFeed.ContentLink.ToContent(activityFeed.Language);
            // Published content subscribes the author to its language; unpublished content
            // subscribes them to the version until published.
            var savedSub = _subscribeRepository.Service.Invoke().Register(activityFeed.CreatedBy, activityFeed.ContentLink, activityFeed.Language, activityFeed.LastUpdateDate, broadcastTo.IsPublished() ? SubscribeTypes.LanguageOnly: SubscribeTypes.VersionUntilPublished);

            // A saved subscription adds the author's connection to its group and pushes the change
            // to clients.
            if (savedSub != null)
            {
                _connectionManager.Service.Invoke().JoinGroup(_connectionManager.Service.Invoke().GetClientIdByUser(savedSub.Subscriber),
                _connectionManager.Service.Invoke().GetGroupNameBySubscription(savedSub));
                _subscriptionEchoService.Service.Invoke().BroadcastToClients(SubscriptionActions.UPDATE, savedSub);
            }
            return savedSub;
        }
    }
}
