/*
 * Base for cleaners run after a broadcast. CanWork asks the subclass's IsValid and, on success,
 * stores the feed item and event so a later Clean can read them. The default Priority is 100.
 */
using System.Threading.Tasks;
using EPiServer.ContentCollaboration.DataAccess;

namespace EPiServer.ContentCollaboration.Core
{
    internal abstract class ActivityCleanerBase : IActivityCleaner
    {
        public abstract Task Clean();
        public virtual int Priority { get { return 100; } }
        protected FeedData ActivityFeedItem { get; set; }
        protected ContentEventArgs ContentEventData { get; set; }
        protected abstract bool IsValid(FeedData activityFeedItem, ContentEventArgs contentEventArgs);
        public bool CanWork(FeedData activityFeedItem, ContentEventArgs contentEventArgs)
        {
            if (this.IsValid(activityFeedItem, contentEventArgs))
            {
                // State is per instance, so Clean acts on the last accepted pair.
                ActivityFeedItem = activityFeedItem;
                ContentEventData = contentEventArgs;
                return true;
            }
            return false;
        }
    }
}
