/*
 * Registers the SignalR hubs on the OWIN pipeline at startup, logging the event and turning off
 * both JSONP and detailed error messages in the hub configuration.
 */
using EPiServer.Logging;
using Microsoft.AspNet.SignalR;
using Owin;

namespace EPiServer.ContentCollaboration.SignalR
{
    public class ContentCollaborationOWINStartup
    {
        private readonly static ILogger _logger = LogManager.GetLogger();
        public void Configuration(IAppBuilder app)
        {
            _logger.Information("OWIN Startup");
            var config = new HubConfiguration()
            {
                EnableJSONP = false,
                EnableDetailedErrors = false
            };
            app.MapSignalR(config);
        }
    }
}
