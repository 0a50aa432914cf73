/*
 * Fans a feed item out to the users it concerns. Process gathers the creator, the named users and
 * the members of the named roles, resolves the content and its language, and blocks until
 * NotifyUsers finishes. NotifyUsers adds the feed item's active subscribers, then handles each
 * distinct name on its own thread-pool task. Known membership users not yet subscribed are
 * registered, tagged, joined to their connection group, echoed to clients and notified online, and
 * every known user is offered an email. Nothing is registered or sent when the content cannot be
 * loaded.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Core;
using EPiServer.Globalization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Security;

namespace EPiServer.ContentCollaboration.Notification
{

    [ServiceConfiguration(ServiceType = typeof(NotificationHandler), Lifecycle = ServiceInstanceScope.Singleton)]
    public class NotificationHandler
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        private ISubscribeRepository _subscribeRepository;
        private INotificationRepository _notificationRepository;
        private IContentConnectionManager _connectionManager;
        private SubscriptionEchoService _subscriptionEchoService;
        private OnlineNotification _onlineNotification;
        private EmailNotification _emailNotification;

        public NotificationHandler(ISubscribeRepository subscribeRepository,
            INotificationRepository notificationRepository,
            IContentConnectionManager connectionManager,
            SubscriptionEchoService subscriptionEchoService,
            OnlineNotification onlineNotification,
            EmailNotification emailNotification)
        {
            _subscribeRepository = subscribeRepository;
            _notificationRepository = notificationRepository;
            _connectionManager = connectionManager;
            _subscriptionEchoService = subscriptionEchoService;
            _onlineNotification = onlineNotification;
            _emailNotification = emailNotification;
        }

        public void Process(FeedData feedItem)
        {
            var users = new List<string>();
            users.Add(feedItem.CreatedBy);
            if (feedItem.Users != null && feedItem.Users.Count() > 0)
            {
                users.AddRange(feedItem.Users);
            }

            if (feedItem.UserGroups != null && feedItem.UserGroups.Count() > 0)
            {
                foreach (string userGroup in feedItem.UserGroups)
                {
                    // Role members come from the ASP.NET role provider, and a user in several
                    // roles is listed repeatedly until the Distinct below.
                    users.AddRange(Roles.GetUsersInRole(userGroup));
                }
            }

            var contentLink = feedItem.ContentLink;
            var content = contentLink.ToContent();

            // Falls back to the preferred culture when the content is missing or not localizable;
            // this language is used for registration, while tagged-user events carry the feed
            // item's own language.
            string language = (content is ILocalizable) ? (content as ILocalizable).Language.Name : ContentLanguage.PreferredCulture.Name;

            // Wait blocks the caller until every per-user task finishes and rethrows their
            // failures wrapped in an AggregateException, but the fire-and-forget tasks started
            // inside do not hold it up.
            NotifyUsers(users.Distinct(), feedItem, content, contentLink, language).Wait();
        }

        private async Task NotifyUsers(IEnumerable<string> userNames, FeedData feedItem, IContent content, ContentReference contentLink, string language)
        {
            _logger.Debug("Begin to notify users {0} for feed item {1}, content {2}, language {3}", string.Join(", ", userNames), feedItem.Id, content != null ? content.ContentLink.ToString() : string.Empty, language);

            // All membership users are loaded once per call, only to check case-insensitively that
            // a name is a real account.
            var users = Membership.GetAllUsers().Cast<MembershipUser>();

            var subscribedList = feedItem.GetRegisteredSubList()
                    .Where(s => s.IsActive)
                    .Select(s => s.Subscriber)
                    .ToList();
            // Current subscribers are merged in so that they also receive email, even when the
            // feed item does not name them.
            userNames = userNames.Concat(subscribedList).Distinct();

            await Task.WhenAll(userNames.Select(userName => Task.Run(() =>
            {
                if (users.Any(u => u.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                    && content != null)
                {
                    // Existing subscribers skip registration, tagging and online notification, and
                    // receive only the email below.
                    if (!subscribedList.Contains(userName))
                    {
                        // A NewDraftFromHere activity never creates subscriptions.
                        if (feedItem.ActivityType == null || !feedItem.ActivityType.Equals(ActivityTypes.NewDraftFromHere.ToString()))
                        {
                            // Published or previously published content gets a LanguageOnly
                            // subscription, and anything else gets VersionUntilPublished.
                            var subscribeType = (content.IsPublished() || content.IsPreviouslyPublished() ? SubscribeTypes.LanguageOnly : SubscribeTypes.VersionUntilPublished);
                            SubscribeMap subscription = _subscribeRepository.Register(userName, contentLink, language, feedItem.CreatedDate, subscribeType);

                            if (subscription != null)
                            {
                                // The creator is subscribed but gets no tagged-user event for
                                // their own item.
                                if (!userName.Equals(feedItem.CreatedBy, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _notificationRepository.OnTaggedUser(this, new TaggedUserArgs()
                                        {
                                            SubscribeId = subscription.Id,
                                            Subscriber = subscription.Subscriber,
                                            FeedId = feedItem.Id,
                                            LastUpdatedDate = feedItem.LastUpdateDate,
                                            ContentLink = feedItem.ContentLink,
                                            Language = feedItem.Language
                                        });
                                }

                                string clientId = _connectionManager.GetClientIdByUser(subscription.Subscriber);
                                // Only users with a client id join the subscription's group, and
                                // JoinGroup is waited on synchronously inside the task.
                                if (!string.IsNullOrEmpty(clientId))
                                {
                                    string groupName = _connectionManager.GetGroupNameBySubscription(subscription);
                                    _connectionManager.JoinGroup(clientId, groupName).Wait();
                                }

                                // The broadcast and the online notification are not awaited, so
                                // they may finish after Process returns, and their exceptions do
                                // not reach it.
                                Task.Run(() => _subscriptionEchoService.BroadcastToClients(SubscriptionActions.UPDATE, subscription));

                                Task.Run(() =>
                                {
                                    if (_onlineNotification.CanNotify(userName))
                                    {
                                        _onlineNotification.Notify(userName, feedItem);
                                    }
                                });
                            }
                        }
                    }

                    // Email is attempted for every known user whenever content exists, whatever
                    // their subscription state or the activity type, if the email channel allows
                    // it.
                    Task.Run(() =>
                    {
                        if (_emailNotification.CanNotify(userName))
                        {
                            _emailNotification.Notify(userName, feedItem);
                        }
                    });
                }
            })));
        }
    }
}
