/*
 * Synchronizer for subscriptions being saved as active. On first use it registers one worker for
 * each SubscribeType under ActiveState true. It then exposes a context keyed on the saving
 * subscription's type, so that SynchronizerBase.Process resolves the matching worker.
 */
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISubscriptionSynchronizer), Lifecycle = ServiceInstanceScope.Singleton)]
    internal class ActiveSynchronizer : SynchronizerBase
    {
        
        WorkerContextBase _workerContext;

        /// <summary>
        /// Runs once through SynchronizerBase.Initialize. Registering again would add duplicate
        /// workers to the singleton registry.
        /// </summary>
        protected override void DoInitialize()
        {
            Registry.Register(true, SubscribeTypes.All, ServiceLocator.Current.GetInstance<ActiveAllLanguagesWorker>());
            Registry.Register(true, SubscribeTypes.LanguageOnly, ServiceLocator.Current.GetInstance<ActiveLanguageWorker>());
            Registry.Register(true, SubscribeTypes.VersionUntilPublished, ServiceLocator.Current.GetInstance<ActiveVersionWorker>());
        }

        protected override bool IsValid(SubscribeMap savingSub)
        {
            return savingSub != null && savingSub.IsActive;
        }

        /// <summary>
        /// One context object is reused, and its HandleSubType is overwritten on every read from
        /// the subscription CanProcess stored. CanProcess must therefore run first, or
        /// SavingSubscription is null.
        /// </summary>
        protected override WorkerContextBase WorkerContext {get{
                if (_workerContext == null)
                {
                    _workerContext = new WorkerContextBase { ActiveState = true};
                }
                _workerContext.HandleSubType = SavingSubscription.SubscribeType;
                return _workerContext;
            }
        }


        /// <summary>
        /// Static, so the one-time registration is shared by all instances in the process.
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
