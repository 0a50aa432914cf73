/*
 * Email channel for feed notifications. CanNotify requires a profile email (with membership
 * fallback) and then applies the user's saved setting: Always sends whether or not the user is
 * connected, and WhenOffline sends only without a live connection. A user with no saved setting is
 * emailed only while offline. Notify skips comment items, builds the message through
 * IEmailNotificationBuilder and sends it with a default-configured SmtpClient, logging any
 * exception instead of rethrowing it.
 */
using System;
using System.Net.Mail;
using System.Web.Security;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Logging;
using EPiServer.Personalization;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Notification
{
    [ServiceConfiguration(ServiceType = typeof(INotififcation))]
    public class EmailNotification : INotififcation
    {
        private static readonly ILogger _logger = LogManager.GetLogger();
        private Injected<ServiceAccessor<IEmailNotificationBuilder>> _emailNotificationBuilder;
        private Injected<ServiceAccessor<PersonalizeSettingRepository>> _personalizeSettingRepository;
        private Injected<ServiceAccessor<IContentConnectionManager>> _connectionManager;

        public int Priority
        {
            get
            {
                return 200;
            }
        }

        public bool CanNotify(string userName)
        {
            EPiServerProfile profile = EPiServerProfile.Get(userName);
            // A user with no profile or no email address is never emailed, whatever their saved
            // settings say.
            if (profile == null || string.IsNullOrEmpty(profile.EmailWithMembershipFallback))
            {
                _logger.Debug("User {0} does not have an e-mail", userName);
                return false;
            }

            var isConnected = _connectionManager.Service().IsConnected(userName);
            var option = _personalizeSettingRepository.Service().Get(userName);
            if (option != null)
            {
                // Always gives true; WhenOffline gives true only when not connected; any other
                // setting gives false.
                return option.EmailNotificationType == EmailNotificationTypes.Always || (!isConnected && option.EmailNotificationType == EmailNotificationTypes.WhenOffline);
            }
            else
            {
                // With no saved setting the user is treated as WhenOffline: emailed only when not
                // connected.
                return isConnected ? false : true;
            }
        }

        public void Notify(string userName, FeedData feedItem)
        {
            _logger.Debug("User {0} can be notified via e-mail. Do notify for feed item {1}", userName, feedItem.Id);
            try
            {
                // Comment feed items never produce email on this channel.
                if (feedItem.FeedType == FeedTypes.Comment)
                {
                    return;
                }

                MembershipUser user = System.Web.Security.Membership.GetUser(userName);
                string email = EPiServerProfile.Get(userName).EmailWithMembershipFallback;
                // The builder supplies from, subject and body, and the recipient is the profile
                // email. Both the message and the client are disposed after sending.
                using (MailMessage message = new MailMessage(_emailNotificationBuilder.Service().From, email, _emailNotificationBuilder.Service().GetSubject(userName, feedItem), _emailNotificationBuilder.Service().GetBody(userName, feedItem)))
                {
                    message.IsBodyHtml = _emailNotificationBuilder.Service().IsBodyHtml;

                    //use SmtpClient that configured in web.config
                    using (SmtpClient client = new SmtpClient())
                        client.Send(message);
                }
            }
            catch (Exception ex)
            {
                // Every failure in building or sending is logged here, so the caller never sees an
                // exception from a failed email.
                _logger.Error("Failed to send e-mail notification: {0}", ex);
            }
        }
    }
}
