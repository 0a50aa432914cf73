// Stand-in for the EPiServer CMS content model (EPiServer, EPiServer.Core, EPiServer.DataAbstraction,
// EPiServer.Globalization): the contents, languages and users of App_Data/site.xml, content events and the cache.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Xml.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    [TypeConverter(typeof(ContentReferenceConverter))]
    public class ContentReference
    {
        public ContentReference() { }
        public ContentReference(int id, int workId = 0, string providerName = null) { ID = id; WorkID = workId; ProviderName = providerName; }

        public int ID { get; set; }
        public int WorkID { get; set; }
        public string ProviderName { get; set; }

        public static bool IsNullOrEmpty(ContentReference contentLink) { return contentLink == null || (contentLink.ID == 0 && contentLink.WorkID == 0); }

        public ContentReference ToReferenceWithoutVersion() { return new ContentReference(ID, 0, ProviderName); }

        public bool CompareToIgnoreWorkID(ContentReference other) { return other != null && other.ID == ID && other.ProviderName == ProviderName; }

        public override bool Equals(object obj)
        {
            var other = obj as ContentReference;
            return CompareToIgnoreWorkID(other) && other.WorkID == WorkID;
        }

        public override int GetHashCode() { return ID ^ (WorkID << 16); }

        public override string ToString()
        {
            return ID + (WorkID != 0 || ProviderName != null ? "_" + WorkID : "") + (ProviderName != null ? "_" + ProviderName : "");
        }

        public static ContentReference Parse(string value)
        {
            var parts = value.Split('_');
            return new ContentReference(int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0, parts.Length > 2 ? parts[2] : null);
        }
    }

    public class ContentReferenceConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) { return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType); }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) { return destinationType == typeof(string) || base.CanConvertTo(context, destinationType); }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text == null) return base.ConvertFrom(context, culture, value);
            return string.IsNullOrWhiteSpace(text) ? null : ContentReference.Parse(text.Trim());
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return destinationType == typeof(string) ? value?.ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public enum VersionStatus { NotCreated, Rejected, CheckedOut, CheckedIn, Published, PreviouslyPublished, DelayedPublish, AwaitingApproval }

    public interface IContent
    {
        ContentReference ContentLink { get; set; }
        string Name { get; set; }
        bool IsDeleted { get; }
    }

    public interface ILocalizable { CultureInfo Language { get; } }

    public interface IVersionable
    {
        VersionStatus Status { get; }
        DateTime? StartPublish { get; }
    }

    /// <summary>A content version of the site.</summary>
    public class SiteContent : IContent, ILocalizable, IVersionable
    {
        public ContentReference ContentLink { get; set; }
        public string Name { get; set; }
        public bool IsDeleted { get; set; }
        public CultureInfo Language { get; set; }
        public VersionStatus Status { get; set; }
        public DateTime? StartPublish { get; set; }
        public string[] Readers { get; set; }
    }

    public class LanguageSelector
    {
        public LanguageSelector(string languageBranch) { LanguageBranch = languageBranch; }
        public string LanguageBranch { get; private set; }
        public static LanguageSelector AutoDetect() { return new LanguageSelector(null); }
    }

    public class ContentNotFoundException : Exception { public ContentNotFoundException(string message) : base(message) { } }
    public class TypeMismatchException : Exception { }
    public class ContentProviderNotFoundException : Exception { }
    public class AccessDeniedException : Exception { public AccessDeniedException() : base("Access denied") { } }

    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink) where T : IContent;
        T Get<T>(ContentReference contentLink, LanguageSelector selector) where T : IContent;
        IEnumerable<IContent> ListDelayedPublish();
    }

    /// <summary>The CMS's content repository and version repository over App_Data/site.xml.</summary>
    [ServiceConfiguration(typeof(IContentRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    [ServiceConfiguration(typeof(IContentVersionRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteContentRepository : IContentRepository, IContentVersionRepository
    {
        private static IEnumerable<SiteContent> Versions(ContentReference contentLink, string language)
        {
            return Site.Current.Contents.Where(c => c.ContentLink.CompareToIgnoreWorkID(contentLink)
                && (contentLink.WorkID == 0 || c.ContentLink.WorkID == contentLink.WorkID)
                && (language == null || c.Language.Name == language));
        }

        private static SiteContent Find(ContentReference contentLink, string language)
        {
            var versions = Versions(contentLink, language);
            if (contentLink.WorkID == 0)
            {
                var preferred = versions.Where(c => c.Language.Name == (language ?? Globalization.ContentLanguage.PreferredCulture.Name));
                versions = preferred.Any() ? preferred : versions;
                versions = versions.OrderByDescending(c => c.Status == VersionStatus.Published).ThenByDescending(c => c.ContentLink.WorkID);
            }
            var content = versions.FirstOrDefault();
            if (content == null) throw new ContentNotFoundException("Content " + contentLink + " was not found");
            return content;
        }

        public T Get<T>(ContentReference contentLink) where T : IContent { return Get<T>(contentLink, LanguageSelector.AutoDetect()); }

        public T Get<T>(ContentReference contentLink, LanguageSelector selector) where T : IContent
        {
            var content = Find(contentLink, selector.LanguageBranch);
            if (!(content is T)) throw new TypeMismatchException();
            return (T)(object)content;
        }

        public IEnumerable<IContent> ListDelayedPublish()
        {
            return Site.Current.Contents.Where(c => c.Status == VersionStatus.DelayedPublish).ToList();
        }

        public ContentVersion LoadPublished(ContentReference contentLink) { return LoadPublished(contentLink, null); }

        public ContentVersion LoadPublished(ContentReference contentLink, string language)
        {
            var published = Versions(contentLink.ToReferenceWithoutVersion(), language).FirstOrDefault(c => c.Status == VersionStatus.Published);
            return published == null ? null : new ContentVersion { ContentLink = published.ContentLink, LanguageBranch = published.Language.Name };
        }

        /// <summary>The CMS saves a content version.</summary>
        public void Save(ContentReference contentLink)
        {
            var content = Find(contentLink, null);
            // Only SavedContent is raised here; EPiServer also raises SavingContent before the
            // save and lets its handlers cancel it.
            ContentEvents.Instance.Raise("SavedContent", new ContentEventArgs(content.ContentLink, content));
        }

        /// <summary>The CMS publishes a content version.</summary>
        public void Publish(ContentReference contentLink)
        {
            var content = Find(contentLink, null);
            var args = new ContentEventArgs(content.ContentLink, content);
            // Handlers cannot stop the publish here, as ContentEventArgs in this stub has no
            // cancel setting; in EPiServer a PublishingContent handler can set CancelAction to
            // stop it.
            ContentEvents.Instance.Raise("PublishingContent", args);
            foreach (var other in Versions(content.ContentLink.ToReferenceWithoutVersion(), content.Language.Name).Where(c => c.Status == VersionStatus.Published))
            {
                other.Status = VersionStatus.PreviouslyPublished;
            }
            content.Status = VersionStatus.Published;
            ContentEvents.Instance.Raise("PublishedContent", args);
        }
    }

    /// <summary>The site the CMS serves and the users it knows, read from App_Data/site.xml.</summary>
    public class Site
    {
        private static readonly Lazy<Site> _current = new Lazy<Site>(() => new Site(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "site.xml")));

        public static Site Current { get { return _current.Value; } }

        public Site(string path)
        {
            var root = XDocument.Load(path).Root;
            Url = new Uri((string)root.Attribute("url"));
            Languages = root.Elements("language").Select(l => (string)l.Attribute("id")).ToList();
            Users = root.Elements("user").Select(u => new SiteUser
            {
                Name = (string)u.Attribute("name"),
                Email = (string)u.Attribute("email"),
                Roles = ((string)u.Attribute("roles") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            }).ToList();
            Contents = root.Elements("content").Select(c => new SiteContent
            {
                ContentLink = new ContentReference((int)c.Attribute("id"), (int?)c.Attribute("version") ?? 0),
                Name = (string)c.Attribute("name"),
                Language = CultureInfo.GetCultureInfo((string)c.Attribute("language")),
                Status = (VersionStatus)Enum.Parse(typeof(VersionStatus), (string)c.Attribute("status") ?? "Published"),
                StartPublish = (DateTime?)c.Attribute("startPublish"),
                Readers = ((string)c.Attribute("readers") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            }).ToList();
        }

        public Uri Url { get; private set; }
        public IList<string> Languages { get; private set; }
        public IList<SiteUser> Users { get; private set; }
        public IList<SiteContent> Contents { get; private set; }
    }

    public class SiteUser
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string[] Roles { get; set; }
    }

    public class OptimisticCache<T> where T : class
    {
        /// <summary>
        /// On a miss this stub calls readValue and returns its result without putting it into the
        /// cache, so every later miss reads again; EPiServer's OptimisticCache stores the value it
        /// reads.
        /// </summary>
        public static T Read(string cacheKey, Func<T> readValue)
        {
            return CacheManager.Get(cacheKey) as T ?? readValue();
        }
    }
}

namespace EPiServer
{
    public class ContentEventArgs : EventArgs
    {
        public ContentEventArgs(ContentReference contentLink) : this(contentLink, null) { }
        public ContentEventArgs(ContentReference contentLink, IContent content)
        {
            ContentLink = contentLink;
            Content = content;
            Items = new Hashtable();
        }

        public ContentReference ContentLink { get; set; }
        public IContent Content { get; set; }
        public Hashtable Items { get; private set; }
    }

    public interface IContentEvents
    {
        event EventHandler<ContentEventArgs> PublishingContent;
        event EventHandler<ContentEventArgs> PublishedContent;
        event EventHandler<ContentEventArgs> SavedContent;
    }

    [ServiceConfiguration(typeof(IContentEvents), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentEvents : IContentEvents
    {
        private readonly Dictionary<string, EventHandler<ContentEventArgs>> _handlers = new Dictionary<string, EventHandler<ContentEventArgs>>();

        public static ContentEvents Instance { get { return (ContentEvents)ServiceLocator.Current.GetInstance<IContentEvents>(); } }

        private void Change(string name, EventHandler<ContentEventArgs> handler, bool add)
        {
            lock (_handlers)
            {
                EventHandler<ContentEventArgs> current;
                _handlers.TryGetValue(name, out current);
                _handlers[name] = add ? current + handler : current - handler;
            }
        }

        public void Raise(string name, ContentEventArgs args)
        {
            EventHandler<ContentEventArgs> handler;
            lock (_handlers) _handlers.TryGetValue(name, out handler);
            if (handler != null) handler(this, args);
        }

        public event EventHandler<ContentEventArgs> PublishingContent { add { Change("PublishingContent", value, true); } remove { Change("PublishingContent", value, false); } }
        public event EventHandler<ContentEventArgs> PublishedContent { add { Change("PublishedContent", value, true); } remove { Change("PublishedContent", value, false); } }
        public event EventHandler<ContentEventArgs> SavedContent { add { Change("SavedContent", value, true); } remove { Change("SavedContent", value, false); } }
    }

    /// <summary>The CMS object cache, handed on to the ASP.NET cache.</summary>
    public static class CacheManager
    {
        public static object Get(string key) { return HttpRuntime.Cache.Get(key); }

        public static void Insert(string key, object value) { HttpRuntime.Cache.Insert(key, value); }
    }

    public static class UriSupport
    {
        public static Uri Combine(Uri baseUri, Uri relativeUri) { return new Uri(baseUri, relativeUri); }
    }
}

namespace EPiServer.DataAbstraction
{
    public class LanguageBranch
    {
        public static LanguageBranchRepository LanguageBranchRepository { get { return ServiceLocator.Current.GetInstance<LanguageBranchRepository>(); } }
        public string LanguageID { get; set; }
        public CultureInfo Culture { get { return CultureInfo.GetCultureInfo(LanguageID); } }
    }

    public class LanguageBranchRepository
    {
        public IList<LanguageBranch> ListEnabled() { return Site.Current.Languages.Select(l => new LanguageBranch { LanguageID = l }).ToList(); }

        public LanguageBranch LoadFirstEnabledBranch() { return ListEnabled().First(); }

        public LanguageBranch Load(string languageId) { return ListEnabled().FirstOrDefault(l => l.LanguageID == languageId); }
    }

    public class ContentVersion
    {
        public ContentReference ContentLink { get; set; }
        public string LanguageBranch { get; set; }
    }

    public interface IContentVersionRepository
    {
        ContentVersion LoadPublished(ContentReference contentLink);
        ContentVersion LoadPublished(ContentReference contentLink, string language);
    }
}

namespace EPiServer.Globalization
{
    public static class ContentLanguage
    {
        /// <summary>
        /// This stub always gives the culture of the first language listed in site.xml, unlike
        /// EPiServer, where the preferred culture follows the language of the current request.
        /// </summary>
        public static CultureInfo PreferredCulture { get { return LanguageBranch.LanguageBranchRepository.LoadFirstEnabledBranch().Culture; } }
    }
}
