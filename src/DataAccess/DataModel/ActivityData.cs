/*
 * Builds the activity feed entries recorded for content events. ActivityDataFactory hands an event
 * and an activity type to the first registered creator that accepts them, and otherwise to
 * CommonActivityData. Every variant first runs the ActivityDataBase constructor, which stamps the
 * id, feed placement, creator and timestamps. It then calls InitializeOtherProperties to fill in
 * the content link, name and language. The delete and revert variants then overwrite the name and
 * language with values carried in the event's Items.
 */
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Globalization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ActivityDataFactory), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ActivityDataFactory
    {
        /// <summary>
        /// Resolved from the service locator once, when the type is initialized, not on each call.
        /// </summary>
        private static readonly IEnumerable<IActivityDataCreator> _creator = ServiceLocator.Current.GetAllInstances<IActivityDataCreator>();
        public virtual ActivityDataBase CreateInstance(ContentEventArgs arg, string activityType)
        {
            // Only the first accepting creator is used, so when several accept, the rest are never
            // asked.
            var customized = _creator.FirstOrDefault(c => c.Accepted(arg, activityType));
            if (customized != null)
            {
                return customized.CreateInstance(arg, activityType);
            }
            else
            {
               return new CommonActivityData(arg, activityType);
            }
        }
    }

    [Serializable]
    public class ActivityDataBase : FeedData
    {
        public ActivityDataBase() { }
        public ActivityDataBase(ContentEventArgs arg, string activityType)
        {
            this.Id = Guid.NewGuid();
            this.ParentFeedId = FeedData.VirtualRoot;
            this.FeedType = FeedTypes.Activity;
            this.ActivityType = activityType;
            // CreatedDate uses the server's local time, and LastUpdateDate starts out equal to it.
            this.CreatedDate = DateTime.Now;
            // The creator is the name of the principal current on the calling thread.
            var username = PrincipalInfo.CurrentPrincipal.Identity.Name;
            this.CreatedBy = username;
            this.LastUpdateDate = this.CreatedDate;
        }

        /// <summary>
        /// A non-null content wins over the passed link, so the stored link is that of the loaded
        /// version. With null content, the name falls back to the localized "version not found"
        /// text and the language to the preferred culture.
        /// </summary>
        protected void InitializeOtherProperties(ContentReference contentLink, IContent content)
        {
            this.ContentLink = contentLink;
            if (content != null)
            {
                this.ContentLink = content.ContentLink;
            }
            var localizable = content as ILocalizable;
            this.ContentName = content != null ? content.Name : LocalizationService.Current.GetString("/episerver/components/contentcollaboration/contentversions/versionstatus/versionnotfound");
            this.Language = (localizable != null) ? localizable.Language.Name : ContentLanguage.PreferredCulture.Name;
        }
    }

    [Serializable]
    public class CommonActivityData : ActivityDataBase
    {
        public CommonActivityData() { }

        public CommonActivityData(ContentEventArgs arg, string activityType) : base(arg, activityType)
        {
            // The attached content's link is preferred over the event's own link.
            var contentLink = (arg.Content != null) ? arg.Content.ContentLink : arg.ContentLink;
            var content = contentLink.ToContent();
            InitializeOtherProperties(contentLink, content);
        }
    }

    [Serializable]
    public class DeleteContentVersionActivityData : ActivityDataBase
    {
        public DeleteContentVersionActivityData(ContentEventArgs arg, string activityType) : base(arg, activityType)
        {
            var contentLink = (arg.Content != null) ? arg.Content.ContentLink : arg.ContentLink;
            // Items must hold both ContentLanguage and ContentName entries, since ToString is
            // called on them directly.
            var language = arg.Items["ContentLanguage"].ToString();

            // With null content no repository load happens here, and the fallback name and
            // language it sets are replaced by the next two lines.
            InitializeOtherProperties(contentLink, null);
            this.ContentName = arg.Items["ContentName"].ToString();
            this.Language = language;
        }
    }

    [Serializable]
    public class RevertToPublishedActivityData : ActivityDataBase
    {
        public RevertToPublishedActivityData(ContentEventArgs arg, string activityType) : base(arg, activityType)
        {
            var contentLink = (arg.Content != null) ? arg.Content.ContentLink : arg.ContentLink;
            var language = arg.Items["ContentLanguage"].ToString();
            // The published version is looked up in the event's language and supplies the link,
            // while the name and language still come from Items.
            var content = contentLink.ToPublishedContent(language);

            InitializeOtherProperties(contentLink, content);
            this.ContentName = arg.Items["ContentName"].ToString();
            this.Language = language;
        }
    }
}
