using System.Diagnostics;
using System.Net.Sockets;

namespace VaultConnector.Tests
{
    /// <summary>Runs one of the stand-ins in stubs/ (built beside the tests) on the given addresses until disposed.</summary>
    internal sealed class StandIn : IDisposable
    {
        readonly Process _process;

        internal StandIn(string name, params string[] urls)
        {
            // AppContext.BaseDirectory sits three folders below the test project, as in
            // bin/config/framework.
            var testProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
            var stubs = Path.GetFullPath(Path.Combine(testProject, "../../stubs"));
            // Any name other than VaultStandIn gets the Key Vault seed.
            var seed = name == "VaultStandIn" ? "vault-seed.json" : "keyvault-seed.json";
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(stubs, name, Path.GetRelativePath(testProject, AppContext.BaseDirectory), name + ".dll"),
                    "--urls", string.Join(';', urls), "--seed", Path.Combine(stubs, seed), "--Logging:LogLevel:Default=Warning" },
            };
            _process = Process.Start(start)!;
            foreach (var uri in urls.Select(url => new Uri(url)))
            {
                WaitForPort(uri.Host, uri.Port);
            }
        }

        /// <summary>
        /// Retries every 100 ms. After 300 tries, or once the process has exited, the filter no
        /// longer matches and the SocketException escapes the constructor.
        /// </summary>
        void WaitForPort(string host, int port)
        {
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient(host, port);
                    return;
                }
                catch (SocketException) when (tries < 300 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
