/*
 * Produces localized notification text for status feed items, addressing the recipient as "you"
 * when they created the item themselves.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using System;

namespace EPiServer.ContentCollaboration.Notification
{
    [ServiceConfiguration(ServiceType = typeof(IItemMessageBuilder))]
    public class StatusMessageBuilder : IItemMessageBuilder
    {
        private Injected<ServiceAccessor<LocalizationService>> _localizationService;

        public bool CanHandle(FeedData feedItem)
        {
            // Only Status items match; any other feed type is declined here.
            return (feedItem.FeedType == FeedTypes.Status);
        }

        public string BuildMessage(string userName, FeedData feedItem)
        {
            // The comparison ignores case, so "ADMIN" and "admin" count as the same user; a null
            // CreatedBy throws.
            string subject = feedItem.CreatedBy.Equals(userName, StringComparison.InvariantCultureIgnoreCase)
                ? _localizationService.Service().GetString("/episerver/components/contentcollaboration/notification/you")
                : feedItem.CreatedBy;

            // The discuss resource is a format string whose {0} receives the subject and {1} the
            // status message.
            return string.Format(_localizationService.Service().GetString("/episerver/components/contentcollaboration/notification/discuss"), subject, feedItem.Message);
        }
    }
}
