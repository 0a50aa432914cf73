using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace EPiServer.ContentCollaboration.Tests
{
    /// <summary>Runs the example host over a copy of its web root with commands on standard input.</summary>
    public class ExampleHostRun
    {
        private static readonly string Repository = FindRepository();

        public ExampleHostRun()
        {
            Root = Path.Combine(Path.GetTempPath(), "cc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
            File.Copy(Path.Combine(Repository, "example", "wwwroot", "App_Data", "site.xml"), Path.Combine(Root, "App_Data", "site.xml"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(Root, "web.config"),
                File.ReadAllText(Path.Combine(Repository, "example", "wwwroot", "web.config")).Replace("port=\"2525\"", "port=\"" + port + "\""));
        }

        public string Root { get; private set; }
        public List<string> Output { get; private set; }
        public string Log { get; private set; }

        public string[] Mails
        {
            get { return Directory.GetFiles(Path.Combine(Root, "App_Data", "mail")).Select(File.ReadAllText).ToArray(); }
        }

        private static string FindRepository()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "example"))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
            return directory;
        }

        /// <summary>Runs the commands; the host ends when its input ends (bounded wait).</summary>
        public List<string> Run(params string[] commands)
        {
            var configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            var exe = Path.Combine(Repository, "example", "bin", configuration, "net48", "ExampleHost.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Root + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                foreach (var command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.Close();
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException("The example host did not end: " + output.Result);
                }
                Log = error.Result;
                Output = output.Result.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
                return Output;
            }
        }

        /// <summary>The pushes a user received with that client method and action.</summary>
        public List<string> Pushes(string user, string action)
        {
            return Output.Where(l => l.StartsWith(user + " <- ") && l.Contains("\"" + action + "\"")).ToList();
        }
    }
}
