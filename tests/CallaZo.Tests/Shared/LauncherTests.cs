using System.Collections.Concurrent;
using System.IO;
using System.Net;
using CallaZo.Shared.Comms.Server;
using CallaZo.Tests.Support;
using Xunit;

namespace CallaZo.Tests.Shared
{
    public class LauncherTests
    {
        private sealed class RibbonRoute : IHttpRouteHandler
        {
            public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
            public string Method => "POST";
            public string Path => "/ribbon-command";

            public void Handle(HttpListenerRequest request, HttpListenerResponse response)
            {
                Received.Enqueue(new StreamReader(request.InputStream).ReadToEnd());
                HttpResponseHelper.WriteJson(response, 202, new { queued = true });
            }
        }

        [Theory]
        [InlineData("PartReplacement")]
        [InlineData("AssemblyInspection")]
        public void Launcher_posts_its_command_and_reports_a_missing_add_in(string command)
        {
            var route = new RibbonRoute();
            var server = new MCPCommandServer(new CommandDispatcher("test"));
            server.RegisterHandler(route);
            server.Start();
            try
            {
                var run = Processes.Run("NxHost.exe", command + ".dll");
                Assert.Equal(0, run.ExitCode);
                Assert.Equal(new[] { command }, route.Received.ToArray());
            }
            finally
            {
                server.Stop();
            }

            var offline = Processes.Run("NxHost.exe", command + ".dll");
            Assert.Equal(1, offline.ExitCode);
            Assert.Contains("CallaZo is not responding", offline.Output);
        }
    }
}
