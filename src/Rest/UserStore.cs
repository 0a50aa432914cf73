/*
 * REST store named "users" that returns users, groups or both, chosen by the query string. Users
 * come from the membership provider and groups from the roles of all role providers, each mapped
 * to UserStoreModel. "getusersincurrentlink" narrows users to those who created feed items on the
 * given content item. An unrecognized query returns null, which is handed to Rest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.DataAccess.Filtering;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Shell.Services.Rest;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Rest
{
    [RestStore("users")]
    public class UserStore : RestControllerBase
    {
        private Injected<ServiceAccessor<IFeedDataRepository>> _feedDataRepository;

        [HttpGet]
        public RestResult Get(string query, bool isOnline, ContentReference contentLink)
        {
            var users = GetUsersByQuery(query, isOnline, contentLink);
            return Rest(users);
        }

        private IEnumerable<UserStoreModel> GetUsersByQuery(string query, bool isOnline, ContentReference contentLink)
        {
            // The query must match one of these exact lowercase strings; any other value falls to
            // the default.
            switch (query)
            {
                case "getusersincurrentlink":
                    return GetUsersInCurrentLink(contentLink);

                case "getusers":
                    return GetUsers(isOnline);

                case "getgroups":
                    return GetGroups();

                case "getusersandgroups":
                    return GetUsersAndGroups(isOnline);

                default:
                    return null;
            }
        }

        private IEnumerable<UserStoreModel> GetUsersAndGroups(bool isOnline)
        {
            var users = GetUsers(isOnline);
            var groups = GetGroups();

            // Users are listed first, then groups; both sequences stay lazy until Rest enumerates
            // them.
            return users.Concat(groups);
        }

        private IEnumerable<UserStoreModel> GetGroups()
        {
            // Each role becomes an entry with IsGroup true and no email; IsOnline keeps its
            // default false.
            return RoleProviderUtility.GetAllRolesWithProviders().Select(g => new UserStoreModel { Name = g.RoleName, IsGroup = true });
        }

        private IEnumerable<UserStoreModel> GetUsers(bool isOnline)
        {
            IEnumerable<UserStoreModel> users = Membership.GetAllUsers().Cast<MembershipUser>().Select(u => new UserStoreModel
            {
                Name = u.UserName,
                Email = u.Email,
                IsOnline = u.IsOnline,
                IsGroup = false
            });

            // Passing false applies no filter and returns all users, not just offline ones; true
            // keeps only users whose IsOnline is true.
            if (isOnline)
            {
                users = users.Where(u => u.IsOnline.Equals(isOnline));
            }

            return users;
        }

        private IEnumerable<UserStoreModel> GetUsersInCurrentLink(ContentReference contentLink)
        {
            if (ContentReference.IsNullOrEmpty(contentLink) == false)
            {
                // Every user is passed, online or not, so the author match below is not limited by
                // connection state.
                IEnumerable<UserStoreModel> users = GetUsers(false);
                var filteringContext = new FilteringContext
                {
                    ContentLink = contentLink,
                    Users = users.Select(u => u.Name),
                    TypeIdentifier = FeedTypes.All
                };

                var feedItems = _feedDataRepository.Service().GetChildren(FeedData.VirtualRoot, filteringContext);

                // The join yields a user once per feed item they created, and Distinct collapses
                // these by reference. Example: a user with three items on the content is joined
                // three times and returned once. Names are compared case-sensitively against
                // CreatedBy.
                return users.Join(feedItems, u => u.Name, f => f.CreatedBy, (u, f) => u).Distinct();
            }

            // A null or empty content link returns null rather than an empty list.
            return null;
        }
    }
}
