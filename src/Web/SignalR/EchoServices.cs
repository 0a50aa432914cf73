/*
 * Tells the echo base class which clients should receive a global settings message, namely all
 * clients the connection manager reports. It also shapes that message as the action name plus the
 * wrapped settings.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Notification;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using System;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.SignalR
{
    ////Single instance because of cached connection mapping 
    [ServiceConfiguration(typeof(IEchoService), Lifecycle = ServiceInstanceScope.Singleton)]
    [ServiceConfiguration(typeof(ConfigruationEchoService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ConfigruationEchoService : EchoServiceBase<GlobalSettingsModel>
    {
        protected override IEnumerable<Object> GetClientsGroup(GlobalSettingsModel data)
        {
            // The whole set of clients is returned as one group element, not as one element per
            // client.
            return new Object[] { _connectionManager.Service().GetAllClients() };
        }

        protected override object CreateViewModel(string actionName, GlobalSettingsModel data)
        {
            // Clients receive the settings nested under Data.GlobalSettings, next to ActionName.
            return new
            {
                ActionName = actionName,
                Data = new { GlobalSettings = data }
            };
        }
    }
}
