/*
 * Deactivates only the queue entries in the same language as the subscription being saved as
 * inactive. Order 100.
 */
using System;
using System.Threading.Tasks;
using EPiServer.Data;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System.Linq;
using System.Collections.Generic;
namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISynchronizeWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    [ServiceConfiguration(typeof(DeactiveLanguageWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    internal class DeactiveLanguageWorker : ISynchronizeWorker
    {
        public Task DoWork(SubscribeMap currentWork, IEnumerable<SubscribeMap> workQueue, Func<SubscribeMap, Guid> saveMethod)
        {
            return Task.Run(delegate {
                // Entries in other languages are left unchanged.
                foreach (var subscribeMap in workQueue.Where(s => s.Language.Equals(currentWork.Language)))
                {
                    subscribeMap.IsActive = false;
                    subscribeMap.UnregisterDate = currentWork.UnregisterDate;
                    saveMethod(subscribeMap);
                }
            });
        }
        public int Order { get { return 100; } }
    }
}
