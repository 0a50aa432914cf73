/*
 * Action name for global configuration update messages.
 */
namespace EPiServer.ContentCollaboration.SignalR
{
    public static class ConfigruationActions
    {
        public const string UPDATE = "globalConfiguration_update";
    }
}
