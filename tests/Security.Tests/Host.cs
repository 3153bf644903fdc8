// Test helpers: the licence-server stand-in started on this machine, Revit files in the stand-in's
// format, and the Revit host's part (a stand-in UIApplication and ExternalCommandData).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Starts stubs/licence-server with one user and the DynaOne product published at 2.0.0, and
    /// points the library at it through BRIMETO_LICENSING_HOST.
    /// </summary>
    public sealed class LicenceServer : IDisposable
    {
        public const string DynaOneUuid = "5d0f8b1e-3c2a-4e7b-9f41-2a6c8d7e0b13";
        public const string Email = "ann@firm.example";
        public const string Token = "424242";
        private readonly Process process;

        public LicenceServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string dir = Temp.NewDirectory();
            ReportsFile = Path.Combine(dir, "reports.txt");
            string script = Path.Combine(Temp.RepoRoot, "stubs", "licence-server", "licence_server.py");
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{script}\" --port {Port} --cert \"{dir}/cert.pem\" --key \"{dir}/key.pem\" --user {Email}:{Token}:Ann --app {DynaOneUuid}:DynaOne:2.0.0:revit --app 0a1b2c3d-0000-4000-8000-000000000001:OtherApp:1.0.0 --reports \"{ReportsFile}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // The server prints its banner once it listens.
            while (!process.StandardOutput.ReadLine().StartsWith("licence server")) { }

            // The stand-in's certificate is self-signed, made for localhost; only the tests trust
            // it, in the user store of .ci/test's fresh HOME (HttpClient ignores ServicePointManager).
            Process.Start(new ProcessStartInfo("cert-sync", $"--quiet --user \"{dir}/cert.pem\"") { UseShellExecute = false }).WaitForExit();
            Use();
        }

        public int Port { get; }

        /// <summary>Where the stand-in appends the error and feedback reports it accepts.</summary>
        public string ReportsFile { get; }

        public string Reports => File.Exists(ReportsFile) ? File.ReadAllText(ReportsFile) : "";

        /// <summary>Points the library at this server again after a test pointed it elsewhere.</summary>
        public void Use() => Environment.SetEnvironmentVariable("BRIMETO_LICENSING_HOST", "localhost:" + Port);

        /// <summary>Points the library at a closed port of this machine: no server answers.</summary>
        public static void UseNoServer() => Environment.SetEnvironmentVariable("BRIMETO_LICENSING_HOST", "127.0.0.1:1");

        public void Dispose()
        {
            try { process.Kill(); } catch { }
        }
    }

    [CollectionDefinition("licence server")]
    public class LicenceServerCollection : ICollectionFixture<LicenceServer> { }

    public static class Temp
    {
        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Directory.Build.props"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string NewDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a Revit file in the stand-in's format (see stubs/Revit/Document.cs).</summary>
        public static string RevitFile(string dir, string name, string format = "2024", string extra = "")
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, $"{{ \"Format\": \"{format}\"{extra} }}");
            return path;
        }
    }

    public static class Revit
    {
        /// <summary>What Revit hands a command: the UI application of a running Revit 2024 with no document open.</summary>
        public static ExternalCommandData CommandData()
            => new ExternalCommandData { Application = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) };

        /// <summary>Lets the host go idle until no external event is pending.</summary>
        public static void Idle(ExternalCommandData data)
        {
            while (data.Application.RunPendingExternalEvents() > 0) Thread.Sleep(10);
        }
    }
}
