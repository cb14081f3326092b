using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace IXNETRO.Library.Tests
{
    /// <summary>
    /// Starts the example site with the README's start command on a free port, with the tests'
    /// own service classes (SiteServices.dll) deployed into its bin/, and stops it at the end.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly string BaseUrl;
        public readonly string TestsFolder;
        /// <summary>
        /// Decompression is off, so gzip answers arrive as raw bytes and a test can read
        /// Content-Encoding and unzip them itself.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None });
        private readonly string m_example;

        public SiteFixture()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "example", "start.sh")))
                root = root.Parent;
            m_example = Path.Combine(root.FullName, "example");
            TestsFolder = Path.Combine(root.FullName, "tests");
            Directory.CreateDirectory(Path.Combine(m_example, "bin"));
            // Overwrite is true, so a DLL left by an earlier run is replaced.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiteServices.dll"), Path.Combine(m_example, "bin", "SiteServices.dll"), true);

            var port = FreePort();
            var output = Run("bash", "start.sh " + port);
            // Output holds stdout then stderr, so the exception message carries both.
            if (!output.Contains("Example site on"))
                throw new InvalidOperationException("The example site did not start: " + output);
            BaseUrl = "http://127.0.0.1:" + port + "/";
        }

        private static int FreePort()
        {
            // The first candidate lies between 20000 and 39999. Each step moves by 2 so that pairs
            // never overlap. A pair counts only when both port and port+1 can be bound on
            // loopback.
            for (var port = 20000 + new Random().Next(20000); ; port += 2)
            {
                try
                {
                    var first = new TcpListener(IPAddress.Loopback, port);
                    var second = new TcpListener(IPAddress.Loopback, port + 1);
                    first.Start();
                    second.Start();
                    // Both listeners are stopped before returning, so the site can bind the ports.
                    first.Stop();
                    second.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        private string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = m_example, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // ReadToEnd on stdout returns once the process closes it; stderr is then read and
                // appended.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public string Get(string pathAndQuery)
        {
            // Result blocks the test thread. GetStringAsync fails on a non-success status, which
            // surfaces as an AggregateException.
            return Client.GetStringAsync(BaseUrl + pathAndQuery).Result;
        }

        public void Dispose()
        {
            // bash -c is used so that the glob and $(...) expand inside the example folder, the
            // working directory.
            Run("bash", "-c \"kill $(cat run/*.pid)\"");
            File.Delete(Path.Combine(m_example, "bin", "SiteServices.dll"));
        }
    }
}
