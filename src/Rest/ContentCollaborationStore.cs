/*
 * Serves feed items (statuses and comments) through a REST store, either one item by id or the
 * children of a parent feed, and hides anything on content the caller cannot read. Get checks read
 * access on the requested content and on the single item, and hands child listing to GetChildren,
 * which filters, counts, may cap, sorts and pages the list. HasAccess is shared by both paths and
 * treats a null or empty content reference as readable.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.DataAccess.Filtering;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Shell.Services.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace EPiServer.ContentCollaboration.Rest
{
    [RestStore("contentcollaboration")]
    public class ContentCollaborationStore : RestControllerBase
    {
        private IFeedDataRepository _feedDataRepository;
        private ISubscribeRepository _subscribeRepository;
        private INotificationRepository _notificationRepository;
        /// <summary>
        /// Cap on how many child items are reported when isShowAll is false and the parent is not
        /// the virtual root.
        /// </summary>
        private const int MaxCommentItemsCount = 3;

        public ContentCollaborationStore(IFeedDataRepository feedDataRepository,
                ISubscribeRepository subcribeRepository,
                INotificationRepository notificationRepository)
        {
            _feedDataRepository = feedDataRepository;
            _subscribeRepository = subcribeRepository;
            _notificationRepository = notificationRepository;
        }

        [HttpGet]
        public RestResult Get(Guid? id, Guid? parentFeedId, ContentReference contentLink, bool? isShowAll, IEnumerable<string> users, IEnumerable<SortColumn> sortColumns, ItemRange range)
        {
            // Denied content yields an empty result that still carries the requested range.
            if (!HasAccess(contentLink)) return Rest(null, range);

            FeedData feedItem = id.HasValue ? _feedDataRepository.Get(id.Value) : null;
            if (feedItem != null && !HasAccess(feedItem.ContentLink)) return Rest(null, range);
            // When an id is given, only that item is returned and parentFeedId is ignored.
            if (id.HasValue) return Rest(feedItem.ToViewModel<FeedDataViewModel, FeedData>());
            // Children are listed only when no id was supplied.
            if (parentFeedId.HasValue) return GetChildren(parentFeedId, contentLink, users, sortColumns, range, isShowAll);

            // Neither id nor parentFeedId given: empty result.
            return Rest(null, range);
        }

        private RestResult GetChildren(Guid? parentFeedId, ContentReference contentLink, IEnumerable<string> users, IEnumerable<SortColumn> sortColumns, ItemRange range, bool? isShowAll)
        {
            var context = new FilteringContext
            {
                ContentLink = contentLink,
                Users = users
            };

            // Each child is checked against its own content link, so children on unreadable
            // content are dropped before counting.
            IEnumerable<FeedData> feedDatas = _feedDataRepository.GetChildren(parentFeedId.Value, context).Where(f => HasAccess(f.ContentLink));

            // by default when the rest call skip or take properties, total will not set. So set total count here manual.
            int totalCount = feedDatas.Count();
            // Capping applies only when isShowAll is explicitly false; null means no cap. Example:
            // 5 readable children give Total = End = 3, and 2 children give 2.
            if (parentFeedId.HasValue && parentFeedId.Value != FeedData.VirtualRoot && isShowAll.HasValue && !isShowAll.Value)
            {
                range.Total = range.End = totalCount <= MaxCommentItemsCount ? totalCount : MaxCommentItemsCount;
            }

            // Sorting by the requested columns happens before paging, so each page follows the
            // overall sort order.
            feedDatas = feedDatas.AsQueryable().OrderBy(sortColumns);
            feedDatas = feedDatas.ToPagedList(range);

            var result = new RestResult
            {
                Data = feedDatas.Select(f => f.ToViewModel<FeedDataViewModel, FeedData>()),
                Range = range
            };
            return result;
        }

        private bool HasAccess(ContentReference contentLink)
        {
            // An empty reference means no content restriction, so callers that pass no contentLink
            // are not denied.
            if (ContentReference.IsNullOrEmpty(contentLink)) return true;
            IContent content = contentLink.ToContent();
            // Read access holds only when the Read bit is set in the returned access level;
            // missing content counts as no access.
            return content != null && (content.QueryAccess() & AccessLevel.Read) == AccessLevel.Read;
        }
    }
}
