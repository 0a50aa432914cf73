/*
 * Deactivates every subscription in the work queue when an all-languages subscription is saved as
 * inactive. Order 100.
 */
using System;
using System.Threading.Tasks;
using EPiServer.Data;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISynchronizeWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    [ServiceConfiguration(typeof(DeactiveAllLanguagesWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    internal class DeactiveAllLanguagesWorker : ISynchronizeWorker
    {
        public Task DoWork(SubscribeMap currentWork, IEnumerable<SubscribeMap> workQueue, Func<SubscribeMap, Guid> saveMethod)
        {
            return Task.Run(delegate {
                foreach (var subscribeMap in workQueue)
                {
                    subscribeMap.IsActive = false;
                    // Inactive workers take UnregisterDate from the current work, whereas the
                    // active workers use its RegisterDate.
                    subscribeMap.UnregisterDate = currentWork.UnregisterDate;
                    saveMethod(subscribeMap);
                }
            });
        }
        public int Order { get { return 100; } }
    }
}
