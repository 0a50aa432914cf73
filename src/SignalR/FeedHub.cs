/*
 * Real-time SignalR hub where clients post, update and delete feed entries, join a content
 * version's discussion, subscribe and unsubscribe, relay content events and save personal
 * settings. Feed writes run through FeedEchoService.ExcuteAction with the repository call passed
 * as a callback, and created or updated entries then go to NotificationHandler.Process. Group
 * membership is handled by IContentConnectionManager, keyed on Context.ConnectionId, and connect
 * and disconnect are forwarded to it. Most hub methods do their repository work inside Task.Run,
 * and the acting user is always PrincipalInfo.Current.Name.
 */
using System;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Notification;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using EPiServer.ContentCollaboration.Configuration;
using EPiServer.ContentCollaboration.Core;
using EPiServer.Globalization;
using EPiServer.Framework;
using System.Linq;
using EPiServer.DataAbstraction;

namespace EPiServer.ContentCollaboration.SignalR
{
    [HubName("feedhub")]
    public class FeedHub : Hub
    {
        //private supporting functions
        private bool HasAccess(ContentReference contentLink)
        {
            // Unlike the REST store's check, there is no empty-reference shortcut: access depends
            // only on ToContent yielding content the user can read.
            IContent content = contentLink.ToContent();
            return content != null && (content.QueryAccess() & AccessLevel.Read) == AccessLevel.Read;
        }

        private async Task UnjoinGroupsBySubscribe(SubscribeMap subscribeMap)
        {
            // The subscription type decides which group to leave: All leaves every language
            // discussion, LanguageOnly leaves just that language, and any other type leaves the
            // version discussion.
            if (subscribeMap.SubscribeType.Equals(SubscribeTypes.All))
            {
                await _connectionManager.Service().LeaveAllContentLanguageDiscussion(Context.ConnectionId, subscribeMap.ContentLink);
            }
            else if (subscribeMap.SubscribeType.Equals(SubscribeTypes.LanguageOnly))
            {
                await _connectionManager.Service().LeaveContentLanguageDicussion(Context.ConnectionId, subscribeMap.ContentLink, subscribeMap.Language);
            }
            else
            {
                await _connectionManager.Service().LeaveContentVersionDicussion(Context.ConnectionId, subscribeMap.ContentLink);
            }
        }

        #region inject services
        /// <summary>
        /// Services are resolved per call through their accessors rather than held for the hub's
        /// lifetime.
        /// </summary>
        private Injected<ServiceAccessor<FeedEchoService>> _feedEchoService;
        private Injected<ServiceAccessor<IFeedDataRepository>> _feedDataRepository;
        private Injected<ServiceAccessor<ISubscribeRepository>> _subscribeRepository;
        private Injected<ServiceAccessor<SubscriptionEchoService>> _subscriptionEchoService;
        private Injected<ServiceAccessor<IContentConnectionManager>> _connectionManager;
        private Injected<ServiceAccessor<NotificationHandler>> _notificationHandler;
        private Injected<ServiceAccessor<IActivityBroadcaster>> _activityBroadcaster;
        private Injected<ServiceAccessor<PersonalizeSettingRepository>> _personalizeSettingRepository;
        #endregion

        public override Task OnConnected()
        {
            // The connection manager learns of the connection before the base hub runs its own
            // handling.
            _connectionManager.Service().OnClientConnected(Context);
            return base.OnConnected();
        }

        public override Task OnDisconnected()
        {
            _connectionManager.Service().OnClientDisconnected(Context);
            return base.OnDisconnected();
        }

