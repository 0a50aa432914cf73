// Stand-in for the EPiServer Framework (EPiServer.Framework*, EPiServer.Logging, EPiServer.Events): the
// initialization engine, localization from the modules' lang/*.xml, JSON serialization, logging and the event bus.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.Linq;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;

namespace EPiServer.Framework
{
    public static class Validator
    {
        public static void ThrowIfNull(string name, object value)
        {
            if (value == null) throw new ArgumentNullException(name);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) { Dependencies = dependencies; }
        public Type[] Dependencies { get; private set; }
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    public class ServiceLocationHelper
    {
        public IContentEvents ContentEvents() { return ServiceLocator.Current.GetInstance<IContentEvents>(); }
    }

    /// <summary>Loads the assemblies of bin and runs every [InitializableModule] after the modules it depends on.</summary>
    public class InitializationEngine
    {
        private readonly List<IInitializableModule> _modules = new List<IInitializableModule>();

        public InitializationEngine() { Locate = new ServiceLocationHelper(); }

        public ServiceLocationHelper Locate { get; private set; }

        public void Initialize()
        {
            foreach (var file in Directory.GetFiles(HttpRuntime.BinDirectory, "*.dll"))
            {
                try { Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                catch (BadImageFormatException) { }
            }
            var types = LoadedClasses.All.Where(t => typeof(IInitializableModule).IsAssignableFrom(t) && t.IsDefined(typeof(InitializableModuleAttribute), false));
            foreach (var type in types) Add(type);
            foreach (var module in _modules) module.Initialize(this);
        }

        private void Add(Type type)
        {
            if (_modules.Any(m => m.GetType() == type)) return;
            foreach (ModuleDependencyAttribute dependency in type.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
            {
                foreach (var dependencyType in dependency.Dependencies) Add(dependencyType);
            }
            _modules.Add((IInitializableModule)Activator.CreateInstance(type));
        }

        public void Uninitialize()
        {
            foreach (var module in Enumerable.Reverse(_modules)) module.Uninitialize(this);
        }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>Strings from the EPiServer language files (languages/language[@id]/...) of every module's lang folder.</summary>
    [ServiceConfiguration(typeof(LocalizationService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class LocalizationService
    {
        private readonly Lazy<List<XElement>> _languages = new Lazy<List<XElement>>(() =>
        {
            var modules = Path.Combine(HttpRuntime.AppDomainAppPath, "modules");
            return Directory.GetDirectories(modules).Select(m => Path.Combine(m, "lang")).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.xml")).SelectMany(f => XDocument.Load(f).Root.Elements("language")).ToList();
        });

        public static LocalizationService Current { get { return ServiceLocator.Current.GetInstance<LocalizationService>(); } }

        public string GetString(string resourceKey)
        {
            var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            foreach (var language in _languages.Value.OrderBy(l => (string)l.Attribute("id") == culture ? 0 : (string)l.Attribute("id") == "en" ? 1 : 2))
            {
                var element = resourceKey.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Aggregate(language, (parent, name) => parent == null ? null : parent.Element(name));
                if (element != null) return element.Value;
            }
            return string.Format("[Missing text '{0}' for '{1}']", resourceKey, culture);
        }
    }
}

namespace EPiServer.Framework.Serialization
{
    public interface IObjectSerializer
    {
        void Serialize(TextWriter textWriter, object value);
        object Deserialize(TextReader reader, Type objectType);
        T Deserialize<T>(TextReader reader);
    }

    public class ObjectSerializerFactory
    {
        public IObjectSerializer GetSerializer(string mediaType)
        {
            if (mediaType != "application/json") throw new NotSupportedException(mediaType);
            return new JsonObjectSerializer();
        }

        private class JsonObjectSerializer : IObjectSerializer
        {
            private readonly JsonSerializer _serializer = JsonSerializer.CreateDefault();

            public void Serialize(TextWriter textWriter, object value) { _serializer.Serialize(textWriter, value); }

            public object Deserialize(TextReader reader, Type objectType) { return _serializer.Deserialize(reader, objectType); }

            public T Deserialize<T>(TextReader reader) { return (T)Deserialize(reader, typeof(T)); }
        }
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceService { }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string message, params object[] args);
        void Information(string message, params object[] args);
        void Error(string message, params object[] args);
    }

    public static class LogManager
    {
        public static ILogger GetLogger() { return new ErrorStreamLogger(new StackFrame(1).GetMethod().DeclaringType.Namespace + "." + new StackFrame(1).GetMethod().DeclaringType.Name); }

        /// <summary>Writes each message to standard error.</summary>
        private class ErrorStreamLogger : ILogger
        {
            private readonly string _name;

            public ErrorStreamLogger(string name) { _name = name; }

            /// <summary>
            /// No level is filtered out, so Debug messages are written too; EPiServer passes
            /// messages to the configured logging provider, which can drop lower levels.
            /// </summary>
            private void Write(string level, string message, object[] args)
            {
                Console.Error.WriteLine("{0} {1}: {2}", level, _name, args.Length == 0 ? message : string.Format(message, args));
            }

            public void Debug(string message, params object[] args) { Write("DEBUG", message, args); }
            public void Information(string message, params object[] args) { Write("INFO", message, args); }
            public void Error(string message, params object[] args) { Write("ERROR", message, args); }
        }
    }
}

namespace EPiServer.Events
{
    public class EventNotificationEventArgs : EventArgs
    {
        public EventNotificationEventArgs(Guid eventId, Guid raiserId, object param) { EventId = eventId; RaiserId = raiserId; Param = param; }
        public Guid EventId { get; private set; }
        public Guid RaiserId { get; private set; }
        public object Param { get; private set; }
    }

    public delegate void EventNotificationHandler(object sender, EventNotificationEventArgs e);
}

namespace EPiServer.Events.Clients
{
    /// <summary>The event bus between the servers of a farm; this server also receives what it raises.</summary>
    public class Event
    {
        private static readonly ConcurrentDictionary<Guid, Event> _events = new ConcurrentDictionary<Guid, Event>();

        private Event(Guid id) { Id = id; }

        public Guid Id { get; private set; }

        public event EventNotificationHandler Raised;

        public static Event Get(Guid eventId) { return _events.GetOrAdd(eventId, id => new Event(id)); }

        /// <summary>
        /// Only handlers in this process receive the event; EPiServer's event system also sends it
        /// to the other servers of the farm.
        /// </summary>
        public void Raise(Guid raiserId, object param)
        {
            var handler = Raised;
            if (handler != null) handler(this, new EventNotificationEventArgs(Id, raiserId, param));
        }
    }
}
