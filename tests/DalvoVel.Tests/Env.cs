/*
 * Sets up the shared environment every test class inherits. It finds the repository root by
 * walking up from the test binaries, makes one copy of stubs/site and starts one StubServer on a
 * loopback port. The server URL and a temp data folder go into environment variables before any
 * test runs. Tests run one at a time, as set by the assembly attribute.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DalvoVel.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalvoVel.Tests
{
    /// <summary>
    /// One stand-in server for the whole run, on a free 127.0.0.1 port, serving a copy of stubs/site; the program's
    /// settings (GI_UPDATER_HOSTS, GI_UPDATER_DATA) point at it before any test touches AppInfo.
    /// </summary>
    public abstract class StubTest
    {
        /// <summary>
        /// Static fields initialise in textual order: Site needs Repo, and Server needs Site.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public static readonly string Site = Copy(Path.Combine(Repo, "stubs", "site"));
        public static readonly StubServer Server = StartServer();

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "site"))) d = d.Parent;
            return d.FullName;
        }

        static StubServer StartServer()
        {
            // Binding port 0 lets the system pick a free port, which is read and then released for
            // the server.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var s = new StubServer(Site, Temp("stubdata"), port);
            s.Start();
            Environment.SetEnvironmentVariable("GI_UPDATER_HOSTS", s.Url);
            Environment.SetEnvironmentVariable("GI_UPDATER_CF", s.Url + "/no-cf");
            Environment.SetEnvironmentVariable("GI_UPDATER_DATA", Temp("data"));
            return s;
        }

        /// <summary>
        /// Reading Server forces the static setup to run before any test body.
        /// </summary>
        protected StubTest() { if (Server == null) throw new InvalidOperationException(); L.Init("en"); }

        public static string Temp(string tag)
        {
            // For example dv-app-1a2b3c4d: eight hex characters of a new GUID.
            string d = Path.Combine(Path.GetTempPath(), "dv-" + tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A fresh copy of stubs/game.</summary>
        public static string Game() { return Copy(Path.Combine(Repo, "stubs", "game")); }

        static string Copy(string from)
        {
            string to = Temp(Path.GetFileName(from));
            // Only files are copied, so empty directories in the source are not recreated.
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and its separator: game/_retail_/Wow.exe becomes
                // _retail_/Wow.exe under the copy.
                string t = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
            return to;
        }
    }
}
