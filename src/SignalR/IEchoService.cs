/*
 * Broadcasts data to clients under an action name, optionally raising a remote event.
 */
namespace EPiServer.ContentCollaboration.SignalR
{
    public interface IEchoService
    {
        bool CanHandle(object data);
        void BroadcastToClients(string action, object data);
        void BroadcastToClients(string action, object data, bool raiseRemoteEvent);
    }
}
