/*
 * Tracks SignalR client connections per user and manages discussion groups at three scopes: one
 * content version, one content language, and all languages of a content item. Join and Leave
 * methods return tasks. The Get...Name methods derive group names for each scope, and
 * GetGroupNameBySubscription maps a subscription to its group. Callers resolve a user's connection
 * with GetClientIdByUser and treat a null or empty result as not connected.
 */
using System.Threading.Tasks;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.Core;
using Microsoft.AspNet.SignalR.Hubs;

namespace EPiServer.ContentCollaboration.SignalR
{
    public interface IContentConnectionManager
    {
        /// <summary>
        /// Called with the hub's caller context when a client connects or disconnects.
        /// </summary>
        void OnClientConnected(HubCallerContext clientContext);
        void OnClientDisconnected(HubCallerContext clientContext);
        Task JoinContentVersionDicussion(string connectionId, ContentReference versionId);
        Task JoinContentLanguageDicussion(string connectionId, ContentReference contentLink, string languageName);
        Task JoinAllContentLanguageDiscussion(string connectionId, ContentReference contentLink);
        Task JoinGroup(string connectionId, string groupName);
        Task JoinContentDicussionWasRegistered(string connectionId);
        Task LeaveContentVersionDicussion(string connectionId, ContentReference versionId);
        Task LeaveContentLanguageDicussion(string connectionId, ContentReference contentLink, string languageName);
        Task LeaveAllContentLanguageDiscussion(string connectionId, ContentReference contentLink);
        Task LeaveContentDicussionWasRegistered(string connectionId, string userName = null);
        Task LeaveGroup(string connectionId, string groupName);
        string GetContentVersionDiscussionName(ContentReference contentLink);
        string GetContentLanguageDiscussionName(ContentReference contentLink, string languageName);
        string GetAllContentLanguageDiscussionName(ContentReference contentLink);
        /// <summary>
        /// Used when a new default subscription's author is added to its group.
        /// </summary>
        string GetGroupNameBySubscription(SubscribeMap subscription);
        bool IsConnected(string userName);
        dynamic GetAllClients();
        dynamic GetClientByUser(string userName);
        string GetClientIdByUser(string userName);
        dynamic GetGroup(string groupName);
    }
}
