/*
 * Narrows fetched feed items in memory to those written by the users named in the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.DataAccess.Filtering
{
    [ServiceConfiguration(typeof(IQueryableFiltering))]
    public class UserFiltering : IQueryableFiltering
    {
        public int Priority { get { return 100; } }
        public bool CanFilter(FilteringContext context)
        {
            return context.Users != null && context.Users.Count() > 0;
        }
        public IEnumerable<FeedData> Filter(FilteringContext context, IEnumerable<FeedData> items)
        {
            // Keeps only Activity and Status items whose CreatedBy is in the list, so comments are
            // always dropped when this filter applies. Contains uses default string equality,
            // which is case-sensitive.
            return items.Where(f=>(f.FeedType.Equals(FeedTypes.Activity) || f.FeedType.Equals(FeedTypes.Status)) && context.Users.Contains(f.CreatedBy));
        }
        
    }
}
