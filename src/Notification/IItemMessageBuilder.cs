/*
 * Builds per-user message text for feed items it reports it can handle.
 */
using EPiServer.ContentCollaboration.DataAccess;

namespace EPiServer.ContentCollaboration.Notification
{
    public interface IItemMessageBuilder
    {
        bool CanHandle(FeedData feedItem);
        string BuildMessage(string userName, FeedData feedItem);
    }
}
