/*
 * Static helpers that resolve paths and language data for this module. Resource paths are resolved
 * against the module that owns the ModuleHelper type, and language data comes from the language
 * branch repository. The shell module is looked up by the executing assembly.
 */
using EPiServer.DataAbstraction;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using System.Collections.Generic;
using System.Reflection;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration
{
    public static class ModuleHelper
    {
        public static string MyModulePath
        {
            get { return Paths.ToResource(typeof (ModuleHelper), string.Empty); }
        }

        public static string DefaultLanguageID
        {
            // The first enabled language branch is taken as the default language.
            get { return LanguageBranch.LanguageBranchRepository.LoadFirstEnabledBranch().LanguageID; }
        }

        public static string ToClientResource(string virtualPath)
        {
            return Paths.ToClientResource(typeof (ModuleHelper), virtualPath);
        }

        public static string ToResource(string virtualPath)
        {
            return Paths.ToResource(typeof (ModuleHelper), virtualPath);
        }

        public static IList<LanguageBranch> GetEnabledLanguages()
        {
            return LanguageBranch.LanguageBranchRepository.ListEnabled();
        }

        public static ShellModule GetShellModule()
        {
            // The 'as' cast yields null when the lookup returns nothing or returns a module that
            // is not a ShellModule.
            return ServiceLocator.Current.GetInstance<ModuleTable>().GetModuleOrDefault(Assembly.GetExecutingAssembly()) as ShellModule;
        }
    }
}
