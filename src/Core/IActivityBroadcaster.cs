/*
 * Contract for broadcasting content events as activities, with setup and teardown against an event
 * source.
 */
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.Core
{
    public interface IActivityBroadcaster
    {
        void BroadcastEvent(ContentEventArgs args, string activityType);
        void Initialize(IContentEvents contentEvents);
        void Uninitialize(IContentEvents contentEvents);
    }
}
