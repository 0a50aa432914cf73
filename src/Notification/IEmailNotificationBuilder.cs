/*
 * Supplies the sender, a per-user subject and body for a feed item email, and whether the body is
 * HTML.
 */
using EPiServer.ContentCollaboration.DataAccess;

namespace EPiServer.ContentCollaboration.Notification
{
    public interface IEmailNotificationBuilder
    {
        string From { get;}
        string GetSubject(string userName, FeedData feedItem);
        string GetBody(string userName, FeedData feedItem);
        bool IsBodyHtml { get; }
    }
}
