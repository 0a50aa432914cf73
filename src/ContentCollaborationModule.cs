/*
 * Plugs content collaboration into the shell: the module returns its own view model, which carries
 * SignalR settings, global settings and the current user's personalization settings to the client.
 * The two settings models are static and shared by every view model instance. The personalization
 * settings are loaded once per view model instance, on first read.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Framework.Web.Resources;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;

namespace EPiServer.ContentCollaboration
{
    public class ContentCollaborationModule : ShellModule
    {
        public ContentCollaborationModule(string name, string routeBasePath, string resourceBasePath)
            : base(name, routeBasePath, resourceBasePath)
        {
        }

        /// <summary>
        /// The module table is not used, and each call builds a new view model, so personalization
        /// settings are fetched again for each one.
        /// </summary>
        public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService)
        {
            return new ContentCollaborationModuleViewModel(this, clientResourceService);
        }
    }

    public class ContentCollaborationModuleViewModel : ModuleViewModel
    {
        /// <summary>
        /// Sharing one instance is enough because its properties read the configuration section on
        /// every access.
        /// </summary>
        private static readonly SignalrSettingsModel _signalrSettings = new SignalrSettingsModel();
        private static readonly GlobalSettingsModel _globalSettings = new GlobalSettingsModel();

        private Rest.ViewModel.PersonalizeSettingViewModel _personalizeSettingViewModel;
        
        public ContentCollaborationModuleViewModel(ShellModule module, IClientResourceService clientResourceService) : base(module, clientResourceService)
        {

        }

        public SignalrSettingsModel SignalrSettings
        {
            get { return _signalrSettings; }
        }

        public GlobalSettingsModel GlobalSettings
        {
            get
            {
                return _globalSettings;
            }
        }

        public Rest.ViewModel.PersonalizeSettingViewModel PersonalizeSettings
        {
            get
            {
                // The repository is queried with the current principal's name only on the first
                // read, and later reads return that same mapped object.
                if (_personalizeSettingViewModel == null)
                {
                    PersonalizeSettings personalizeSettings = ServiceLocator.Current.GetInstance<PersonalizeSettingRepository>().Get(PrincipalInfo.Current.Name);
                    _personalizeSettingViewModel = personalizeSettings.ToViewModel<Rest.ViewModel.PersonalizeSettingViewModel, PersonalizeSettings>();
                }
                return _personalizeSettingViewModel;
            }
        }
    }
}
