/*
 * Tracks live SignalR connections to FeedHub and moves them in and out of named hub groups that
 * match a user's active content subscriptions. On connect, the caller context is added to a shared
 * static list, and each active subscription of a known type becomes a group join. On disconnect,
 * the context is dropped and the same groups are left. Group names come from three naming methods
 * (version, content plus language, and content across all languages), which the echo services
 * reuse to pick broadcast targets. The list and hub context are static, so every instance shares
 * them.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Linq;
using System.Threading.Tasks;


namespace EPiServer.ContentCollaboration.SignalR
{
    public class ContentConnectionManagerBase : IContentConnectionManager
    {
        /// <summary>
        /// Service() yields an accessor, and invoking that accessor returns the repository used for
        /// every subscription lookup in this class.
        /// </summary>
        private Injected<ServiceAccessor<ISubscribeRepository>> _subscribeRepository;


        public ContentConnectionManagerBase()
        {
            // Each new instance reassigns the static hub context and replaces the static
            // connection list with an empty one, so any connections tracked before construction
            // are no longer in the list.
            _hubContext = GlobalHost.ConnectionManager.GetHubContext<FeedHub>();
            _hubCallerContexts = new System.Collections.Generic.List<HubCallerContext>();
        }

        /// <summary>
        /// Connect, disconnect, IsConnected and GetClientIdByUser all take this lock before
        /// touching the shared connection list.
        /// </summary>
        private static object _syncRoot = new object();

        private static IHubContext _hubContext = null;

        private static System.Collections.Generic.List<HubCallerContext> _hubCallerContexts = null;

        /// <summary>
        /// Runs on a thread-pool task. It reads the current principal's subscriptions, keeps the
        /// active ones and groups them by type. For All it joins the all-language group, for
        /// LanguageOnly the content-plus-language group, and for VersionUntilPublished the version
        /// group; other types are ignored. The join tasks are not awaited, so the returned task can
        /// complete before SignalR has finished adding the connection to the groups.
        /// </summary>
        public Task JoinContentDicussionWasRegistered(string connectionId)
        {
            return Task.Run(() =>
            {
                var allSubList = from s in _subscribeRepository.Service().GetRegisteredSubList(PrincipalInfo.Current.Name)
                                 where s.IsActive == true
                                 select s;

                var group = allSubList.GroupBy(s => s.SubscribeType);

                if (group != null && group.Count() > 0)
                {
                    foreach (var g in group)
                    {
                        SubscribeTypes subType = g.Key;

                        if (subType.Equals(SubscribeTypes.All))
                        {
                            foreach (var s in g)
                            {
                                JoinAllContentLanguageDiscussion(connectionId, s.ContentLink);
                            }
                        }
                        else if (subType.Equals(SubscribeTypes.LanguageOnly))
                        {
                            foreach (var s in g)
                            {
                                JoinContentLanguageDicussion(connectionId, s.ContentLink, s.Language);
                            }
                        }
                        else if (subType.Equals(SubscribeTypes.VersionUntilPublished))
                        {
                            foreach (var s in g)
                            {
                                JoinContentVersionDicussion(connectionId, s.ContentLink);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Mirrors the join method. A non-null userName selects whose subscriptions are read, and
        /// null falls back to the current principal. VersionUntilPublished groups are left directly
        /// through LeaveGroup, so the still-subscribed check in LeaveContentVersionDicussion does
        /// not apply here.
        /// </summary>
        public Task LeaveContentDicussionWasRegistered(string connectionId, string userName = null)
        {
            return Task.Run(() =>
            {
                var allSubList = from s in _subscribeRepository.Service().GetRegisteredSubList(userName ?? PrincipalInfo.Current.Name)
                                 where s.IsActive == true
                                 select s;

                var group = allSubList.GroupBy(s => s.SubscribeType);
                if (group != null && group.Count() > 0)
                {
                    foreach (var g in group)
                    {
                        SubscribeTypes subType = g.Key;
                        if (subType.Equals(SubscribeTypes.All))
                        {
                            foreach (var s in g)
                            {
                                LeaveAllContentLanguageDiscussion(connectionId, s.ContentLink);
                            }
                        }
                        else if (subType.Equals(SubscribeTypes.LanguageOnly))
                        {
                            foreach (var s in g)
                            {
                                LeaveContentLanguageDicussion(connectionId, s.ContentLink, s.Language);
                            }
                        }
                        else if (subType.Equals(SubscribeTypes.VersionUntilPublished))
                        {
                            foreach (var s in g)
                            {
                                LeaveGroup(connectionId, GetContentVersionDiscussionName(s.ContentLink));
                            }
                        }
                    }
                }
            });
        }

        #region IContenConnectionManager methods

        public Task LeaveGroup(string connectionId, string groupName)
        {
            // A null or empty connection id or group name yields an already completed task without
            // calling the hub, so callers can still await the result.
            if (string.IsNullOrEmpty(connectionId) || string.IsNullOrEmpty(groupName))
            {
                return Task.Delay(0);
            }
            return _hubContext.Groups.Remove(connectionId, groupName);
        }

        public Task JoinGroup(string connectionId, string groupName)
        {
            if (string.IsNullOrEmpty(connectionId) || string.IsNullOrEmpty(groupName))
            {
                return Task.Delay(0);
            }
            return _hubContext.Groups.Add(connectionId, groupName);
        }

        /// <summary>
        /// Records the caller and starts the subscription joins while holding the lock. The joins
        /// themselves run later on the thread pool, outside the lock.
        /// </summary>
        public void OnClientConnected(HubCallerContext clientContext)
        {
            lock (_syncRoot)
            {
                _hubCallerContexts.Add(clientContext);
                JoinContentDicussionWasRegistered(clientContext.ConnectionId);
            }
        }

        public void OnClientDisconnected(HubCallerContext clientContext)
        {
            lock (_syncRoot)
            {
                // Rebuilds the list without any entry whose connection id matches, so several
                // entries for one connection are all removed. Except also returns distinct
                // elements, which collapses repeated references.
                _hubCallerContexts = _hubCallerContexts.Except(_hubCallerContexts.Where((c) => { return c.ConnectionId.Equals(clientContext.ConnectionId); })).ToList();
                // Passes the disconnecting context's user name, so the subscription lookup is made
                // for that user rather than for PrincipalInfo.Current.
                LeaveContentDicussionWasRegistered(clientContext.ConnectionId, clientContext.User.Identity.Name);
            }
        }

        public Task JoinContentVersionDicussion(string connectionId, ContentReference versionId)
        {
            return JoinGroup(connectionId, GetContentVersionDiscussionName(versionId));
        }

        public Task JoinContentLanguageDicussion(string connectionId, ContentReference contentLink, string languageName)
        {
            return JoinGroup(connectionId, GetContentLanguageDiscussionName(contentLink, languageName));
        }
        public Task JoinAllContentLanguageDiscussion(string connectionId, ContentReference contentLink)
        {
            return JoinGroup(connectionId, GetAllContentLanguageDiscussionName(contentLink));
        }

        /// <summary>
        /// Leaves the version group only when the current principal has no active
        /// VersionUntilPublished subscription whose ContentLink equals versionId. Example: if such
        /// a subscription exists for the same link, the method returns a completed task and the
        /// connection stays in the group.
        /// </summary>
        public Task LeaveContentVersionDicussion(string connectionId, ContentReference versionId)
        {
            bool isExisting = _subscribeRepository.Service().GetRegisteredSubList(PrincipalInfo.Current.Name).Any(s =>
            {
                if (s.IsActive == true)
                {
                    if (s.SubscribeType.Equals(SubscribeTypes.VersionUntilPublished))
                    {
                        return s.ContentLink.Equals(versionId);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            });
            if (!isExisting)
            {
                return LeaveGroup(connectionId, GetContentVersionDiscussionName(versionId));
            }
            return Task.Delay(0);
        }

        public Task LeaveContentLanguageDicussion(string connectionId, ContentReference contentLink, string languageName)
        {
            return LeaveGroup(connectionId, GetContentLanguageDiscussionName(contentLink, languageName));
        }

        public Task LeaveAllContentLanguageDiscussion(string connectionId, ContentReference contentLink)
        {
            return LeaveGroup(connectionId, GetAllContentLanguageDiscussionName(contentLink));
        }

        /// <summary>
        /// The version group uses the full reference string, including any version part, so each
        /// version gets its own group. The other two names use the versionless reference.
        /// </summary>
        public string GetContentVersionDiscussionName(ContentReference contentLink)
        {
            return contentLink.ToString();
        }

        public string GetContentLanguageDiscussionName(ContentReference contentLink, string languageName)
        {
            // Two underscores separate the versionless reference from the language. For example,
            // language "en" gives the reference string followed by "__en". A null language leaves
            // the name ending in the separator.
            return string.Format("{0}__{1}", contentLink.ToReferenceWithoutVersion().ToString(), languageName);
        }

        public string GetAllContentLanguageDiscussionName(ContentReference contentLink)
        {
            return contentLink.ToReferenceWithoutVersion().ToString();
        }

        /// <summary>
        /// Compares user names case-insensitively under the lock and returns true if any tracked
        /// connection belongs to that user.
        /// </summary>
        public bool IsConnected(string userName)
        {
            lock (_syncRoot) return _hubCallerContexts.Any((c) => { return c.User.Identity.Name.Equals(userName, System.StringComparison.InvariantCultureIgnoreCase); });
        }

        public dynamic GetAllClients()
        {
            return _hubContext.Clients.All;
        }

        public dynamic GetClientByUser(string userName)
        {
            // Addresses connections through SignalR's own user targeting by user id, independently
            // of the tracked list.
            return _hubContext.Clients.User(userName);
        }

        public string GetClientIdByUser(string userName)
        {
            HubCallerContext caller;
            // Takes the first tracked connection for the user in list order. A user with several
            // connections gets only one id back, and a user with none gets null.
            lock (_syncRoot) caller = _hubCallerContexts.FirstOrDefault(c => c.User.Identity.Name.Equals(userName, System.StringComparison.InvariantCultureIgnoreCase));

            return caller == null ? null : caller.ConnectionId;
        }

        /// <summary>
        /// Return a group by a given group name
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public dynamic GetGroup(string groupName)
        {
            return _hubContext.Clients.Group(groupName);
        }

        /// <summary>
        /// Get the group name that belongs to a given subscription
        /// </summary>
        /// <param name="subscription"></param>
        /// <returns></returns>
        public string GetGroupNameBySubscription(SubscribeMap subscription)
        {
            // Maps a subscription to the same names the join methods use, so the group returned
            // here matches the one joined for that subscription. Unknown types give null.
            if (subscription.SubscribeType.Equals(SubscribeTypes.All))
            {
                return this.GetAllContentLanguageDiscussionName(subscription.ContentLink);
            }
            if (subscription.SubscribeType.Equals(SubscribeTypes.LanguageOnly))
            {
                return this.GetContentLanguageDiscussionName(subscription.ContentLink, subscription.Language);
            }
            if (subscription.SubscribeType.Equals(SubscribeTypes.VersionUntilPublished))
            {
                return this.GetContentVersionDiscussionName(subscription.ContentLink);
            }
            return null;
        }
        #endregion
    }
}
