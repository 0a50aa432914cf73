/*
 * Tracks content publishing and saving and reacts in the background. Before publishing, it gathers
 * the links of content scheduled for delayed publishing, skipping deleted items, into a static
 * list shared by all instances. After publishing, it checks that list and broadcasts a Published
 * activity when the published link is in it. After a save of unpublished content, it subscribes
 * the current user to that content's version until it is published, in the content's language,
 * then joins the user's client to the subscription group and echoes the update. Initialize
 * attaches the three handlers and Uninitialize detaches them.
 */
using EPiServer.ContentCollaboration.Core;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EPiServer.ContentCollaboration.Core
{
    /// <summary>
    ///  CMS also as provider for CC SignalR hub.
    /// </summary>
    [ServiceConfiguration(typeof(IActivityBroadcaster), Lifecycle = ServiceInstanceScope.Singleton)]
    public class CMSContentCollaborationBroadcaster : ActivityBroadcasterBase
    {
        /// <summary>
        /// Appended to under _lockObject by the publishing handler and replaced with a new empty
        /// list after a matching Published broadcast.
        /// </summary>
        private static List<ContentReference> _delayedPublishingContent = new List<ContentReference>();
        private static object _lockObject = new object();

        /// <summary>
        /// Resolved through Service() on each use, so each handler gets its repository from the
        /// container at call time.
        /// </summary>
        private Injected<ServiceAccessor<IContentRepository>> _contentRepository;

        public override void Initialize(IContentEvents contentEvents)
        {
            _logger.Information("Initialize CMSContentCollaborationBroadcaster");

            base.Initialize(contentEvents);

            // Handlers are attached to the base class's ContentEvents after base.Initialize has
            // run, not directly to the parameter.
            ContentEvents.PublishingContent += contentEvents_PublishingContent;
            ContentEvents.PublishedContent += contentEvents_PublishedContent;
            ContentEvents.SavedContent += contentEvents_SavedContent;
        }

        public override void Uninitialize(IContentEvents contentEvents)
        {
            _logger.Information("Uninitialize CMSContentCollaborationBroadcaster");

            base.Uninitialize(contentEvents);

            ContentEvents.PublishingContent -= contentEvents_PublishingContent;
            ContentEvents.PublishedContent -= contentEvents_PublishedContent;
            ContentEvents.SavedContent -= contentEvents_SavedContent;
        }

        private void contentEvents_PublishedContent(object sender, ContentEventArgs e)
        {
            Task.Run(() =>
            {
                // Example: if links 12 and 15 were gathered and link 15 is published, Published is
                // broadcast and the list is emptied, so a later publish of 12 finds no entry and
                // broadcasts nothing.
                if (!ContentReference.IsNullOrEmpty(_delayedPublishingContent.FirstOrDefault(c => c.Equals(e.ContentLink))))
                {
                    BroadcastEvent(e, ActivityTypes.Published.ToString());

                    _delayedPublishingContent = new List<ContentReference>();
                }
            });
        }

        private void contentEvents_PublishingContent(object sender, ContentEventArgs e)
        {
            lock (_lockObject)
            {
                // Each publishing event appends the whole current delayed-publish list, so a link
                // can appear more than once; the lookup uses FirstOrDefault, so duplicates give
                // the same result.
                _delayedPublishingContent.AddRange(_contentRepository.Service().ListDelayedPublish().Where(c => !c.IsDeleted).Select(c => c.ContentLink));
            }
        }

        private void contentEvents_SavedContent(object sender, ContentEventArgs e)
        {
            Task.Run(() =>
            {
                // Uses the loaded content's own link when the event carries content; otherwise the
                // content is loaded from the event's link.
                ContentReference contentLink = e.Content == null ? e.ContentLink : e.Content.ContentLink;
                IContent content = e.Content == null ? contentLink.ToContent() : e.Content;

                //ignore published event
                if (content.IsPublished())
                {
                    _logger.Debug("Will not create default subscription when publishing content.");
                    return;
                }

                ILocalizable localizableContent = content as ILocalizable;
                // Content that is not ILocalizable is registered and looked up with an empty
                // language.
                string language = localizableContent != null ? localizableContent.Language.Name : string.Empty;

                // Only an active subscription blocks registration; inactive ones for the same
                // user, link and language do not.
                if (_subscribeRepository.Service().GetRegisteredSubList(PrincipalInfo.Current.Name, contentLink, language).Any(s => s.IsActive))
                {
                    _logger.Debug("Will not create default subscription. Subscriber {0} already subscribed to this content {1}.", PrincipalInfo.Current.Name, contentLink.ToString());
                    return;
                }

                var newSub = _subscribeRepository.Service().Register(PrincipalInfo.Current.Name, contentLink, language, DateTime.Now, SubscribeTypes.VersionUntilPublished);
                // Register can return null, in which case no group join or client echo happens.
                if (newSub != null)
                {
                    _connectionManager.Service().JoinGroup(_connectionManager.Service().GetClientIdByUser(newSub.Subscriber), _connectionManager.Service().GetGroupNameBySubscription(newSub));
                    _subscriptionEchoService.Service().BroadcastToClients(SubscriptionActions.UPDATE, newSub);
                }
            });
        }
    }
}
