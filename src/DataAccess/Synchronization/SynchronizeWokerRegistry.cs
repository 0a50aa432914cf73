/*
 * Singleton map from a (ActiveState, HandleSubType) context to synchronization workers.
 * Synchronizers fill it through Register during initialization, and Resolve returns every worker
 * whose key matches the context passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Data;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Events.Clients; 
namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(SynchronizeWokerRegistry), Lifecycle = ServiceInstanceScope.Singleton)]
    internal class SynchronizeWokerRegistry
    {
        IEnumerable<KeyValuePair<WorkerContextBase, ISynchronizeWorker>> _registry;

        IEnumerable<KeyValuePair<WorkerContextBase, ISynchronizeWorker>> Registry {
            get
            {
                if (_registry == null)
                {
                   _registry = new List<KeyValuePair<WorkerContextBase, ISynchronizeWorker>>();
                }
                return _registry;
            }
            set
            {
                _registry = value;
            }
        }
        public void Register(bool activeState, SubscribeTypes handleSubType, ISynchronizeWorker worker)
        {
            // Each call chains a one-item list onto the existing sequence with Concat, without
            // checking for duplicates. The same context can therefore map to several workers, and
            // all of them are returned.
            Registry = Registry.Concat(new List<KeyValuePair<WorkerContextBase, ISynchronizeWorker>> { new KeyValuePair<WorkerContextBase, ISynchronizeWorker>(new WorkerContextBase{ActiveState = activeState, HandleSubType = handleSubType}, worker)});
        }
        public IEnumerable<ISynchronizeWorker> Resolve (WorkerContextBase workerContext)
        {
            // Keys are matched with WorkerContextBase.Equals, so a worker is found only when that
            // comparison treats the passed context as equal to the registered one. The result is
            // lazy.
            return Registry.Where(d=>d.Key.Equals(workerContext)).Select(d=>d.Value);
        }
    }
}
