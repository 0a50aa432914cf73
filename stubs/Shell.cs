// Stand-in for the EPiServer Shell (EPiServer.Shell*, EPiServer.PlugIn): module paths and table, gadgets,
// admin plug-ins, Web Forms base page and the REST stores routed through ASP.NET MVC.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using Newtonsoft.Json;

namespace EPiServer.Shell
{
    public static class Paths
    {
        public static string ToResource(Type type, string moduleRelativeResourcePath)
        {
            var module = ServiceLocator.Current.GetInstance<ModuleTable>().GetModuleOrDefault(type.Assembly);
            return (module != null ? module.ResourceBasePath : "/modules/" + type.Assembly.GetName().Name + "/") + moduleRelativeResourcePath;
        }

        public static string ToClientResource(Type type, string moduleRelativeResourcePath) { return ToResource(type, moduleRelativeResourcePath); }
    }
}

namespace EPiServer.Shell.Modules
{
    public class ShellModule
    {
        public ShellModule(string name, string routeBasePath, string resourceBasePath)
        {
            Name = name;
            RouteBasePath = routeBasePath;
            ResourceBasePath = resourceBasePath;
            Assemblies = new List<Assembly>();
        }

        public string Name { get; private set; }
        public string RouteBasePath { get; private set; }
        public string ResourceBasePath { get; private set; }
        public IList<Assembly> Assemblies { get; private set; }

        public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService)
        {
            return new ModuleViewModel(this, clientResourceService);
        }

        public string GetHelpUrl() { return ResourceBasePath + "Help/"; }
    }

    public class ModuleViewModel
    {
        /// <summary>
        /// The client resource service is ignored and only the module's name is copied, unlike the
        /// Shell's view model, which also gathers the module's client resources through that
        /// service.
        /// </summary>
        public ModuleViewModel(ShellModule module, IClientResourceService clientResourceService) { ModuleName = module.Name; }

        public string ModuleName { get; private set; }
    }

    [ServiceConfiguration(typeof(ModuleTable), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ModuleTable
    {
        private readonly List<ShellModule> _modules = new List<ShellModule>();

        public void Add(ShellModule module) { lock (_modules) _modules.Add(module); }

        public IEnumerable<ShellModule> GetModules() { lock (_modules) return _modules.ToList(); }

        public ShellModule GetModuleOrDefault(Assembly assembly) { return GetModules().FirstOrDefault(m => m.Assemblies.Contains(assembly)); }
    }
}

namespace EPiServer.Shell.ViewComposition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute { }

    public abstract class ComponentDefinitionBase
    {
        protected ComponentDefinitionBase(string widgetType) { WidgetType = widgetType; }

        public string WidgetType { get; private set; }
        public string LanguagePath { get; set; }
        public int SortOrder { get; set; }
        public string[] Categories { get; set; }
        public virtual string Title { get; set; }
        public virtual string Description { get; set; }
        protected LocalizationService LocalizationService { get { return LocalizationService.Current; } }
    }
}

namespace EPiServer.Shell.WebForms
{
    public class WebFormsBase : System.Web.UI.Page
    {
        public string Translate(string resourceKey) { return LocalizationService.Current.GetString(resourceKey); }
    }
}

namespace EPiServer.PlugIn
{
    [Flags]
    public enum PlugInArea { None = 0, AdminMenu = 1, AdminConfigMenu = 2, ReportMenu = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public PlugInArea Area { get; set; }
        public string UrlFromModuleFolder { get; set; }
        public string LanguagePath { get; set; }
        public string DisplayName { get; set; }
    }
}

namespace EPiServer.Shell.Services.Rest
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName) { StoreName = storeName; }
        public string StoreName { get; private set; }
    }

    public class ItemRange
    {
        public int? Start { get; set; }
        public int? End { get; set; }
        public int? Total { get; set; }
    }

    public class SortColumn
    {
        public string ColumnName { get; set; }
        public bool SortDescending { get; set; }
    }

    public class RestResult : ActionResult
    {
        public object Data { get; set; }
        public ItemRange Range { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            var response = context.HttpContext.Response;
            response.ContentType = "application/json";
            if (Range != null) response.AddHeader("Content-Range", string.Format("items {0}-{1}/{2}", Range.Start, Range.End, Range.Total));
            response.Write(JsonConvert.SerializeObject(Data));
        }
    }

    public abstract class RestControllerBase : Controller
    {
        protected RestResult Rest(object data) { return new RestResult { Data = data }; }

        protected RestResult Rest(object data, ItemRange range) { return new RestResult { Data = data, Range = range }; }
    }

    public static class SortColumnExtensions
    {
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, IEnumerable<SortColumn> sortColumns)
        {
            var first = true;
            foreach (var column in sortColumns ?? Enumerable.Empty<SortColumn>())
            {
                var item = Expression.Parameter(typeof(T), "item");
                var property = Expression.Property(item, column.ColumnName);
                var method = (first ? "OrderBy" : "ThenBy") + (column.SortDescending ? "Descending" : "");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.Type },
                    query.Expression, Expression.Quote(Expression.Lambda(property, item))));
                first = false;
            }
            return query;
        }
    }

    /// <summary>Reads "Range: items=S-E".</summary>
    public class ItemRangeModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var match = Regex.Match(controllerContext.HttpContext.Request.Headers["Range"] ?? "", @"items=(\d+)-(\d+)");
            if (!match.Success) return null;
            return new ItemRange { Start = int.Parse(match.Groups[1].Value), End = int.Parse(match.Groups[2].Value) };
        }
    }

    /// <summary>Reads "sort(+Name,-Other)" from the query.</summary>
    public class SortColumnModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var match = Regex.Match(controllerContext.HttpContext.Request.Url.Query, @"sort\(([^)]*)\)");
            if (!match.Success) return null;
            return Uri.UnescapeDataString(match.Groups[1].Value).Split(',').Where(c => c.Length > 1)
                .Select(c => new SortColumn { ColumnName = c.Substring(1), SortDescending = c[0] == '-' }).ToList();
        }
    }

    /// <summary>Finds the store named by the route among the [RestStore] classes and builds it through the service locator.</summary>
    public class RestControllerFactory : DefaultControllerFactory
    {
        public override IController CreateController(RequestContext requestContext, string controllerName)
        {
            var storeName = requestContext.RouteData.Values["store"] as string;
            var storeType = LoadedClasses.All.FirstOrDefault(t => t.GetCustomAttributes(typeof(RestStoreAttribute), false).Cast<RestStoreAttribute>()
                    .Any(r => r.StoreName.Equals(storeName, StringComparison.OrdinalIgnoreCase)));
            if (storeType == null) return base.CreateController(requestContext, controllerName);
            return (IController)ServiceLocator.Current.GetInstance(storeType);
        }
    }
}
