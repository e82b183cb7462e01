using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BelsaRen.Common;
using BelsaRen.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelsaRen.Tests
{
    public class FinderEventTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public FinderEventTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Config.FinderEventsUrl = $"http://127.0.0.1:{port}/events/";
            _listener.Prefixes.Add(Config.FinderEventsUrl);
            _listener.Start();
        }

        public void Dispose()
        {
            Config.IsRunInDemo = false;
            _listener.Close();
        }

        [Fact]
        public async Task FailEventArrivesWithItsFields()
        {
            Config.Channel = "web";
            FinderUtils.InitUserUniqueId();
            var received = _listener.GetContextAsync();

            var sent = FinderUtils.SendInstallFailEventAsync(12.5, 3, "bad signature");
            var context = await received;
            var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.Close();
            await sent;

            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.Equal("install_fail", (string)body["event"]);
            Assert.Equal(FinderUtils.UserUniqueId, (string)body["user_unique_id"]);
            Assert.Equal("web", (string)body["channel"]);
            Assert.Equal(12.5, (double)body["download_seconds"]);
            Assert.Equal(3, (double)body["install_seconds"]);
            Assert.Equal("bad signature", (string)body["reason"]);
        }

        [Fact]
        public async Task DemoRunSendsNothing()
        {
            Config.IsRunInDemo = true;
            var received = _listener.GetContextAsync();

            await FinderUtils.SendInstallInitEventAsync();

            Assert.NotSame(received, await Task.WhenAny(received, Task.Delay(500)));
        }

        [Fact]
        public async Task UnreachableServerIsLoggedNotThrown()
        {
            _listener.Stop();

            await FinderUtils.SendInstallCancelEventAsync(1, 0);
        }
    }
}
