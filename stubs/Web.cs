// Stand-in for the EPiServer CMS web layer (EPiServer.Web, EPiServer.Web.Hosting, EPiServer.Editor,
// EPiServer.Configuration): the CMS's own start, the site definition and the modules' virtual path provider.
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web.Hosting;

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        /// <summary>
        /// Each read builds a new instance whose SiteUrl comes from Site.Current, unlike the CMS,
        /// which returns the site definition resolved for the current request.
        /// </summary>
        public static SiteDefinition Current { get { return new SiteDefinition(); } }

        public Uri SiteUrl { get { return Site.Current.Url; } }
    }

    /// <summary>The CMS's own start: the site, the modules' virtual path provider and the REST store routes.</summary>
    [InitializableModule]
    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            var site = Site.Current;
            HostingEnvironment.RegisterVirtualPathProvider(new ModuleVirtualPathProvider());
            RouteTable.Routes.MapRoute("RestStores", "modules/{module}/stores/{store}/{id}",
                new { controller = "RestStore", action = "Get", id = UrlParameter.Optional });
            ControllerBuilder.Current.SetControllerFactory(new RestControllerFactory());
            ModelBinders.Binders[typeof(ItemRange)] = new ItemRangeModelBinder();
            ModelBinders.Binders[typeof(System.Collections.Generic.IEnumerable<SortColumn>)] = new SortColumnModelBinder();
        }

        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Web.Hosting
{
    public class VirtualFileEx : VirtualFile
    {
        public VirtualFileEx(string virtualPath, string localPath) : base(virtualPath) { LocalPath = localPath; }

        public string LocalPath { get; private set; }

        public override Stream Open() { return File.OpenRead(LocalPath); }
    }

    /// <summary>Serves the files under ~/modules/ as VirtualFileEx.</summary>
    public class ModuleVirtualPathProvider : VirtualPathProvider
    {
        private static string LocalPath(string virtualPath)
        {
            var path = VirtualPathUtility.ToAbsolute(virtualPath);
            if (!path.StartsWith("/modules/", StringComparison.OrdinalIgnoreCase)) return null;
            var localPath = Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1).Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(localPath) ? localPath : null;
        }

        public override bool FileExists(string virtualPath) { return LocalPath(virtualPath) != null || Previous.FileExists(virtualPath); }

        public override VirtualFile GetFile(string virtualPath)
        {
            var localPath = LocalPath(virtualPath);
            return localPath != null ? new VirtualFileEx(virtualPath, localPath) : Previous.GetFile(virtualPath);
        }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink)
        {
            return "episerver/cms/#context=epi.cms.contentdata:///" + contentLink;
        }
    }
}

namespace EPiServer.Configuration
{
    public abstract class ConfigurationElementBase : ConfigurationElement
    {
        protected ConfigurationElementBase(string elementName) { ElementName = elementName; }

        public string ElementName { get; private set; }

        /// <summary>Mono's configuration save drops unmodified child elements: these are always written.</summary>
        protected override bool IsModified() { return true; }
    }
}
