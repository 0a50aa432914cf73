// Stand-in for the EPiServer CMS security and profile API (EPiServer.Security, EPiServer.Personalization) and for
// the sign-in service: a membership provider and a role provider over the users of App_Data/site.xml.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;
using EPiServer.Core;

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel { NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, Administer = 32, FullAccess = 63 }

    public class PrincipalInfo
    {
        public PrincipalInfo(IPrincipal principal) { Principal = principal; }

        public IPrincipal Principal { get; private set; }

        public string Name { get { return Principal == null || Principal.Identity == null ? string.Empty : Principal.Identity.Name; } }

        public static IPrincipal CurrentPrincipal
        {
            get { return HttpContext.Current != null && HttpContext.Current.User != null ? HttpContext.Current.User : Thread.CurrentPrincipal; }
        }

        public static PrincipalInfo Current { get { return new PrincipalInfo(CurrentPrincipal); } }

        public static bool HasAdminAccess
        {
            get { return CurrentPrincipal != null && (CurrentPrincipal.IsInRole("WebAdmins") || CurrentPrincipal.IsInRole("Administrators")); }
        }
    }

    public static class ContentSecurityExtensions
    {
        /// <summary>Read access for everyone, or for the readers that site.xml names (users or roles).</summary>
        public static AccessLevel QueryAccess(this IContent content)
        {
            var siteContent = content as SiteContent;
            var principal = PrincipalInfo.Current;
            if (siteContent == null || siteContent.Readers.Length == 0) return AccessLevel.Read;
            return siteContent.Readers.Any(r => r.Equals(principal.Name, StringComparison.OrdinalIgnoreCase) || (principal.Principal != null && principal.Principal.IsInRole(r)))
                ? AccessLevel.Read : AccessLevel.NoAccess;
        }
    }

    public class RoleInfo
    {
        public string RoleName { get; set; }
        public string ProviderName { get; set; }
    }

    public static class RoleProviderUtility
    {
        public static IEnumerable<RoleInfo> GetAllRolesWithProviders()
        {
            return Roles.GetAllRoles().Select(r => new RoleInfo { RoleName = r, ProviderName = Roles.Provider.Name });
        }
    }

    /// <summary>Sign-in stand-in: the users of site.xml; a user is online once signed in (GetUser with userIsOnline).</summary>
    public class SiteMembershipProvider : MembershipProvider
    {
        private static readonly ConcurrentDictionary<string, DateTime> _lastActivity = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private MembershipUser ToMembershipUser(SiteUser user)
        {
            DateTime lastActivity;
            if (!_lastActivity.TryGetValue(user.Name, out lastActivity)) lastActivity = DateTime.MinValue;
            return new MembershipUser(Name, user.Name, user.Name, user.Email, null, null, true, false, DateTime.MinValue, lastActivity, lastActivity, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>
        /// pageIndex and pageSize are ignored: every user comes back in one page and totalRecords
        /// counts them all, unlike paging providers such as SqlMembershipProvider.
        /// </summary>
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            var users = new MembershipUserCollection();
            foreach (var user in Site.Current.Users) users.Add(ToMembershipUser(user));
            totalRecords = users.Count;
            return users;
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            var user = Site.Current.Users.FirstOrDefault(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return null;
            if (userIsOnline) _lastActivity[user.Name] = DateTime.Now;
            return ToMembershipUser(user);
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { return GetUser(providerUserKey as string, userIsOnline); }
        public override string ApplicationName { get; set; }
        public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
        public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
        public override bool EnablePasswordReset { get { return false; } }
        public override bool EnablePasswordRetrieval { get { return false; } }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override int MaxInvalidPasswordAttempts { get { return 0; } }
        public override int MinRequiredNonAlphanumericCharacters { get { return 0; } }
        public override int MinRequiredPasswordLength { get { return 0; } }
        public override int PasswordAttemptWindow { get { return 0; } }
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }
        public override string PasswordStrengthRegularExpression { get { return null; } }
        public override bool RequiresQuestionAndAnswer { get { return false; } }
        public override bool RequiresUniqueEmail { get { return false; } }
        public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
        public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }
        public override bool ValidateUser(string username, string password) { throw new NotSupportedException(); }
    }

    /// <summary>Sign-in stand-in: the roles that site.xml gives its users.</summary>
    public class SiteRoleProvider : RoleProvider
    {
        public override string[] GetAllRoles() { return Site.Current.Users.SelectMany(u => u.Roles).Distinct().ToArray(); }

        public override string[] GetRolesForUser(string username)
        {
            return Site.Current.Users.Where(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase)).SelectMany(u => u.Roles).ToArray();
        }

        /// <summary>
        /// A role that no user has gives an empty array here, where SqlRoleProvider throws a
        /// ProviderException for a role that does not exist.
        /// </summary>
        public override string[] GetUsersInRole(string roleName) { return Site.Current.Users.Where(u => u.Roles.Contains(roleName)).Select(u => u.Name).ToArray(); }
        public override bool IsUserInRole(string username, string roleName) { return GetRolesForUser(username).Contains(roleName); }
        public override bool RoleExists(string roleName) { return GetAllRoles().Contains(roleName); }
        public override string ApplicationName { get; set; }
        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override void CreateRole(string roleName) { throw new NotSupportedException(); }
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { throw new NotSupportedException(); }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) { throw new NotSupportedException(); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
    }
}

namespace EPiServer.Personalization
{
    public class EPiServerProfile
    {
        private EPiServerProfile(string userName) { UserName = userName; }

        public string UserName { get; private set; }

        /// <summary>
        /// No profile email is kept in this stub, so this always reads the membership user's email,
        /// or null for an unknown name; EPiServer reads the profile's own email first.
        /// </summary>
        public string EmailWithMembershipFallback
        {
            get
            {
                var user = Membership.GetUser(UserName, false);
                return user == null ? null : user.Email;
            }
        }

        public static EPiServerProfile Get(string userName) { return new EPiServerProfile(userName); }
    }
}
