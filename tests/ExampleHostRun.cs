/*
 * Drives the example host as a child process for the tests. The constructor lays a private web
 * root in the temp folder, Configure may rewrite the module settings there, and Start launches the
 * host under mono with that root. Send writes commands to the host's standard input as lines. Its
 * standard output lines and standard error text are gathered on reader threads under locks.
 * WaitFor polls the gathered lines while the host runs. Finish closes input, waits for exit and
 * snapshots Output and Log, which Pushes and the tests then read; Run bundles Start, Send and
 * Finish for runs that need no answer midway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace EPiServer.ContentCollaboration.Tests
{
    /// <summary>Runs the example host over a copy of its web root with commands on standard input.</summary>
    public class ExampleHostRun
    {
        /// <summary>
        /// Resolved once per test process; every run reads its templates and the host executable
        /// from this directory.
        /// </summary>
        private static readonly string Repository = FindRepository();

        public ExampleHostRun()
        {
            // A fresh GUID per instance keeps runs apart, so each test sees only its own settings,
            // site data and mail.
            Root = Path.Combine(Path.GetTempPath(), "cc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
            File.Copy(Path.Combine(Repository, "example", "wwwroot", "App_Data", "site.xml"), Path.Combine(Root, "App_Data", "site.xml"));
            // Binding port 0 on loopback lets the system pick a free port. The listener stops at
            // once so the host can take that port, and the number replaces the port="2525"
            // attribute in the copied web.config.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(Root, "web.config"),
                File.ReadAllText(Path.Combine(Repository, "example", "wwwroot", "web.config")).Replace("port=\"2525\"", "port=\"" + port + "\""));
        }

        private readonly List<string> _lines = new List<string>();
        private readonly StringBuilder _log = new StringBuilder();
        private Process _process;

        /// <summary>
        /// Used by the tests as parentFeedId when listing the top-level statuses of a content.
        /// </summary>
        public const string FeedRoot = "6F31B1E0-55C1-48E0-A771-BF415DC601CE";
        public const string Stores = "/modules/EPiServer.ContentCollaboration/stores/";

        public string Root { get; private set; }

        /// <summary>Lays the module's settings file with a change before the host starts.</summary>
        public void Configure(string setting, string value)
        {
            // Must run before Start, because the host only finds the file once it exists. Every
            // attribute named setting in the template gets the new value, and setting is placed in
            // the regular expression as given. When nothing matches, the template is copied
            // unchanged.
            var folder = Path.Combine(Root, "modules", "EPiServer.ContentCollaboration");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ContentCollaboration.config"),
                Regex.Replace(File.ReadAllText(Path.Combine(Repository, "src", "ContentCollaboration.config")), setting + "=\"[^\"]*\"", setting + "=\"" + value + "\""));
        }
        /// <summary>
        /// Null until Finish has run, so Pushes and the assertions must come after Finish.
        /// </summary>
        public List<string> Output { get; private set; }
        public string Log { get; private set; }

        public string[] Mails
        {
            // Reads every file in App_Data/mail of this root; Directory.GetFiles throws if that
            // folder was never created.
            get { return Directory.GetFiles(Path.Combine(Root, "App_Data", "mail")).Select(File.ReadAllText).ToArray(); }
        }

        private static string FindRepository()
        {
            // Each step trims a trailing slash first, so GetDirectoryName climbs one level instead
            // of only dropping the slash.
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "example"))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
            return directory;
        }

        /// <summary>Starts the host, sends the commands, and waits (bounded) until it ends at the end of its input.</summary>
        public List<string> Run(params string[] commands)
        {
            Start();
            Send(commands);
            return Finish();
        }

        public void Start()
        {
            // Picks the host build matching the test build: a /Release/ segment in the test
            // binaries' path means Release, anything else Debug.
            var configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            var exe = Path.Combine(Repository, "example", "bin", configuration, "net48", "ExampleHost.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Root + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            });
            _lines.Clear();
            _log.Clear();
            // The handlers run on reader threads, hence the locks shared with WaitFor and Finish.
            // Empty stdout lines are dropped, while every stderr line is kept.
            _process.OutputDataReceived += (sender, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Send(params string[] commands)
        {
            // Flushing after the batch lets the host see the commands before a following WaitFor
            // polls for their results.
            foreach (var command in commands) _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Polls the output (bounded) for a line that matches and returns it.</summary>
        public string WaitFor(Func<string, bool> match)
        {
            // Searches the whole buffer on each pass, so a line matched earlier is returned again.
            // Waits up to 60 seconds in 50 ms steps, then throws with every line gathered so far.
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                lock (_lines)
                {
                    var line = _lines.FirstOrDefault(match);
                    if (line != null) return line;
                }
                System.Threading.Thread.Sleep(50);
            }
            lock (_lines) throw new TimeoutException("No expected line in:\n" + string.Join("\n", _lines));
        }

        public string WaitFor(string text) { return WaitFor(l => l.Contains(text)); }

        public List<string> Finish()
        {
            // Closing input tells the host to end; it then has 180 seconds before it is killed and
            // the run fails.
            _process.StandardInput.Close();
            if (!_process.WaitForExit(180000))
            {
                _process.Kill();
                throw new TimeoutException("The example host did not end");
            }
            // The parameterless wait also waits for the asynchronous readers to deliver the last
            // lines, so the snapshots below are complete.
            _process.WaitForExit();
            lock (_lines) Output = _lines.ToList();
            lock (_log) Log = _log.ToString();
            _process.Dispose();
            return Output;
        }

        /// <summary>The Id of the feed item or subscription in a pushed or returned line.</summary>
        public static string Id(string line) { return Regex.Match(line, "\"Id\":\"([0-9a-f-]{36})\"").Groups[1].Value; }

        /// <summary>The pushes a user received with that client method and action.</summary>
        public List<string> Pushes(string user, string action)
        {
            // Matches pushed lines such as "alice <- BroadCast {"type":"create"...", whose text
            // holds the action in quotes anywhere after the user prefix.
            return Output.Where(l => l.StartsWith(user + " <- ") && l.Contains("\"" + action + "\"")).ToList();
        }
    }
}