        /// <summary>
        /// Occurs on client posted comment or status.
        /// </summary>
        [HubMethodName("post")]
        public async Task PostComment(PostDataViewModel postedData)
        {
            await Task.Run(() =>
            {
                FeedData newFeed;
                // An empty parent id means a new top-level status with the posted content link,
                // users and groups; otherwise a comment is built under the parent, using the
                // parent's content link rather than the posted one.
                if (postedData.ParentFeedId.Equals(Guid.Empty))
                {
                    newFeed = new StatusData(postedData.Message, postedData.ContentLink, postedData.Users, postedData.UserGroups);
                }
                else
                {
                    FeedData parentFeedData = _feedDataRepository.Service().Get(postedData.ParentFeedId);
                    // A parent that no longer exists ends the call quietly, with nothing saved.
                    if (parentFeedData == null) return;
                    newFeed = new CommentData(parentFeedData.Id, postedData.Message, parentFeedData.ContentLink);
                }

                // Access is checked on the new entry's content link, which for comments is the
                // parent's content.
                if (HasAccess(newFeed.ContentLink))
                {
                    // The save runs as the callback of the echo service's create action;
                    // notifications are processed only after it.
                    _feedEchoService.Service().ExcuteAction(FeedActions.CREATE, newFeed, () =>
                    {
                        _feedDataRepository.Service().Save(newFeed);
                    });
                    _notificationHandler.Service().Process(newFeed);
                }
            });
        }

