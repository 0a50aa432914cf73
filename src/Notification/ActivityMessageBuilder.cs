/*
 * Turns an activity feed item into a one-line HTML fragment saying who acted and what happened.
 * CanHandle accepts only activity items. BuildMessage bolds the creator's name, using the
 * localized "you" when the creator is the recipient, and appends text from
 * GetActivityLocalizationString. That text is an optional leading action word chosen through the
 * resource map, followed by a per-activity localized template filled with the content's publish
 * start date.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Notification
{
    [ServiceConfiguration(ServiceType = typeof(IItemMessageBuilder))]
    public class ActivityMessageBuilder : IItemMessageBuilder
    {
        private Injected<ServiceAccessor<LocalizationService>> _localizationService;
        /// <summary>
        /// Maps each activity type name to a resource key suffix for the leading action word; an
        /// empty value means no word is added. A type missing from the map makes the indexer return
        /// null, which is also treated as no word. Example: "Saved" gives key
        /// "/episerver/components/contentcollaboration/set", while "Published" gives an empty
        /// action word.
        /// </summary>
        private NameValueCollection _activityTypeResourceMap = new NameValueCollection()
        {
            {"None", "set"},
            {"Created", "set"},
            {"Saved", "set"},
            {"Rejected", ""},
            {"Moved", "set"},
            {"Published", ""},
            {"Deleted", "set"},
            {"CheckedIn", "set"},
            {"DeleteContentVersion", "set"},
            {"ScheduleToPublish", ""},
            {"NewDraft", ""},
            {"NewDraftFromHere", ""},
            {"Expired", "set"},
            {"PrimaryDraft", "set"},
            {"RemovedScheduleToPublish", ""},
            {"RevertToPublished", ""},
            {"RemovedExpired", "set"},
            {"SetAnotherPrimaryDraft", "set"}
        };

        public bool CanHandle(FeedData feedItem)
        {
            return feedItem.FeedType == FeedTypes.Activity;
        }

        public string BuildMessage(string userName, FeedData feedItem)
        {
            var stringBuilder = new StringBuilder();
            // The match against the recipient ignores case, so "Admin" and "admin" both produce
            // the localized "you" instead of the name.
            string createUserName = feedItem.CreatedBy.Equals(userName, StringComparison.InvariantCultureIgnoreCase) ? _localizationService.Service().GetString("/episerver/components/contentcollaboration/notification/you") : feedItem.CreatedBy;
            // Only the user name is HTML-encoded; the activity text is appended as it comes from
            // localization.
            stringBuilder.AppendFormat("<b>{0}</b> {1}", WebUtility.HtmlEncode(createUserName), GetActivityLocalizationString(feedItem));

            return stringBuilder.ToString();
        }

        private string GetActivityLocalizationString(FeedData feedItem)
        {
            string actionName = string.IsNullOrEmpty(_activityTypeResourceMap[feedItem.ActivityType]) ? string.Empty : _localizationService.Service().GetString(string.Format("/episerver/components/contentcollaboration/{0}", _activityTypeResourceMap[feedItem.ActivityType]));
            // The lowercased activity type forms the template key, e.g. "CheckedIn" becomes
            // ".../activitytypes/checkedin".
            string localizationName = string.Format("/episerver/components/contentcollaboration/activitytypes/{0}", feedItem.ActivityType.ToLower());

            var versionableContent = feedItem.ContentLink.ToContent() as IVersionable;
            // The localized template is used as a format string whose {0} receives the friendly
            // StartPublish date; when the content can't be loaded or is not IVersionable, null is
            // passed to ToFriendlyDateTimeString instead.
            string timeToActionContent = string.Format(_localizationService.Service().GetString(localizationName), (versionableContent != null ? versionableContent.StartPublish : null).ToFriendlyDateTimeString());

            return string.Format("{0} {1}", actionName, timeToActionContent);
        }
    }
}
