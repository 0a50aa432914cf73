/*
 * Synchronizer for subscriptions being saved as inactive. It mirrors ActiveSynchronizer with
 * ActiveState false and registers workers only for All and LanguageOnly. For any other type,
 * Resolve finds no worker and Process does nothing.
 */
using System.Linq;
using EPiServer.Data;
using EPiServer.ServiceLocation;
using EPiServer.Events;
using EPiServer.Events.Clients;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISubscriptionSynchronizer), Lifecycle = ServiceInstanceScope.Singleton)]
    internal class DeactiveSynchronizer : SynchronizerBase
    {
        WorkerContextBase _workerContext;
        /// <summary>
        /// Called once; it shares the singleton registry with ActiveSynchronizer, but its false
        /// ActiveState keeps its keys distinct.
        /// </summary>
        protected override void DoInitialize()
        {
            Registry.Register(false, SubscribeTypes.All, ServiceLocator.Current.GetInstance<DeactiveAllLanguagesWorker>());
            Registry.Register(false, SubscribeTypes.LanguageOnly, ServiceLocator.Current.GetInstance<DeactiveLanguageWorker>());
        }
        

        /// <summary>
        /// The cached context is refreshed from SavingSubscription on each read, so CanProcess must
        /// have run first.
        /// </summary>
        protected override WorkerContextBase WorkerContext
        {
            get
            {
                if (_workerContext == null)
                {
                    _workerContext = new WorkerContextBase { ActiveState = false };
                }

                _workerContext.HandleSubType = SavingSubscription.SubscribeType;
                return _workerContext;
            }
        }

        /// <summary>
        /// Accepts only non-null, inactive subscriptions, which is the reverse of
        /// ActiveSynchronizer.
        /// </summary>
        protected override bool IsValid(SubscribeMap savingSub)
        {
            return savingSub != null && !savingSub.IsActive;
        }


        /// <summary>
        /// Static, so registration happens once per process for this synchronizer type.
        /// </summary>
        private static bool _isInitialized;
        protected override bool IsIntialized
        {
            get
            {
                return _isInitialized;
            }
            set
            {
                _isInitialized = value;
            }
        }
    }
}
