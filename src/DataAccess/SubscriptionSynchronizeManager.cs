/*
 * Picks out, from all ISubscriptionSynchronizer services registered in the service locator, those
 * whose CanProcess accepts the subscription being saved.
 */
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(SubscriptionSynchronizeManager), Lifecycle = ServiceInstanceScope.Singleton)]
    internal class SubscriptionSynchronizeManager
    {
        public IEnumerable<ISubscriptionSynchronizer> GetSynchronizers(SubscribeMap savingSub)
        {
            // The query is lazy, so CanProcess runs only when the caller enumerates the result.
            return ServiceLocator.Current.GetAllInstances<ISubscriptionSynchronizer>().Where(s => s.CanProcess(savingSub));
        }
    }
}
