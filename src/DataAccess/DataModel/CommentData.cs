/*
 * Builds a comment feed entry attached to a parent feed item, stamping it with a new id, the
 * current user, the local time and the name and language of the commented content.
 */
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Globalization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [Serializable]
    public class CommentData : FeedData
    {
        public CommentData() { }
        public CommentData(Guid parentFeedId, string commentMessage, ContentReference contentLink)
        {
            // The content is loaded before any field is set, so an invalid link fails construction
            // before the entry is filled.
            var content = ServiceLocator.Current.GetInstance<IContentRepository>().Get<IContent>(contentLink, LanguageSelector.AutoDetect());
            var localizable = content as ILocalizable;

            this.Id = Guid.NewGuid();
            this.ParentFeedId = parentFeedId;
            this.FeedType = FeedTypes.Comment;
            this.Message = commentMessage;
            // DateTime.Now is server local time, not UTC.
            this.CreatedDate = DateTime.Now;
            var username = PrincipalInfo.CurrentPrincipal.Identity.Name;
            this.CreatedBy = username;
            // LastUpdateDate starts equal to CreatedDate, so a new comment has no separate edit
            // time.
            this.LastUpdateDate = this.CreatedDate;
            this.ContentLink = contentLink;
            this.ContentName = content.Name;
            // Content that is not ILocalizable takes the preferred culture's name instead of a
            // content language.
            this.Language = (localizable != null) ? localizable.Language.Name : ContentLanguage.PreferredCulture.Name;
        }
    }
}
