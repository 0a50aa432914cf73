// Stand-in for the EPiServer CMS service container (EPiServer.ServiceLocation): it scans the loaded
// assemblies for [ServiceConfiguration] and builds classes through their greediest constructor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Singleton, HttpContext }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) { ServiceType = serviceType; }
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public delegate T ServiceAccessor<out T>();

    public struct Injected<T> where T : class
    {
        public T Service { get { return ServiceLocator.Current.GetInstance<T>(); } }
    }

    /// <summary>The classes of the loaded assemblies outside the GAC, read once: the CMS has loaded bin before the first read.</summary>
    public static class LoadedClasses
    {
        private static readonly Lazy<List<Type>> _all = new Lazy<List<Type>>(() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.GlobalAssemblyCache && !a.IsDynamic).SelectMany(assembly =>
            {
                try { return assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).Where(t => t.IsClass && !t.IsAbstract).ToList());

        public static IEnumerable<Type> All { get { return _all.Value; } }
    }

    public class ServiceLocator
    {
        private static readonly Lazy<ServiceLocator> _current = new Lazy<ServiceLocator>(() => new ServiceLocator());
        private readonly Dictionary<Type, List<KeyValuePair<Type, ServiceInstanceScope>>> _registrations = new Dictionary<Type, List<KeyValuePair<Type, ServiceInstanceScope>>>();
        private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();

        public static ServiceLocator Current { get { return _current.Value; } }

        private ServiceLocator()
        {
            foreach (var type in LoadedClasses.All)
            {
                foreach (ServiceConfigurationAttribute attribute in type.GetCustomAttributes(typeof(ServiceConfigurationAttribute), false))
                {
                    var serviceType = attribute.ServiceType ?? type;
                    if (!_registrations.ContainsKey(serviceType)) _registrations[serviceType] = new List<KeyValuePair<Type, ServiceInstanceScope>>();
                    _registrations[serviceType].Add(new KeyValuePair<Type, ServiceInstanceScope>(type, attribute.Lifecycle));
                }
            }
        }

        public T GetInstance<T>() { return (T)GetInstance(typeof(T)); }

        public IEnumerable<T> GetAllInstances<T>() { return GetAllInstances(typeof(T)).Cast<T>().ToList(); }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            List<KeyValuePair<Type, ServiceInstanceScope>> registered;
            if (!_registrations.TryGetValue(serviceType, out registered)) return new object[0];
            return registered.Select(r => Create(r.Key, r.Value)).ToList();
        }

        public object GetInstance(Type serviceType)
        {
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(ServiceAccessor<>))
            {
                var method = typeof(ServiceLocator).GetMethod("GetInstance", Type.EmptyTypes).MakeGenericMethod(serviceType.GetGenericArguments());
                return Delegate.CreateDelegate(serviceType, this, method);
            }
            List<KeyValuePair<Type, ServiceInstanceScope>> registered;
            if (_registrations.TryGetValue(serviceType, out registered)) return Create(registered.Last().Key, registered.Last().Value);
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                var itemType = serviceType.GetGenericArguments()[0];
                var all = GetAllInstances(itemType).ToList();
                var array = Array.CreateInstance(itemType, all.Count);
                ((IList)all).CopyTo(array, 0);
                return array;
            }
            if (serviceType.IsInterface || serviceType.IsAbstract) throw new InvalidOperationException("No service is registered for " + serviceType);
            return Build(serviceType);
        }

        private object Create(Type type, ServiceInstanceScope scope)
        {
            if (scope == ServiceInstanceScope.Singleton)
            {
                lock (_singletons)
                {
                    object instance;
                    if (!_singletons.TryGetValue(type, out instance)) _singletons[type] = instance = Build(type);
                    return instance;
                }
            }
            if (scope == ServiceInstanceScope.HttpContext && HttpContext.Current != null)
            {
                var key = "ServiceLocator:" + type.FullName;
                return HttpContext.Current.Items[key] ?? (HttpContext.Current.Items[key] = Build(type));
            }
            return Build(type);
        }

        private object Build(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray());
        }
    }
}
