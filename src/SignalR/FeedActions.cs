/*
 * Action names passed with feed items to the feed echo service.
 */
namespace EPiServer.ContentCollaboration.SignalR
{
    public static class FeedActions
    {
        public const string CREATE = "create";
        public const string UPDATE = "update";
        public const string DELETE = "delete";
    }
}
