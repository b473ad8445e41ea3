/*
 * Tests ActivationClient against the refusing stub server and against a port with no listener. It
 * also checks that the machine code is computed locally as 32 lowercase hex characters and is
 * repeatable. Each test gives its ActivationManager a file inside the temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using FileBatchFinder.Services;
using FileBatchFinder.Stubs;
using Xunit;

namespace FileBatchFinder.Tests
{
    public class ActivationClientTests : TempFolder
    {
        private static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port; the port is released before being
            // returned, so it is only likely to stay free.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ActivateAndRefreshAreRefusedByTheServer()
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            using var server = new ActivationServer(url);
            var client = new ActivationClient(url, "YOUR_APP_ID", new ActivationManager(PathOf(".fbf_cfg")));

            foreach (var result in new[] { client.Activate("ABCD-1234"), client.RefreshStatus() })
            {
                Assert.Equal(false, result["success"]);
                Assert.False(string.IsNullOrEmpty(result["message"] as string));
            }
        }

        [Fact]
        public void ClosedPortReturnsConnectionFailureWithoutThrowing()
        {
            // Nothing listens on this port, so the connection fails with HttpRequestException and
            // Post returns its "无法连接服务器" failure instead of throwing. The URL also has no trailing
            // slash here.
            var client = new ActivationClient($"http://127.0.0.1:{FreePort()}", "YOUR_APP_ID", new ActivationManager(PathOf(".fbf_cfg")));

            var result = client.RefreshStatus();

            Assert.Equal(false, result["success"]);
            Assert.Contains("无法连接", (string)result["message"]);
        }

        [Fact]
        public void MachineCodeIsStableMd5Hex()
        {
            // Port 1 is never contacted: GetMachineCode makes no request.
            var client = new ActivationClient("http://127.0.0.1:1", "YOUR_APP_ID", new ActivationManager(PathOf(".fbf_cfg")));

            string code = client.GetMachineCode();

            Assert.Matches("^[0-9a-f]{32}$", code);
            Assert.Equal(code, client.GetMachineCode());
        }
    }
}
