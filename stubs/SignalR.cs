// Stand-in for the SignalR 2 server (Microsoft.AspNet.SignalR, .Hubs) and Owin.IAppBuilder: an in-process hub
// endpoint. Clients connect to it, call hub methods with JSON arguments, and receive what the hub pushes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName) { HubName = hubName; }
        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName) { MethodName = methodName; }
        public string MethodName { get; private set; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, IPrincipal user) { ConnectionId = connectionId; User = user; }
        public string ConnectionId { get; private set; }
        public IPrincipal User { get; private set; }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
        public virtual Task OnConnected() { return Task.FromResult(0); }
        public virtual Task OnDisconnected() { return Task.FromResult(0); }
    }

    public class HubConfiguration
    {
        public bool EnableJSONP { get; set; }
        public bool EnableDetailedErrors { get; set; }
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);
        Task Remove(string connectionId, string groupName);
    }

    public interface IHubConnectionContext
    {
        dynamic All { get; }
        dynamic User(string userId);
        dynamic Group(string groupName);
    }

    public interface IHubContext
    {
        IHubConnectionContext Clients { get; }
        IGroupManager Groups { get; }
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }

    public static class GlobalHost
    {
        private static readonly HubEndpoint _endpoint = new HubEndpoint();

        public static IConnectionManager ConnectionManager { get { return _endpoint; } }

        /// <summary>The in-process endpoint that browser clients connect to once MapSignalR has mapped it.</summary>
        public static HubEndpoint Endpoint { get { return _endpoint; } }
    }

    public class HubConnection
    {
        public string ConnectionId { get; set; }
        public IPrincipal User { get; set; }
        public Action<string, object[]> Receive { get; set; }
        public ConcurrentDictionary<string, bool> Groups { get; set; }
    }

    /// <summary>A dynamic proxy: each method called on it reaches the connections it stands for.</summary>
    public class ClientProxy : DynamicObject
    {
        private readonly Func<IEnumerable<HubConnection>> _connections;

        public ClientProxy(Func<IEnumerable<HubConnection>> connections) { _connections = connections; }

        /// <summary>
        /// Each connection's Receive callback runs synchronously on the calling thread, and the
        /// returned task is already complete, unlike SignalR, which sends the invocation as a
        /// message over each client's transport.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (var connection in _connections()) connection.Receive(binder.Name, args);
            result = Task.FromResult(0);
            return true;
        }
    }

    public class HubEndpoint : IConnectionManager, IHubContext, IHubConnectionContext, IGroupManager
    {
        private readonly ConcurrentDictionary<string, HubConnection> _connections = new ConcurrentDictionary<string, HubConnection>();

        public HubConfiguration Configuration { get; private set; }

        public void Map(HubConfiguration configuration) { Configuration = configuration; }

        private void EnsureMapped()
        {
            if (Configuration == null) throw new InvalidOperationException("No hub is mapped: the OWIN startup has not called MapSignalR.");
        }

        /// <summary>
        /// Every hub type gets this same endpoint, so all hubs share one set of connections and
        /// groups, unlike SignalR, where a hub's context reaches only clients connected to that
        /// hub.
        /// </summary>
        public IHubContext GetHubContext<T>() where T : Hub { return this; }
        public IHubConnectionContext Clients { get { return this; } }
        public IGroupManager Groups { get { return this; } }

        public dynamic All { get { return new ClientProxy(() => _connections.Values); } }

        public dynamic User(string userId)
        {
            return new ClientProxy(() => _connections.Values.Where(c => c.User.Identity.Name.Equals(userId, StringComparison.OrdinalIgnoreCase)));
        }

        public dynamic Group(string groupName) { return new ClientProxy(() => _connections.Values.Where(c => c.Groups.ContainsKey(groupName))); }

        public Task Add(string connectionId, string groupName)
        {
            HubConnection connection;
            if (_connections.TryGetValue(connectionId, out connection)) connection.Groups[groupName] = true;
            return Task.FromResult(0);
        }

        public Task Remove(string connectionId, string groupName)
        {
            HubConnection connection;
            bool removed;
            if (_connections.TryGetValue(connectionId, out connection)) connection.Groups.TryRemove(groupName, out removed);
            return Task.FromResult(0);
        }

        public IEnumerable<string> GetGroups(string connectionId)
        {
            HubConnection connection;
            return _connections.TryGetValue(connectionId, out connection) ? connection.Groups.Keys.ToList() : new List<string>();
        }

        private static Type FindHub(string hubName)
        {
            return LoadedClasses.All.First(t => typeof(Hub).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(HubNameAttribute), false)
                    .Cast<HubNameAttribute>().Select(h => h.HubName).DefaultIfEmpty(t.Name).First().Equals(hubName, StringComparison.OrdinalIgnoreCase));
        }

        private object Run(HubConnection connection, Type hubType, Func<Hub, object> call)
        {
            var hub = (Hub)Activator.CreateInstance(hubType);
            hub.Context = new HubCallerContext(connection.ConnectionId, connection.User);
            var principal = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = connection.User;
            try
            {
                var result = call(hub);
                var task = result as Task;
                if (task == null) return result;
                task.GetAwaiter().GetResult();
                var resultProperty = task.GetType().GetProperty("Result");
                return resultProperty == null ? null : resultProperty.GetValue(task);
            }
            finally
            {
                Thread.CurrentPrincipal = principal;
            }
        }

        public string Connect(string hubName, IPrincipal user, Action<string, object[]> receive)
        {
            EnsureMapped();
            var connection = new HubConnection { ConnectionId = Guid.NewGuid().ToString(), User = user, Receive = receive, Groups = new ConcurrentDictionary<string, bool>() };
            _connections[connection.ConnectionId] = connection;
            Run(connection, FindHub(hubName), hub => hub.OnConnected());
            return connection.ConnectionId;
        }

        public void Disconnect(string hubName, string connectionId)
        {
            HubConnection connection;
            if (!_connections.TryRemove(connectionId, out connection)) return;
            Run(connection, FindHub(hubName), hub => hub.OnDisconnected());
        }

        /// <summary>Calls the hub method named by [HubMethodName] (or its own name) with one JSON argument.</summary>
        public object Invoke(string hubName, string connectionId, string methodName, string jsonArgument, out bool returnsValue)
        {
            EnsureMapped();
            HubConnection connection;
            if (!_connections.TryGetValue(connectionId, out connection)) throw new InvalidOperationException("The connection is not open.");
            var hubType = FindHub(hubName);
            var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance).First(m =>
                m.GetCustomAttributes(typeof(HubMethodNameAttribute), false).Cast<HubMethodNameAttribute>().Select(a => a.MethodName)
                    .DefaultIfEmpty(m.Name).First().Equals(methodName, StringComparison.OrdinalIgnoreCase));
            // Every parameter is bound from the same single JSON argument, unlike SignalR, which
            // binds each parameter from its own positional argument in the invocation.
            var arguments = method.GetParameters().Select(p => JToken.Parse(jsonArgument).ToObject(p.ParameterType)).ToArray();
            returnsValue = method.ReturnType != typeof(void) && method.ReturnType != typeof(Task);
            return Run(connection, hubType, hub => method.Invoke(hub, arguments));
        }
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OwinExtensions
    {
        /// <summary>
        /// Only the configuration is recorded, and no path or middleware is added to the pipeline,
        /// unlike SignalR, which maps its hub endpoint at "/signalr" on the OWIN builder.
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            GlobalHost.Endpoint.Map(configuration);
            builder.Properties["signalr.hubConfiguration"] = configuration;
            return builder;
        }
    }
}
