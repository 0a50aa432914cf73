/*
 * Plain data holder for a feed post: message, target content and language, recipient users and
 * groups, and a previous content link. It has no logic; the nullable enum properties let a post
 * leave the subscribe type and activity type unset.
 */
using System;
using System.Collections.Generic;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public class PostDataViewModel
    {
        public Guid Id { get; set; }

        public Guid ParentFeedId { get; set; }

        public IEnumerable<string> Users { get; set; }

        public IEnumerable<string> UserGroups { get; set; }

        public string Message { get; set; }

        public ContentReference ContentLink { get; set; }

        public string ContentName { get; set; }

        public string ContentLanguage { get; set; }

        public bool DeleteLanguageBranch { get; set; }

        public SubscribeTypes? SubscribeType { get; set; }

        public ActivityTypes? ActivityType { get; set; }

        public ContentReference PreviousContentLink { get; set; }
    }
}