        /// <summary>
        /// Occurs on client deleted comment or status.
        /// </summary>
        [HubMethodName("delete")]
        public async Task Delete(PostDataViewModel feedModel)
        {
            // This configuration switch turns off both delete and update; the call simply returns.
            if (!ContentCollaborationSection.Instance.AllowToEditAndDeleteComments)
            {
                return;
            }

            await Task.Run(() =>
            {
                FeedData feedItem = _feedDataRepository.Service().Get(feedModel.Id);

                // Only the author may delete, with names compared case-insensitively; deletion
                // triggers no notification processing.
                if (feedItem != null && feedItem.CreatedBy.Equals(PrincipalInfo.Current.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    _feedEchoService.Service().ExcuteAction(FeedActions.DELETE, feedItem, () =>
                    {
                        _feedDataRepository.Service().Delete(feedItem);
                    });
                }
            });
        }

        /// <summary>
        /// Occurs on client updated comment or status.
        /// </summary>
        [HubMethodName("update")]
        public async Task Patch(PostDataViewModel feedModel)
        {
            if (!ContentCollaborationSection.Instance.AllowToEditAndDeleteComments)
            {
                return;
            }

            await Task.Run(() =>
            {
                FeedData feedItem = _feedDataRepository.Service().Get(feedModel.Id);
                if (feedItem != null && feedItem.CreatedBy.Equals(PrincipalInfo.Current.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Message and timestamp are changed before the update save, so the stored and
                    // echoed item carry the new text; the time is local.
                    feedItem.Message = feedModel.Message;
                    feedItem.LastUpdateDate = DateTime.Now;

                    _feedEchoService.Service().ExcuteAction(FeedActions.UPDATE, feedItem, () =>
                    {
                        _feedDataRepository.Service().Save(feedItem, DataAccess.SaveActions.Update);
                    });

                    _notificationHandler.Service().Process(feedItem);
                }
            });
        }

        /// <summary>
        /// Occurs on client joined to a content version dicussion
        /// </summary>
        [HubMethodName("join")]
        public async Task JoinChannel(PostDataViewModel postedData)
        {
            await Task.Run(async () =>
            {
                // The previous version's group is left first, so switching versions does not leave
                // the connection in both groups.
                if (!ContentReference.IsNullOrEmpty(postedData.PreviousContentLink))
                {
                    await _connectionManager.Service().LeaveContentVersionDicussion(Context.ConnectionId, postedData.PreviousContentLink);
                }

                // Leaving happens regardless of access, while joining requires read access to the
                // new content.
                if (HasAccess(postedData.ContentLink))
                {
                    await _connectionManager.Service().JoinContentVersionDicussion(Context.ConnectionId, postedData.ContentLink);
                }
            });
        }

        /// <summary>
        /// Occurs on client subscribe to a page/item
        /// </summary>
        [HubMethodName("subscribe")]
        public async Task<bool> SubscribeChannel(PostDataViewModel postedData)
        {
            var contentLink = postedData.ContentLink;
            // A null content link throws before any lookup.
            Validator.ThrowIfNull("contentLink", contentLink);
            IContent content = contentLink.ToContent();
            ILocalizable localizable = content as ILocalizable;
            // Non-localizable content uses the preferred content culture as the subscription
            // language.
            string language = localizable != null ? localizable.Language.Name : ContentLanguage.PreferredCulture.Name;

            SubscribeTypes? subscribeType = postedData.SubscribeType;
            if (subscribeType == null)
            {
                // With no type from the client, published content subscribes to All and
                // unpublished content to VersionUntilPublished.
                subscribeType = content.IsPublished() ? SubscribeTypes.All : SubscribeTypes.VersionUntilPublished;
            }

            await Task.Run(async () =>
            {
                if (HasAccess(contentLink))
                {
                    // The connection leaves its registered-discussion groups before Register and
                    // rejoins after the update is broadcast, so the rejoin runs after the new
                    // subscription is stored.
                    await _connectionManager.Service().LeaveContentDicussionWasRegistered(Context.ConnectionId);
                    var subMap = _subscribeRepository.Service().Register(PrincipalInfo.Current.Name, contentLink, language, DateTime.Now, subscribeType.Value);
                    _subscriptionEchoService.Service().BroadcastToClients(SubscriptionActions.UPDATE, subMap);
                    await _connectionManager.Service().JoinContentDicussionWasRegistered(Context.ConnectionId);
                }
            });

            // Returns true even when access was denied and nothing was registered.
            return true;
        }

        /// <summary>
        /// Occurs on client unsubsribe from a page/item
        /// </summary>
        [HubMethodName("unsubscribe")]
        public async Task UnsubscribeChannel(PostDataViewModel postedData)
        {
            await Task.Run(async () =>
            {
                var contentLink = postedData.ContentLink;
                IContent content = contentLink.ToContent();
                ILocalizable localizable = content as ILocalizable;
                // The fallback language here is the thread's current culture, not the preferred
                // content culture used when subscribing.
                string currentLanguage = localizable != null ? localizable.Language.Name : System.Globalization.CultureInfo.CurrentCulture.Name;

                // Only the first active subscription is removed, and groups are then left
                // according to its type.
                var activeSubMap = _subscribeRepository.Service().GetRegisteredSubList(PrincipalInfo.Current.Name, contentLink, currentLanguage).FirstOrDefault(s => s.IsActive);
                if (activeSubMap != null)
                {
                    _subscribeRepository.Service().Unregister(activeSubMap);
                    await UnjoinGroupsBySubscribe(activeSubMap);
                }
            });
        }

        [HubMethodName("spyevent")]
        public void ContentEventAgentSpy(PostDataViewModel postedData)
        {
            // Access is checked on the reference without version, while the event itself keeps the
            // versioned link.
            if (!HasAccess(postedData.ContentLink.ToReferenceWithoutVersion())) return;
            var contentEvent = new ContentEventArgs(postedData.ContentLink);
            // Name, language and language-branch deletion flag travel in the event's Items for the
            // broadcaster to read.
            contentEvent.Items.Add("ContentName", postedData.ContentName);
            contentEvent.Items.Add("ContentLanguage", postedData.ContentLanguage);
            contentEvent.Items.Add("DeleteLanguageBranch", postedData.DeleteLanguageBranch);
            // The activity type is passed to the broadcaster as its string name.
            _activityBroadcaster.Service().BroadcastEvent(contentEvent, postedData.ActivityType.ToString());
        }

        [HubMethodName("savepersonalizesetting")]
        public void SavePersonalizeSetting(PersonalizeSettingViewModel personalizeSettingViewModel)
        {
            var accountName = PrincipalInfo.Current.Name;
            var personalizeSettings = _personalizeSettingRepository.Service().Get(accountName);
            // The "no email" notice flag can only be set to true here, never cleared, while the
            // notification type is always overwritten with the posted value.
            if (personalizeSettingViewModel.IsShowedNoEmailNotification)
            {
                personalizeSettings.IsShowedNoEmailNotification = true;
            }

            personalizeSettings.EmailNotificationType = personalizeSettingViewModel.EmailNotificationType;
            _personalizeSettingRepository.Service().Save(personalizeSettings);
        }
    }
}
