/*
 * Email preference: never, always, or only when offline.
 */
namespace EPiServer.ContentCollaboration.DataAccess
{
    public enum EmailNotificationTypes
    {
        Never = 0,
        Always = 1,
        WhenOffline = 2
    }
}
