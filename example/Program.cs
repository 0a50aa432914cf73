// The example host: a console program that does the CMS's part for the add-on and no more. It creates an ASP.NET
// application host over a web root, starts the CMS and the add-on in it, and reads commands from standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.Security;
using EPiServer.ContentCollaboration;
using EPiServer.ContentCollaboration.Core;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Core;
using EPiServer.Events.Clients;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ViewComposition;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Owin;

namespace ExampleHost
{
    /// <summary>
    /// Copies every .dll and .exe beside the host into the web root's bin folder, and the add-on's
    /// lang and Web folders and ContentCollaboration.config into the module folder. It then starts
    /// a Host in a new ASP.NET application domain over that root and passes it standard input one
    /// line at a time.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the web root, is accepted; any other count prints the usage
            // line and exits with 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ExampleHost.exe <web root>  (commands on standard input)");
                return 2;
            }
            var root = Path.GetFullPath(args[0]);
            // The folder of the running executable is the source of both the assemblies and the
            // module files copied below.
            var output = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            // ASP.NET loads an application's assemblies from its bin folder, and
            // CreateApplicationHost needs the Host type's assembly there, so this executable is
            // copied too; existing files are overwritten.
            foreach (var file in Directory.GetFiles(output).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            {
                File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)), true);
            }
            // The module folder is modules/<assembly name>, the same path Host.Start registers for
            // the module, so the copied files are served under it.
            var module = Path.Combine(root, "modules", typeof(ContentCollaborationModule).Assembly.GetName().Name);
            var moduleFiles = new[] { "lang", "Web" }.SelectMany(folder => Directory.GetFiles(Path.Combine(output, folder), "*", SearchOption.AllDirectories));
            foreach (var file in moduleFiles.Concat(new[] { Path.Combine(output, "ContentCollaboration.config") }))
            {
                // Cutting off the output folder keeps each file's relative path, so
                // output/Web/Admin/X.aspx lands at modules/<name>/Web/Admin/X.aspx.
                var target = Path.Combine(module, file.Substring(output.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A .config file already in the module folder is kept, so a setting the site has
                // saved survives the next start; every other file is overwritten each time.
                if (!target.EndsWith(".config") || !File.Exists(target)) File.Copy(file, target, true);
            }
            // From here on, relative paths resolve against the web root.
            Environment.CurrentDirectory = root;
            // CreateApplicationHost builds a new application domain with the virtual path "/" and
            // returns a remoting proxy to the Host in it, which is why Host derives from
            // MarshalByRefObject.
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null) host.Execute(line);
            // Ends the process at once, whatever threads are still running in the application
            // domain; the return below is never reached.
            Environment.Exit(0);
            return 0;
        }
    }

    /// <summary>Runs in the ASP.NET application domain: the CMS's start and the commands.</summary>
    public class Host : MarshalByRefObject
    {
        /// <summary>Another server of the farm: it raises with the id that every server of the farm once shared.</summary>
        public static readonly Guid OtherServerRaiserId = new Guid("{387C3E45-598C-48F4-BFF0-941BCFFE3B27}");
        /// <summary>
        /// Every connect, disconnect and hub command addresses this one hub.
        /// </summary>
        private const string HubName = "feedhub";
        /// <summary>
        /// Maps a user name to the connection id that connect returned; names compare
        /// case-insensitively, so "Alice" and "alice" share one entry.
        /// </summary>
        private readonly Dictionary<string, string> _connections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by "user url"; holds the hidden inputs of the last response that user got from
        /// that url, already form-encoded, for Request to put in front of the next post there.
        /// </summary>
        private readonly Dictionary<string, string> _hiddenFields = new Dictionary<string, string>();
        private string _mailFolder;
        /// <summary>
        /// Counts pushes. Together with the number of files in _mailFolder it forms Activity(),
        /// which WaitForQuiet watches.
        /// </summary>
        private int _pushes;

        /// <summary>
        /// A null lease never expires, so the proxy held by Main stays valid however long standard
        /// input stays idle.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>
        /// The steps run in order: initialize the CMS, run the add-on's OWIN startup, register the
        /// module so the shell and Paths can find it, start the mail receiver, then wait until
        /// startup work settles.
        /// </summary>
        public void Start()
        {
            new InitializationEngine().Initialize();
            // Only the Properties dictionary of the AppBuilder below is implemented for the
            // startup to use.
            new ContentCollaborationOWINStartup().Configuration(new AppBuilder());
            var assembly = typeof(ContentCollaborationModule).Assembly;
            var path = "/modules/" + assembly.GetName().Name + "/";
            var module = new ContentCollaborationModule(assembly.GetName().Name, path, path);
            module.Assemblies.Add(assembly);
            ServiceLocator.Current.GetInstance<ModuleTable>().Add(module);
            var smtp = (SmtpSection)WebConfigurationManager.GetSection("system.net/mailSettings/smtp");
            // The pickup folder comes from web.config and is taken relative to the application
            // root; each message ReceiveMail writes there raises the mail count in Activity().
            _mailFolder = Path.Combine(HttpRuntime.AppDomainAppPath, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
            Directory.CreateDirectory(_mailFolder);
            // The listener binds to loopback on web.config's SMTP port. The background thread
            // serves one client to its end before it accepts the next, and it does not keep the
            // process alive.
            var listener = new TcpListener(IPAddress.Loopback, smtp.Network.Port);
            listener.Start();
            new Thread(() => { while (true) ReceiveMail(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
            WaitForQuiet();
        }

        /// <summary>
        /// The site's mail server on this machine (web.config's network host and port): Mono's SmtpClient reads no
        /// pickup folder from the configuration, so each message it sends here is laid in the pickup folder.
        /// </summary>
        private void ReceiveMail(TcpClient client)
        {
            using (client)
            {
                var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Every verb other than QUIT and DATA gets "250 OK" whatever its arguments, so
                    // any sender and any recipient are accepted.
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "QUIT") break;
                    if (verb != "DATA")
                    {
                        writer.WriteLine("250 OK");
                        continue;
                    }
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var message = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".") message.AppendLine(line.StartsWith(".") ? line.Substring(1) : line);
                    // A new Guid names each file, so messages never overwrite one another.
                    File.WriteAllText(Path.Combine(_mailFolder, Guid.NewGuid() + ".eml"), message.ToString());
                    writer.WriteLine("250 OK");
                }
                writer.WriteLine("221 Bye");
            }
        }

        private static void Print(string text)
        {
            // Pushes arrive on other threads, so the lock keeps lines whole. Flushing makes each
            // line visible at once to the process reading the output.
            lock (typeof(Host))
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Blank lines and lines that start with "#" are skipped. Any other line runs as one
        /// command, and its failure is printed as a line rather than thrown.
        /// </summary>
        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            // The split gives at most four words, so the last argument keeps its spaces: "hub bob
            // post {"Message":"on the draft"}" gives hub, bob, post and the whole JSON.
            var words = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                Run(words[0], words.Skip(1).ToArray(), line);
            }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                Print("error: " + e.GetType().Name + ": " + e.Message);
            }
            // The wait also runs after a failed command, so pushes it caused are printed before
            // the next command.
            WaitForQuiet();
        }

        private void Run(string command, string[] words, string line)
        {
            switch (command)
            {
                case "connect":
                    var user = words[0];
                    // SignIn supplies the principal, and each later push to this connection is
                    // printed through Push under this user's name.
                    var connectionId = GlobalHost.Endpoint.Connect(HubName, SignIn(user), (method, args) => Push(user, method, args));
                    // Connecting again replaces the user's stored connection id.
                    lock (_connections) _connections[user] = connectionId;
                    break;
                case "disconnect":
                    SignIn(words[0]);
                    GlobalHost.Endpoint.Disconnect(HubName, ConnectionOf(words[0]));
                    lock (_connections) _connections.Remove(words[0]);
                    break;
                case "hub":
                    SignIn(words[0]);
                    bool returnsValue;
                    // The hub argument defaults to "{}". A result is printed as "user = json" only
                    // when the hub method returns a value.
                    var result = GlobalHost.Endpoint.Invoke(HubName, ConnectionOf(words[0]), words[1], words.Length > 2 ? words[2] : "{}", out returnsValue);
                    if (returnsValue) Print(words[0] + " = " + JsonConvert.SerializeObject(result));
                    break;
                case "get":
                    // "get user url [range]": the optional third word becomes the Range request
                    // header, for example items=0-9.
                    Request(words[0], "GET", words[1], words.Length > 2 ? words[2] : null, null);
                    break;
                case "post":
                    // A post without a form still sends an empty body, which keeps the form
                    // headers on the request.
                    Request(words[0], "POST", words[1], null, words.Length > 2 ? words[2] : "");
                    break;
                case "save":
                    SignIn(words[0]);
                    ((SiteContentRepository)ServiceLocator.Current.GetInstance<IContentRepository>()).Save(ContentReference.Parse(words[1]));
                    break;
                case "publish":
                    SignIn(words[0]);
                    ((SiteContentRepository)ServiceLocator.Current.GetInstance<IContentRepository>()).Publish(ContentReference.Parse(words[1]));
                    break;
                case "shell":
                    Shell(words[0]);
                    break;
                case "remote":
                    // The event is raised under a principal with an empty name, which is not
                    // authenticated, rather than as the last signed-in user.
                    Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(""), new string[0]);
                    // The payload is everything after "remote", so it escapes the four-word split.
                    // It is raised with OtherServerRaiserId.
                    Event.Get(RemoteEventHandler.ContentCollaborationEventId).Raise(OtherServerRaiserId, line.Substring("remote".Length).Trim());
                    break;
                default:
                    // An unknown command surfaces through Execute as "error: ArgumentException:
                    // unknown command ...".
                    throw new ArgumentException("unknown command " + command);
            }
        }

        /// <summary>
        /// Throws when the user never connected or has since disconnected.
        /// </summary>
        private string ConnectionOf(string user)
        {
            lock (_connections)
            {
                if (!_connections.ContainsKey(user)) throw new InvalidOperationException(user + " is not connected");
                return _connections[user];
            }
        }

        /// <summary>The user signs in (and so is online) and the command runs as that user.</summary>
        private static IPrincipal SignIn(string user)
        {
            // Passing true to Membership.GetUser updates the user's last-activity time, which is
            // what marks the user online.
            if (Membership.GetUser(user, true) == null) throw new ArgumentException("unknown user " + user);
            var principal = new GenericPrincipal(new GenericIdentity(user), Roles.GetRolesForUser(user));
            // Setting the thread principal makes every CMS call later in the same command run as
            // this user.
            Thread.CurrentPrincipal = principal;
            return principal;
        }

        private void Push(string user, string method, object[] args)
        {
            // The count goes up before the print, so WaitForQuiet sees the push even while the
            // line is still being written.
            Interlocked.Increment(ref _pushes);
            // String arguments print as they are and the rest as JSON, for example "alice <-
            // create {...}".
            Print(user + " <- " + method + " " + string.Join(" ", args.Select(a => a as string ?? JsonConvert.SerializeObject(a))));
        }

        /// <summary>
        /// Prints a "module" line per registered module view model, a "component" line per
        /// [Component] class, and an "admin" line per admin-menu plug-in.
        /// </summary>
        private void Shell(string user)
        {
            SignIn(user);
            var moduleTable = ServiceLocator.Current.GetInstance<ModuleTable>();
            foreach (var module in moduleTable.GetModules())
            {
                Print("module " + JsonConvert.SerializeObject(module.CreateViewModel(moduleTable, null)));
            }
            foreach (var type in LoadedClasses.All.Where(t => t.IsDefined(typeof(ComponentAttribute), false)))
            {
                // Each component class is built through its parameterless constructor.
                var component = (ComponentDefinitionBase)Activator.CreateInstance(type);
                Print("component " + component.WidgetType + ": " + component.Title + " - " + component.Description);
            }
            foreach (var type in LoadedClasses.All)
            {
                foreach (GuiPlugInAttribute plugIn in type.GetCustomAttributes(typeof(GuiPlugInAttribute), false).Where(p => ((GuiPlugInAttribute)p).Area.HasFlag(PlugInArea.AdminMenu)))
                {
                    // Without a DisplayName, the name is the localized
                    // "<LanguagePath>/displayname".
                    var name = plugIn.DisplayName ?? LocalizationService.Current.GetString(plugIn.LanguagePath + "/displayname");
                    Print("admin " + name + " " + Paths.ToResource(type, plugIn.UrlFromModuleFolder));
                }
            }
        }

        /// <summary>
        /// Sends one request through HttpRuntime as the given user and prints the status, any
        /// Content-Range header, and the body or a short error. It then stores the page's hidden
        /// inputs for the next post to the same url.
        /// </summary>
        private void Request(string user, string verb, string url, string range, string form)
        {
            SignIn(user);
            var key = user + " " + url;
            if (form != null)
            {
                string hidden;
                lock (_hiddenFields) _hiddenFields.TryGetValue(key, out hidden);
                // Stored hidden fields go first: with hidden "a=1" and form "Save=Save", the body
                // becomes "a=1&Save=Save".
                form = string.IsNullOrEmpty(hidden) ? form : hidden + "&" + form;
            }
            // The url splits at the first "?" only. The leading "/" is dropped because
            // HostWorkerRequest adds it back.
            var parts = url.Split(new[] { '?' }, 2);
            var request = new HostWorkerRequest(parts[0].TrimStart('/'), parts.Length > 1 ? parts[1] : "", verb, user,
                range, form == null ? null : Encoding.UTF8.GetBytes(form));
            HttpRuntime.ProcessRequest(request);
            // Waits at most 60 seconds for EndOfRequest; after that, whatever body has arrived is
            // printed.
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            var body = Encoding.UTF8.GetString(request.Body.ToArray());
            Print("HTTP " + request.Status);
            if (request.Headers.ContainsKey("Content-Range")) Print("Content-Range: " + request.Headers["Content-Range"]);
            // An error status with a matching error page prints as "heading: message", for example
            // "EPiServer.Core.AccessDeniedException: Access denied", in place of the whole page.
            var error = Regex.Match(body, "<h1>(.*?)</h1>\\s*<h2 class=\"exceptionMessage\">(.*?)</h2>", RegexOptions.Singleline);
            Print(request.Status >= 400 && error.Success ? error.Groups[1].Value + ": " + WebUtility.HtmlDecode(error.Groups[2].Value) : body);
            // Every hidden input that has a name is kept; a missing value gives an empty one.
            // Values are HTML-decoded and then URL-encoded.
            var fields = Regex.Matches(body, "<input[^>]*type=\"hidden\"[^>]*>").Cast<Match>()
                .Select(m => new { Name = Regex.Match(m.Value, "name=\"([^\"]*)\""), Value = Regex.Match(m.Value, "value=\"([^\"]*)\"") })
                .Where(f => f.Name.Success)
                .Select(f => f.Name.Groups[1].Value + "=" + HttpUtility.UrlEncode(WebUtility.HtmlDecode(f.Value.Groups[1].Value)));
            // The entry is replaced after every request, even with an empty string when the page
            // has no hidden inputs.
            lock (_hiddenFields) _hiddenFields[key] = string.Join("&", fields);
        }

        /// <summary>Waits until no push, no mail and no pool thread has been busy for a short while (bounded).</summary>
        private void WaitForQuiet()
        {
            // Polls every 50 ms and returns once Activity() has not changed and no pool worker has
            // been busy for more than 300 ms. For example, a change seen at 150 ms with quiet
            // afterwards returns at about 500 ms. The wait never lasts beyond 10 seconds.
            var watch = Stopwatch.StartNew();
            var lastChange = TimeSpan.Zero;
            var last = Activity();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
                var now = Activity();
                if (now != last || BusyWorkers() > 0)
                {
                    last = now;
                    lastChange = watch.Elapsed;
                }
                else if (watch.Elapsed - lastChange > TimeSpan.FromMilliseconds(300)) return;
            }
        }

        /// <summary>
        /// A new push or a new mail file changes this string.
        /// </summary>
        private string Activity() { return _pushes + ":" + Directory.GetFiles(_mailFolder).Length; }

        private static int BusyWorkers()
        {
            int maxWorkers, available, ports;
            ThreadPool.GetMaxThreads(out maxWorkers, out ports);
            ThreadPool.GetAvailableThreads(out available, out ports);
            // Worker threads in use are the maximum minus the available ones; the completion-port
            // counts are ignored.
            return maxWorkers - available;
        }
    }

    /// <summary>
    /// Only the Properties dictionary is implemented, for the OWIN startup called in Host.Start.
    /// </summary>
    public class AppBuilder : IAppBuilder
    {
        public AppBuilder() { Properties = new Dictionary<string, object>(); }
        public IDictionary<string, object> Properties { get; private set; }
    }

    /// <summary>Each request runs as the user the host names in its X-Example-User header.</summary>
    public class HostUserModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                // HostWorkerRequest sets this header to the user named in the command.
                var user = application.Request.Headers["X-Example-User"];
                // Requests without the header keep whatever user ASP.NET gave them.
                if (string.IsNullOrEmpty(user)) return;
                // Both the request's user and the thread principal get the user's roles from the
                // role provider.
                application.Context.User = Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(user), Roles.GetRolesForUser(user));
            };
        }

        public void Dispose() { }
    }

    /// <summary>
    /// An in-memory request. The response is collected into Status, Headers and Body, and Done is
    /// set when ASP.NET ends the request.
    /// </summary>
    public class HostWorkerRequest : SimpleWorkerRequest
    {
        private readonly string _page, _verb, _user, _range;
        private readonly byte[] _body;

        /// <summary>
        /// TextWriter.Null receives no output here, because the overrides below capture the
        /// response.
        /// </summary>
        public HostWorkerRequest(string page, string query, string verb, string user, string range, byte[] body) : base(page, query, TextWriter.Null)
        {
            _page = page;
            _verb = verb;
            _user = user;
            _range = range;
            _body = body;
            Done = new ManualResetEvent(false);
            Headers = new Dictionary<string, string>();
            Body = new MemoryStream();
        }

        public ManualResetEvent Done { get; private set; }
        public int Status { get; private set; }
        public Dictionary<string, string> Headers { get; private set; }
        public MemoryStream Body { get; private set; }

        public override string GetHttpVerbName() { return _verb; }
        /// <summary>
        /// Adds back the leading "/" that Request removed from the page path.
        /// </summary>
        public override string GetUriPath() { return "/" + _page; }
        public override string GetFilePath() { return GetUriPath(); }
        public override string GetPathInfo() { return ""; }

        public override string GetKnownRequestHeader(int index)
        {
            // Range comes from the command, and content type and length are reported only when
            // there is a body, so a GET carries neither and a post is parsed as a form.
            if (index == HeaderRange) return _range;
            if (index == HeaderContentType && _body != null) return "application/x-www-form-urlencoded";
            if (index == HeaderContentLength && _body != null) return _body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }

        public override string GetUnknownRequestHeader(string name) { return name == "X-Example-User" ? _user : base.GetUnknownRequestHeader(name); }
        /// <summary>
        /// X-Example-User is the only header outside the known set that the request carries.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders() { return new[] { new[] { "X-Example-User", _user } }; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        /// <summary>
        /// The whole body is preloaded, so there is never more to read.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        /// <summary>
        /// Response headers are stored by name; a later header with the same name replaces the
        /// earlier one.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
        public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
        /// <summary>
        /// Releases Request, which waits on Done.
        /// </summary>
        public override void EndOfRequest() { Done.Set(); }
    }
}
