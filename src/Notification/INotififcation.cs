/*
 * Prioritized channel: CanNotify checks a user, Notify sends them a feed item.
 */
using EPiServer.ContentCollaboration.DataAccess;

namespace EPiServer.ContentCollaboration.Notification
{
    public interface INotififcation
    {
        int Priority { get; }
        bool CanNotify(string userName);
        void Notify(string userName, FeedData feedItem);
    }
}
