/*
 * Client-facing copy of a feed item. Initialize copies its fields, parses the activity type text
 * into the ActivityTypes enum and prefers the live content name over the stored one. It then lets
 * each supplied IModelTransform that accepts the item write extra values into OthersInformation.
 * The parameterless constructor takes the transforms from the service locator, while the other
 * takes them as given.
 */
using System;
using System.Collections.Generic;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public class FeedDataViewModel : ViewModelBase<FeedData>
    {
        /// <summary>
        /// A null list makes Initialize skip the transform step.
        /// </summary>
        private IEnumerable<IModelTransform> _transformers;
        public FeedDataViewModel()
            : this(ServiceLocator.Current.GetAllInstances<IModelTransform>())
        {
        }

        public FeedDataViewModel(IEnumerable<IModelTransform> transformers)
        {
            _transformers = transformers;
        }

        public override void Initialize(FeedData feedItem)
        {
            this.Id = feedItem.Id;
            this.ParentFeedId = feedItem.ParentFeedId;
            this.FeedType = feedItem.FeedType;
            this.Message = feedItem.Message;
            this.CommentNumber = feedItem.CommentNumber;
            this.ActivityType = feedItem.ActivityType;
            // Null or empty text becomes None; any other value goes through Enum.Parse, which is
            // case-sensitive and throws for names not in ActivityTypes.
            this.ActivityTypeCode = string.IsNullOrEmpty(feedItem.ActivityType) ? ActivityTypes.None : (ActivityTypes)Enum.Parse(typeof(ActivityTypes), feedItem.ActivityType);
            this.ContentLink = feedItem.ContentLink;
            this.Language = feedItem.Language;
            var content = ContentLink.ToContent(this.Language);
            // The stored ContentName is the fallback when the content can't be loaded in the
            // item's language.
            this.ContentName = content != null ? content.Name : feedItem.ContentName;
            this.Users = feedItem.Users;
            this.UserGroups = feedItem.UserGroups;
            this.CreatedBy = feedItem.CreatedBy;
            this.CreatedDate = feedItem.CreatedDate;
            this.LastUpdateDate = feedItem.LastUpdateDate;
            // A new dictionary is created on each Initialize and must exist before the transforms
            // run, since they add entries to it.
            this.OthersInformation = new Dictionary<string, object>();

            if (_transformers != null)
            {
                foreach (var transform in _transformers)
                {
                    // Every accepting transform runs, in enumeration order, against the same
                    // model.
                    if (transform.CanTransform(feedItem))
                    {
                        transform.Transform(this, feedItem);
                    }
                }
            }
        }

        public Guid Id { get; set; }

        public Guid ParentFeedId { get; set; }

        public FeedTypes FeedType { get; set; }

        public string Message { get; set; }

        public int CommentNumber { get; set; }

        public string ActivityType { get; set; }

        public ActivityTypes ActivityTypeCode { get; set; }

        public ContentReference ContentLink { get; set; }

        public string ContentName { get; set; }

        public string Language { get; set; }

        public IEnumerable<string> Users { get; set; }

        public IEnumerable<string> UserGroups { get; set; }

        public string CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime LastUpdateDate { get; set; }

        /// <summary>
        /// Initialize does not set this; it stays null unless a caller assigns it.
        /// </summary>
        public ContentSubscriptionViewModel FromSubscribeMap { get; set; }

        /// <summary>
        /// Extra values written by transforms, e.g. the "ScheduleToPublishDate" entry.
        /// </summary>
        public Dictionary<string, object> OthersInformation { get; set; }
    }
}
