/*
 * Starts a local server process for the "Server" test collection, waits until it answers a ping,
 * then writes its URL and the master credentials into the settings so the library code under test
 * talks to it. Because of the collection definition, xUnit builds one fixture, hands that same
 * instance to every test class marked with the collection, and disposes it after them. Get serves
 * both the startup poll and the tests' own requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElbeZo_Office_Plugin_Library.Common;
using Xunit;

namespace TalvaVex.Tests
{
    /// <summary>
    /// The name "Server" links this definition to each test class marked [Collection("Server")],
    /// and those classes receive the shared ServerFixture through their constructors.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Starts the server replacement (ElbeZoServer.exe from the test output) once for the tests of the "Server"
    /// collection on a free port, with its data in the test root, and points the settings at it with a master user.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string UserName = "master";
        public const string Password = "master123";
        private readonly Process _process;

        public ServerFixture()
        {
            // Runs first so the per-run folder and settings file exist before DataFolder is
            // derived from Root and before any setting is written.
            TestEnvironment.Init();
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped again so the server process can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            DataFolder = Path.Combine(TestEnvironment.Root, "server");
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElbeZoServer.exe");
            // The data folder is quoted so a temp path containing spaces still arrives as one
            // argument.
            var arguments = port + " \"" + DataFolder + "\"";
            // The Mono.Runtime type only resolves under Mono. There the executable is launched
            // through the mono command, with its path as the first argument.
            var onMono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(info);
            // The redirected streams are drained asynchronously into Trace. An undrained pipe can
            // fill up and block the child process.
            _process.OutputDataReceived += (s, e) => Trace.WriteLine(e.Data);
            _process.ErrorDataReceived += (s, e) => Trace.WriteLine(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Polls every 200 ms for up to 30 seconds. Get returns null while the port refuses
            // connections, so the loop keeps waiting until the reply is exactly "ok".
            var until = DateTime.UtcNow.AddSeconds(30);
            while (Get("ping") != "ok")
            {
                if (_process.HasExited || DateTime.UtcNow > until)
                {
                    throw new InvalidOperationException("The server replacement did not start at " + Url);
                }
                Thread.Sleep(200);
            }
            // Settings are written only after the server answers, so no test starts with a URL
            // that has nothing behind it.
            Settings.SetSettingItem("ServerUrl", Url);
            Settings.SetSettingItem("UserName", UserName);
            Settings.SetSettingItem("Password", Password);
        }

        public string Url { get; }

        public string DataFolder { get; }

        /// <summary>The server's answer to GET url (relative to the server), null when it cannot be reached.</summary>
        public string Get(string relativeUrl)
        {
            // Only WebException is caught, so a refused connection and an HTTP error status both
            // give null. Any other exception propagates.
            try
            {
                using (var client = new WebClient())
                {
                    return client.DownloadString(Url + relativeUrl);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Kill throws on a process that has already exited, so it is guarded. Dispose always
            // runs.
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}
