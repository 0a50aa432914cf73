/*
 * Per-user preferences record kept in the Dynamic Data Store and indexed by UserName, holding an
 * e-mail notification mode and a boolean flag.
 */
using EPiServer.Data.Dynamic;
using EPiServer.Security;
using System;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [Serializable]
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true)]
    public class PersonalizeSettings
    {
        public PersonalizeSettings()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Takes the user name from the current principal, so an identity must be set when this
        /// constructor runs.
        /// </summary>
        public PersonalizeSettings(EmailNotificationTypes emailNotificationType) : this(emailNotificationType, PrincipalInfo.Current.Name) { }

        /// <summary>
        /// Chains to the parameterless constructor first, so Id is assigned before the other
        /// fields.
        /// </summary>
        public PersonalizeSettings(EmailNotificationTypes emailNotificationType, string userName) : this()
        {
            EmailNotificationType = emailNotificationType;
            UserName = userName;
        }

        public Guid Id { get; set; }
        
        public EmailNotificationTypes EmailNotificationType { get; set; }
        
        public bool IsShowedNoEmailNotification { get; set; }
        
        [EPiServerDataIndex]
        public string UserName { get; set; }
    }
}
