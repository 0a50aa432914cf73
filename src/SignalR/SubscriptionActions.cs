/*
 * Action name used when broadcasting subscription changes to clients.
 */
namespace EPiServer.ContentCollaboration.SignalR
{
    public static class SubscriptionActions
    {
        public const string UPDATE = "subscription_update";
    }
}
