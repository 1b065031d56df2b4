using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using IxtaDor;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxtaDor.Tests
{
    /// <summary>
    /// A temporary site folder (cm-setup/, log/, sync-v2/) that the program is run on through Main,
    /// in this process, with the program's own App.config and the given settings changed.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        private static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "ixtador-tests-" + Environment.ProcessId + ".config");

        static Site()
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", ConfigFile);
        }

        /// <summary>
        /// Eight hex characters that Write puts in place of SITE, so each test's rows reach the
        /// shared stub process under a site name of their own.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N").Substring(0, 8);

        public string Root { get; } = Directory.CreateTempSubdirectory("site-").FullName;

        public Site()
        {
            foreach (string folder in new[] { "cm-setup", "log", "sync-v2" }) Directory.CreateDirectory(Path.Combine(Root, folder));
        }

        public string File(string relativePath) => Path.Combine(Root, relativePath);

        public string Write(string relativePath, string json)
        {
            System.IO.File.WriteAllText(File(relativePath), json.Replace("SITE", Id));
            return File(relativePath);
        }

        public JObject Meta => JObject.Parse(System.IO.File.ReadAllText(File("cm-setup/satin-site-meta.json")));

        /// <summary>Runs Main with path=Root and returns what it printed.</summary>
        public string Run(params (string Key, string Value)[] settings)
        {
            // Reloaded from the build output on each run, so a setting changed by an earlier Run
            // goes back to its App.config value; Single throws if a key is absent or appears
            // twice.
            XDocument config = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Program.dll.config"));
            foreach (var (key, value) in settings)
            {
                config.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            }
            config.Save(ConfigFile);
            // Without the refresh, ConfigurationManager keeps giving the appSettings it read
            // earlier.
            ConfigurationManager.RefreshSection("appSettings");
            return RunMain("path=" + Root);
        }

        public static string RunMain(params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is non-public, so it is found by reflection; an exception it throws arrives
                // wrapped in TargetInvocationException, after the finally block has restored the
                // console.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>Starts the stand-ins of stubs/ for the tests that need the two servers.</summary>
    public sealed class StandIns : IDisposable
    {
        private readonly Process process;

        public StandIns()
        {
            // A server already answering on 8111 is reused, and process stays null, so Dispose
            // leaves that server running.
            if (Listening()) return;
            // Output is redirected and read in the background, so the stub's per-request log lines
            // don't mix into the test console and don't fill the pipe and block the stub.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Stubs.dll") + "\"") { RedirectStandardOutput = true });
            process.BeginOutputReadLine();
            // Polls up to 100 times at 100 ms, about 10 seconds, and returns even if the port
            // never opens.
            for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
        }

        private static bool Listening()
        {
            try
            {
                // Checking 8111 alone is enough, because the stub opens both ports from one
                // listener.
                using (var socket = new TcpClient("127.0.0.1", 8111)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
        }
    }

    /// <summary>
    /// xUnit creates one StandIns for all tests in this collection and disposes it after the last
    /// of them.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
