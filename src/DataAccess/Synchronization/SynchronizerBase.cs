/*
 * Shared flow for subscription synchronizers. CanProcess checks the subscription with IsValid,
 * remembers it in SavingSubscription, and runs the subclass registration once. Process then
 * resolves the workers for WorkerContext and runs them in ascending Order on one background task.
 * Calls must come in that order, because the context and the workers read the stored subscription,
 * which is instance state on a singleton.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using EPiServer.ServiceLocation;
namespace EPiServer.ContentCollaboration.DataAccess
{
    internal abstract class SynchronizerBase : ISubscriptionSynchronizer
    {
        protected abstract WorkerContextBase WorkerContext { get; }
        protected abstract bool IsValid (SubscribeMap savingSub);
        protected abstract bool IsIntialized { get; set; }
        protected abstract void DoInitialize ();
        protected SubscribeMap SavingSubscription { get; set; }
        /// <summary>
        /// Returns false without storing anything when IsValid rejects the subscription.
        /// </summary>
        public virtual bool CanProcess(SubscribeMap savingSub)
        {
            if (IsValid(savingSub)) {
                SavingSubscription = savingSub;
                Initialize();
                return true;
            } 
            return false;
        }
        /// <summary>
        /// Checks the flag, then sets it after DoInitialize. Two concurrent first calls could both
        /// register.
        /// </summary>
        void Initialize ()
        {
            if(IsIntialized) return;
            DoInitialize ();
            IsIntialized = true;
        }
        protected SynchronizeWokerRegistry Registry { get {return ServiceLocator.Current.GetInstance<SynchronizeWokerRegistry>();} }

        /// <summary>
        /// Workers run one after another. Wait blocks until each DoWork task ends before the next
        /// starts, so a later worker sees the entries the earlier one changed. A worker's exception
        /// surfaces from Wait and stops the rest.
        /// </summary>
        public virtual Task Process(IEnumerable<SubscribeMap> registeredSubList, Func<SubscribeMap, Guid> saveMethod)
        {
            return Task.Run(delegate {
                var works = Registry.Resolve(WorkerContext);
                foreach (var worker in works.OrderBy(w => w.Order))
                {
                    worker.DoWork(SavingSubscription, registeredSubList, saveMethod).Wait();
                }
            });
        }
    }
}
