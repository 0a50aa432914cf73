/*
 * View model for a user's notification preferences. Initialize copies the settings and adds the
 * notification type as text. It also looks up the user's email through the profile, with
 * membership fallback, so the client can show where mail would go.
 */
using System;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.Personalization;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public class PersonalizeSettingViewModel : ViewModelBase<PersonalizeSettings>
    {
        public Guid Id { get; set; }

        public string UserName { get; set; }

        public string Email { get; set; }

        public bool IsShowedNoEmailNotification { get; set; }

        public EmailNotificationTypes EmailNotificationType { get; set; }

        public string EmailNotificationTypeName { get; set; }

        public override void Initialize(PersonalizeSettings model)
        {
            this.Id = model.Id;
            this.UserName = model.UserName;
            this.EmailNotificationType = model.EmailNotificationType;
            this.EmailNotificationTypeName = this.EmailNotificationType.ToString();
            this.IsShowedNoEmailNotification = model.IsShowedNoEmailNotification;

            var profile = EPiServerProfile.Get(this.UserName);
            // Email stays null when the user has no profile.
            if (profile != null)
            {
                this.Email = profile.EmailWithMembershipFallback;
            }
        }
    }
}
