/*
 * Handles a subscription that only follows versions until publishing. It looks for active entries
 * that apply to the current language, either registered for all languages or in the same language.
 * If the first of them is an All or LanguageOnly subscription, all of those entries are
 * deactivated. Order 300.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.Data;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISynchronizeWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    [ServiceConfiguration(typeof(ActiveVersionWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    internal class ActiveVersionWorker : ISynchronizeWorker
    {
        public Task DoWork(SubscribeMap currentWork, IEnumerable<SubscribeMap> workQueue, Func<SubscribeMap, Guid> saveMethod)
        {
            return Task.Run(delegate {
                // Example: queue en (active, All) and sv (active, LanguageOnly), with current work
                // sv: both match. The first is All, so both are deactivated with UnregisterDate
                // set to the current RegisterDate. This worker never activates anything.
                var subCollection = workQueue.Where(w => w.IsActive && (w.SubscribeType == SubscribeTypes.All || w.Language.Equals(currentWork.Language)));
                
                var item = subCollection.FirstOrDefault();
                if (item != null)
                {
                    var subType = item.SubscribeType;
                    if (subType.Equals(SubscribeTypes.All) || subType.Equals(SubscribeTypes.LanguageOnly))
                    {
                        foreach(var subscribeMap in subCollection)
                        {
                            subscribeMap.IsActive = false;
                            subscribeMap.UnregisterDate = currentWork.RegisterDate;
                            saveMethod(subscribeMap);
                        }
                    }
                }

            });
        }
        public int Order { get { return 300; } }
    }
}
