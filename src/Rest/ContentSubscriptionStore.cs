/*
 * Answers REST queries about the current user's subscription and notifications for a content item,
 * picking the operation from a query string that defaults to "getsubscription". The subscription
 * query returns the user's active subscription in the content's language, or null. The
 * notification query pages the user's notifications, loads each one's feed item, and attaches the
 * matching subscription state. That state comes from GetSubscribeMapBelongToTheNotification, which
 * builds an inactive default view model when the user has no active subscription. Repositories are
 * resolved per call through injected service accessors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Globalization;
using EPiServer.DataAbstraction;

namespace EPiServer.ContentCollaboration.Rest
{
    [RestStore("contentsubscription")]
    public class ContentSubscriptionStore : RestControllerBase
    {
        /// <summary>
        /// Service is the accessor delegate, so each Service() call asks the container for an
        /// instance at that moment.
        /// </summary>
        private Injected<ServiceAccessor<ISubscribeRepository>> _subscribeRepository;
        private Injected<ServiceAccessor<INotificationRepository>> _notificationRepository;
        private Injected<ServiceAccessor<IFeedDataRepository>> _feedDataRepository;
        
        [HttpGet]
        public RestResult Get(string query, ContentReference contentLink, IEnumerable<SortColumn> sortColumns, ItemRange range)
        {
            // A null or empty query falls back to the subscription lookup.
            string eventName = String.IsNullOrEmpty(query) ? "getsubscription" : query;
            return GetResultsByQuery(eventName, contentLink, sortColumns, range);
        }

        private RestResult GetResultsByQuery(string query, ContentReference contentLink, IEnumerable<SortColumn> sortColumns, ItemRange range)
        {
            RestResult returnResult = null;
            // Lower-casing makes the query match case-insensitively; any other value matches no
            // case and the method returns null rather than a RestResult.
            var lowerEventName = query.ToLower();
            switch (lowerEventName)
            {
                case "refreshsubscription":
                    // A throwaway Notification carrying only the content link reuses the
                    // notification-based lookup, which also supplies the inactive default when the
                    // user has no active subscription.
                    returnResult = Rest(GetSubscribeMapBelongToTheNotification(new DataAccess.Notification(){ContentLink = contentLink}));
                    break;
                case "getsubscription":
                    IContent content = contentLink.ToContent();
                    ILocalizable localizable = content as ILocalizable;
                    // Content that is missing or not localizable gets a null result here, unlike
                    // the refresh path, which falls back to the preferred culture.
                    if (content == null || localizable == null)
                    {
                        returnResult = Rest(null);
                        break;
                    }

                    returnResult = Rest(GetSubscriptionForTheContent(content.ContentLink, localizable.Language.Name));
                    break;
                case "getnotificationitems":
                    returnResult = GetNotificationItems(contentLink, range);
                    break;
            }

            return returnResult;
        }

        private ContentSubscriptionViewModel GetSubscriptionForTheContent(ContentReference contentLink, string language)
        {
            // The first active subscription of the current user for this content and language;
            // null when there is none.
            var subscribeMap = _subscribeRepository.Service().GetRegisteredSubList(PrincipalInfo.Current.Name, contentLink, language)
                                             .FirstOrDefault(s => s.IsActive);
            if (subscribeMap != null)
            {
                return subscribeMap.ToViewModel<ContentSubscriptionViewModel, SubscribeMap>();
            }

            return null;
        }

        private RestResult GetNotificationItems(ContentReference contentLink, ItemRange range)
        {
            // Paging is applied to notifications before their feed items are loaded, so a page can
            // hold fewer entries than the range when a feed item is missing and is skipped below.
            var notifications = _notificationRepository.Service().GetNofiticationsList(PrincipalInfo.Current.Name, contentLink).ToPagedList(range);
            var feedDatas = new List<FeedDataViewModel>();
            foreach (var notification in notifications)
            {
                var feed = _feedDataRepository.Service().Get(notification.FeedId);
                if (feed != null)
                {
                    // Each feed item is returned together with the user's subscription state for
                    // that notification's content.
                    var feedViewModel = feed.ToViewModel<FeedDataViewModel, FeedData>();
                    feedViewModel.FromSubscribeMap = GetSubscribeMapBelongToTheNotification(notification);
                    feedDatas.Add(feedViewModel);
                }
            }

            var result = new RestResult
            {
                Data = feedDatas,
                Range = range
            };
            return result; 
        }
        
        private ContentSubscriptionViewModel GetSubscribeMapBelongToTheNotification(DataAccess.Notification notification)
        {
            var contentLink = notification.ContentLink;
            IContent content = contentLink.ToContent();
            if (content == null)
            {
                return null;
            }

            ILocalizable localizable = content as ILocalizable;
            // Non-localizable content uses the preferred content culture as its language.
            string language = localizable != null ? localizable.Language.Name : ContentLanguage.PreferredCulture.Name;

            SubscribeMap subMapBelongToTheNotification = null;
            IEnumerable<SubscribeMap> subscribeMaps = _subscribeRepository.Service().GetRegisteredSubList(PrincipalInfo.Current.Name, contentLink, language);
            // Takes the first active subscription, if any exists.
            if (subscribeMaps.Any(s => s.IsActive))
            {
                subMapBelongToTheNotification = subscribeMaps.First(s => s.IsActive);
            }

            if (subMapBelongToTheNotification == null)
            {
                // Default state shown when nothing is active: not active, in the resolved
                // language, with type All for published content and VersionUntilPublished
                // otherwise, the same default SubscribeChannel in the hub uses when the client
                // sends no type.
                return new ContentSubscriptionViewModel()
                    {
                        ContentLink = contentLink,
                        IsActive = false,
                        LanguageName = language,
                        LanguageDisplayName = ServiceLocator.Current.GetInstance<LanguageBranchRepository>().Load(language).Culture.DisplayName,
                        SubscribeType = content.IsPublished() ? SubscribeTypes.All.ToString() : SubscribeTypes.VersionUntilPublished.ToString()
                    };
            }

            return subMapBelongToTheNotification.ToViewModel<ContentSubscriptionViewModel, SubscribeMap>();
        }
    }
}
