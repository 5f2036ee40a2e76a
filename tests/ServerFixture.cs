using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Starts the program with the README's start command (start.sh) on a free loopback port, with a fresh vault data
    /// folder seeded from the sample vault, and stops it at the end.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly Process _process;
        public string BaseUrl { get; private set; }
        public string DataPath { get; private set; }

        public ServerFixture()
        {
            string root = FindRoot();
            int port = FreePort();
            string run = Path.Combine(Path.GetTempPath(), "backend-tests-" + port);
            DataPath = Path.Combine(run, "vaultdata");
            if (Directory.Exists(run)) { Directory.Delete(run, true); }
            Directory.CreateDirectory(run);
            // The preview cache lives under the web root: the tests start from an empty one.
            string cache = Path.Combine(root, "src", "EPDMWebLink", "Cache");
            if (Directory.Exists(cache)) { Directory.Delete(cache, true); }
            var info = new ProcessStartInfo("bash", "start.sh " + port) { WorkingDirectory = root, UseShellExecute = false };
            info.EnvironmentVariables["SKIP_BUILD"] = "1";
            info.EnvironmentVariables["RUN_DIR"] = run;
            info.EnvironmentVariables["VAULT_DATA_PATH"] = DataPath;
            _process = Process.Start(info);
            BaseUrl = "http://127.0.0.1:" + port;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                Func<bool> up = () =>
                {
                    try
                    {
                        return (int)client.GetAsync(BaseUrl + "/Session/Login").Result.StatusCode < 500;
                    }
                    catch (Exception) { return false; }
                };
                if (!Until(up, 122, 500)) { throw new Exception("The program did not start"); }
            }
        }

        /// <summary>A client with its own cookies (one browser), not following redirects.</summary>
        public Client NewClient()
        {
            return new Client(BaseUrl);
        }

        /// <summary>A client logged in to the sample vault.</summary>
        public Client LoggedIn(string user = "admin", string password = "admin")
        {
            var client = NewClient();
            Assert.Contains("\"user\"", client.Login(user, password).Body);
            return client;
        }

        /// <summary>Tries done up to tries times, delayMs apart, until it holds: whether it did.</summary>
        public static bool Until(Func<bool> done, int tries, int delayMs)
        {
            for (int i = 0; ; i++)
            {
                if (done()) { return true; }
                if (i + 1 >= tries) { return false; }
                Thread.Sleep(delayMs);
            }
        }

        /// <summary>The checkout's root folder (the one holding start.sh).</summary>
        public static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh"))) { dir = Path.GetDirectoryName(dir); }
            return dir;
        }

        /// <summary>The bytes of a file of the sample vault's definition (its first version; "v2/..." its second).</summary>
        public static byte[] SampleFile(string path)
        {
            return File.ReadAllBytes(Path.Combine(FindRoot(), "stubs/EPDM.Interop.epdm/SampleVault/files", path));
        }

        // A port free for the web server whose fastcgi port (PORT+1000, see start.sh) is free too.
        private static int FreePort()
        {
            for (int port = new Random().Next(20000, 40000); ; port++)
            {
                try
                {
                    foreach (int p in new[] { port, port + 1000 })
                    {
                        var listener = new TcpListener(IPAddress.Loopback, p);
                        listener.Start();
                        listener.Stop();
                    }
                    return port;
                }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            try
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                _process.WaitForExit(10000);
                Directory.Delete(Path.GetDirectoryName(DataPath), true);
            }
            catch (Exception) { }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
