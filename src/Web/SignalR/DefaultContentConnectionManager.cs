/*
 * Registers the inherited connection manager as the single shared IContentConnectionManager, with
 * no behavior of its own.
 */
using EPiServer.ServiceLocation;
using System.Collections.Concurrent;

namespace EPiServer.ContentCollaboration.SignalR
{
    [ServiceConfiguration(typeof(IContentConnectionManager), Lifecycle = ServiceInstanceScope.Singleton)]
    public class DefaultContentConnectionManager : ContentConnectionManagerBase
    {

    }
}
