/*
 * Keeps one PersonalizeSettings record per user and reads it through the base cache, keyed by user
 * name. On first access the record is created with default values and saved.
 */
using EPiServer.Data.Dynamic;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Linq;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(ServiceType = typeof(PersonalizeSettingRepository), Lifecycle = EPiServer.ServiceLocation.ServiceInstanceScope.Singleton)]
    public class PersonalizeSettingRepository : DataRepositoryBase<PersonalizeSettings>
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        private const string EPPersonalizeSettingCachePrefix = "EPPersonalizeSettingData:";

        protected override string BuildDataCacheKey(object key)
        {
            // The key is the prefix plus key.ToString(); for example, user name "editor" gives
            // "EPPersonalizeSettingData:editor". A null key throws.
            return string.Format("{0}{1}", EPPersonalizeSettingCachePrefix, key.ToString());
        }

        public PersonalizeSettings Get(string userName)
        {
            // User names are matched without regard to case, and the first match is taken.
            var savedPersonalizeSetting = this.GetListingFromCacheOrDDS(userName, s => s.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (savedPersonalizeSetting == null)
            {
                // A missing setting is created with WhenOffline and saved, so Get returns a
                // non-null value and the first read also writes.
                savedPersonalizeSetting = new PersonalizeSettings(EmailNotificationTypes.WhenOffline, userName);
                Save(savedPersonalizeSetting);
            }

            return savedPersonalizeSetting;
        }

        public override Guid Save(PersonalizeSettings personalizeSetting)
        {
            _logger.Debug("Save personalized setting {0} for user {1}", personalizeSetting.Id, personalizeSetting.UserName);

            return ExecuteInTransaction(() =>
            {
                // The item is cached under the user-name key and matched by Id, so it replaces its
                // older cached copy rather than being added beside it.
                InsertOrUpdateItemToCacheAndRepository(personalizeSetting, BuildDataCacheKey(personalizeSetting.UserName),
                    s => s.Id == personalizeSetting.Id);

                return personalizeSetting.Id;
            });
        }

        public override void Delete(PersonalizeSettings personalizeSetting)
        {
            throw new NotSupportedException("No need to delete a personalize settings!");
        }
    }
}
