/*
 * Startup and shutdown hook for content collaboration. Initialize hands the content event source
 * to every registered activity broadcaster, then creates and starts a remote event handler so
 * activity is broadcast across load-balanced sites. Uninitialize detaches the broadcasters from
 * the event source in the same way, then uninitializes that handler. Uninitialize uses the handler
 * field that Initialize sets, so Initialize must run first.
 */
using EPiServer.ContentCollaboration.Configuration;
using EPiServer.ContentCollaboration.Core;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace EPiServer.ContentCollaboration
{
    /// <summary>
    /// The dependency makes the core initialization module run before this one, so content events
    /// can be located during Initialize.
    /// </summary>
    [ModuleDependency(typeof(InitializationModule))]
    [InitializableModule]
    public class InitializableModule : IInitializableModule
    {
        static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Kept on the instance so that Uninitialize releases the same handler Initialize created.
        /// </summary>
        private RemoteEventHandler _remoteEventHandler;

        public void Initialize(InitializationEngine context)
        {
            _logger.Information("Initialize Content Collaboration");
            _logger.Information("Content Collaboration works with SignalRUrl = {0}", ContentCollaborationSection.Instance.SignalrSettings.Url);

            // Initialize all the broadcaster with IContentEvents
            IContentEvents contentEvents = context.Locate.ContentEvents();
            foreach (IActivityBroadcaster broadcaster in ServiceLocator.Current.GetAllInstances<IActivityBroadcaster>())
            {
                broadcaster.Initialize(contentEvents);
            }

            _logger.Information("Initialize RemoteEventHandler for broadcasting across sites in load balancing scenario");
            _remoteEventHandler = new RemoteEventHandler();
            _remoteEventHandler.Initialize();
        }

        public void Preload(string[] parameters) { }

        public void Uninitialize(InitializationEngine context)
        {
            _logger.Information("Uninitialize Content Collaboration");

            // Uninitialize all the broadcaster with IContentEvents
            IContentEvents contentEvents = context.Locate.ContentEvents();
            foreach (IActivityBroadcaster broadcaster in ServiceLocator.Current.GetAllInstances<IActivityBroadcaster>())
            {
                broadcaster.Uninitialize(contentEvents);
            }

            _remoteEventHandler.Uninitialize();
        }
    }
}
