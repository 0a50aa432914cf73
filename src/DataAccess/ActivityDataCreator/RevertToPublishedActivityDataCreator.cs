/*
 * Accepts RevertToPublished events only when the affected content has a published version, then
 * wraps them in RevertToPublishedActivityData.
 */
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(IActivityDataCreator))]
    public class RevertToPublishedActivityDataCreator : IActivityDataCreator
    {
        public bool Accepted(ContentEventArgs arg, string activityType)
        {
            if (activityType.Equals(ActivityTypes.RevertToPublished.ToString()))
            {
                // Prefers the link on the loaded content and falls back to the event's own link
                // when no content object is attached.
                var contentLink = (arg.Content != null) ? arg.Content.ContentLink : arg.ContentLink;
                var content = contentLink.ToPublishedContent();
                // A null published version rejects the event, so a revert on never-published
                // content is not accepted here.
                return content != null;
            }
            return false;
        }

        public ActivityDataBase CreateInstance(ContentEventArgs arg, string activityType)
        {
            return new RevertToPublishedActivityData(arg, activityType);
        }
    }
}
