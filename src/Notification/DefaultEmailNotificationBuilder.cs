/*
 * Supplies the sender, subject and HTML body for a notification email about one content item.
 * GetBody loads the content and builds an encoded link to its edit URL, made absolute against the
 * configured site URL when relative. It then lists up to three of the newest feed items for that
 * content, each rendered by the first registered IItemMessageBuilder whose CanHandle accepts it.
 * The sender is read from configuration, and the subject is one localized string whatever the user
 * or item.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using EPiServer.ContentCollaboration.Configuration;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.DataAccess.Filtering;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Notification
{
    [ServiceConfiguration(ServiceType = typeof(IEmailNotificationBuilder))]
    public class DefaultEmailNotificationBuilder : IEmailNotificationBuilder
    {
        private Injected<ServiceAccessor<LocalizationService>> _localizationService;
        private Injected<ServiceAccessor<IContentRepository>> _contentRepository;
        private Injected<ServiceAccessor<IFeedDataRepository>> _feedDataRepository;
        /// <summary>
        /// Cap on how many recent feed items the body lists.
        /// </summary>
        private const int NumberOfItemsDisplayInEmail = 3;

        public string From
        {
            get
            {
                return ContentCollaborationSection.Instance.EmailNotification.FromAddress;
            }
        }

        public string GetSubject(string userName, FeedData feedItem)
        {
            return _localizationService.Service().GetString("/episerver/components/contentcollaboration/notification/emailsubject");
        }

        public bool IsBodyHtml
        {
            get
            {
                return true;
            }
        }

        public string GetBody(string userName, FeedData feedItem)
        {
            IContent page = _contentRepository.Service().Get<IContent>(feedItem.ContentLink);
            // Both the URL and the content name are HTML-encoded so quotes or angle brackets in
            // them can't break the anchor markup.
            string contentLink = string.Format("<a href=\"{0}\">{1}</a>", WebUtility.HtmlEncode(GetEditUrl(feedItem.ContentLink)), WebUtility.HtmlEncode(page.Name));
            var filteringContext = new FilteringContext { ContentLink = feedItem.ContentLink };
            // Feed items under the virtual root filtered to this content, newest first by
            // CreatedDate and cut to three; the query is deferred, so Count() and the foreach
            // below each enumerate it.
            var feeds = _feedDataRepository.Service().GetChildren(FeedData.VirtualRoot, filteringContext).OrderByDescending(f => f.CreatedDate).Take(NumberOfItemsDisplayInEmail);

            StringBuilder stringBuilder = new StringBuilder();
            // The localized body text is a format string whose {0} receives the anchor built
            // above.
            stringBuilder.AppendFormat(_localizationService.Service().GetString("/episerver/components/contentcollaboration/notification/emailbody"), contentLink);

            // The "latest discussions" header and list appear only when at least one feed item
            // exists.
            if (feeds.Count() > 0)
            {
                stringBuilder.Append("<br />");
                stringBuilder.Append(_localizationService.Service().GetString("/episerver/components/contentcollaboration/notification/latestdiscussions"));
                foreach (var item in feeds)
                {
                    stringBuilder.Append("<br />");
                    // All registered item builders are asked in the order the container returns
                    // them, and the first whose CanHandle accepts the item renders it.
                    var messageBuilder = ServiceLocator.Current.GetAllInstances<IItemMessageBuilder>().Where(b => b.CanHandle(item)).FirstOrDefault();
                    stringBuilder.Append(messageBuilder.BuildMessage(userName, item));
                }
            }

            return stringBuilder.ToString();
        }

        private string GetEditUrl(ContentReference contentLink)
        {
            string editUrl = PageEditing.GetEditUrl(contentLink);
            // An empty edit URL yields an empty href rather than a site-relative link.
            if (string.IsNullOrEmpty(editUrl))
            {
                return string.Empty;
            }

            // RelativeOrAbsolute accepts both forms so the absolute check below can choose the
            // branch.
            var uri = new Uri(editUrl, UriKind.RelativeOrAbsolute);
            if (uri.IsAbsoluteUri)
            {
                return uri.ToString();
            }
            else
            {
                // A relative edit URL is combined with the configured SiteUrl so the link works
                // when opened from a mail client.
                return UriSupport.Combine(new Uri(ContentCollaborationSection.Instance.EmailNotification.SiteUrl, UriKind.Absolute), uri).ToString();
            }
        }
    }
}
