/*
 * Handles activating a language-only subscription. If the first active entry in the queue was
 * registered for all languages, every entry in another language is deactivated, using the new
 * RegisterDate as its UnregisterDate. The entries in the current language are then activated and
 * take the new type and date. Order 200.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.Data;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISynchronizeWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    [ServiceConfiguration(typeof(ActiveLanguageWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    internal class ActiveLanguageWorker : ISynchronizeWorker
    {
        public Task DoWork(SubscribeMap currentWork, IEnumerable<SubscribeMap> workQueue, Func<SubscribeMap, Guid> saveMethod)
        {
            return Task.Run(delegate
            {
                // Only the first active entry decides. Example: queue en (active, All) and sv,
                // with current work sv LanguageOnly: en is deactivated, then sv becomes active as
                // LanguageOnly.
                var activeItem = workQueue.FirstOrDefault(w => w.IsActive);
                if (activeItem != null) {
                    var subType = activeItem.SubscribeType;
                    if (subType.Equals(SubscribeTypes.All)) {
                        var workItem = workQueue.Where(w => !w.Language.Equals(currentWork.Language));
                        foreach (var subscribeMap in workItem)
                        {
                            subscribeMap.IsActive = false;
                            subscribeMap.UnregisterDate = currentWork.RegisterDate;
                            saveMethod(subscribeMap);
                        }

                    }
                }
                // This step runs whether or not the deactivation above happened.
                var items = workQueue.Where(w => w.Language.Equals(currentWork.Language));
                
                foreach (var subscribeMap in items)
                {
                    subscribeMap.IsActive = true;
                    subscribeMap.RegisterDate = currentWork.RegisterDate;
                    subscribeMap.SubscribeType = currentWork.SubscribeType;
                    saveMethod(subscribeMap);
                }
            });
        }
        public int Order { get { return 200; } }
    }
}
