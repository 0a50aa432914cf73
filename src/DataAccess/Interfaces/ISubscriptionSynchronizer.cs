/*
 * Internal contracts for syncing a subscription being saved with the registered list. A
 * synchronizer checks CanProcess, then processes the list with a save callback. Workers, ordered
 * by Order, handle one subscription against the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EPiServer.ContentCollaboration.DataAccess
{
    internal interface ISubscriptionSynchronizer
    {
        bool CanProcess(SubscribeMap savingSub);
        Task Process(IEnumerable<SubscribeMap> registeredSubList, Func<SubscribeMap, Guid> saveMethod);
    }

    internal interface ISynchronizeWorker
    {
        int Order { get;}
        Task DoWork(SubscribeMap currentWork, IEnumerable<SubscribeMap> workQueue, Func<SubscribeMap, Guid> saveMethod);
    }
}
