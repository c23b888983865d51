/*
 * Starts a helper web app from a stubs folder above the test output as a separate dotnet process
 * on a free loopback port. StartAsync hands back the app's URL once it answers HTTP, and Dispose
 * kills the process. Tests use the URL to feed the host, such as the news feed in TestHost, or to
 * fetch data from it, such as SAML metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>A stand-in of stubs/ (built beside the tests) run as its own process on a free port of 127.0.0.1; ended when disposed.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;

        private StandIn(Process process, string url)
        {
            this.process = process;
            this.Url = url;
        }

        public string Url { get; }

        public static async Task<StandIn> StartAsync(string name, params string[] args)
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            var root = output;
            // Walks up from the test output folder until an ancestor holds stubs/name. If none
            // does, root becomes null and the loop condition throws.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", name)))
                root = root.Parent;
            // The dll path reuses the last two folder names of the test output: tests running from
            // …/bin/A/B load stubs/name/bin/A/B/name.dll.
            var dll = Path.Combine(root.FullName, "stubs", name, "bin", output.Parent.Name, output.Name, name + ".dll");

            int port;
            // Port 0 makes the OS pick a free port. The listener closes at the end of the block,
            // so the process can bind that port.
            using (var listener = new TcpListener(IPAddress.Loopback, 0))
            {
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }

            var url = $"http://127.0.0.1:{port}";
            // Extra arguments follow --urls and the URL; the SAML test, for example, passes --acs
            // with its callback URL.
            var standIn = new StandIn(Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", url, .. args]) { RedirectStandardOutput = true }), url);
            using var http = new HttpClient();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // Any HTTP answer counts as started, even an error status, because GetAsync
                    // throws only when it cannot get a response. Otherwise it retries every 100
                    // ms, up to 100 tries.
                    await http.GetAsync(url);
                    return standIn;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(100);
                }
            }

            standIn.Dispose();
            // Assert.Fail throws, so the test fails after the process is killed and the return
            // below is never reached.
            Assert.Fail(name + " did not start.");
            return null;
        }

        public void Dispose()
        {
            // Kill ends the process without waiting for it to exit; Dispose then releases the
            // Process object.
            this.process.Kill();
            this.process.Dispose();
        }
    }
}
