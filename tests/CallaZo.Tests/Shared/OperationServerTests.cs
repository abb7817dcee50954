/*
 * Registers a fake parameters implementation with a command dispatcher, serves it through
 * MCPCommandServer beside two raw route handlers, and posts real HTTP requests to check the wire
 * format. A successful result maps to 200 with success and data, an Error result or malformed JSON
 * maps to 400 with a message, and a thrown exception maps to 500. An unknown operation name maps
 * to 404. Raw handlers receive the unparsed body and choose their own status. The server is
 * stopped in finally so the listener never outlives the test.
 */
using System;
using System.IO;
using System.Net;
using CallaZo.Shared.Comms.MCPOperations;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Server;
using CallaZo.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Shared
{
    public class OperationServerTests
    {
        /// <summary>
        /// ListParameters throws to drive the 500 path, and GetParameter succeeds only for the name
        /// "p1", so one method covers both 200 and 400.
        /// </summary>
        private sealed class Parameters : Impl_IParameters
        {
            public OperationResult ListParameters(JObject args) => throw new InvalidOperationException("boom");

            public OperationResult GetParameter(JObject args) =>
                (string)args["name"] == "p1"
                    ? OperationResult.Ok("found", new JObject { ["value"] = 42 })
                    : OperationResult.Error("Parameter '" + args["name"] + "' not found.");

            /// <summary>
            /// Ignores its arguments, so even an empty body succeeds as long as it parses.
            /// </summary>
            public OperationResult SetParameter(JObject args) => OperationResult.Ok("set");
        }

        /// <summary>
        /// Answers 202 with its own Path and the raw body, so the test can tell which handler
        /// served a request and that the body arrived unchanged.
        /// </summary>
        private sealed class EchoRoute : IHttpRouteHandler
        {
            public string Method => "POST";
            public string Path { get; set; }

            public void Handle(HttpListenerRequest request, HttpListenerResponse response)
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                HttpResponseHelper.WriteJson(response, 202, new { route = Path, body });
            }
        }

        [Fact]
        public void Operations_are_served_by_name_with_the_wire_format()
        {
            var dispatcher = new CommandDispatcher("test");
            dispatcher.RegisterImplementation(new Parameters());
            var server = new MCPCommandServer(dispatcher);
            server.RegisterHandler(new EchoRoute { Path = "/ribbon-command" });
            // An empty Path makes this handler answer the bare prefix, which the request at the
            // end of the test relies on.
            server.RegisterHandler(new EchoRoute { Path = string.Empty });
            server.Start();
            try
            {
                // The operation is named by the URL suffix after Prefix; "api_parameters_get"
                // reaches GetParameter with the JSON body as args.
                var ok = Http.Post(MCPCommandServer.Prefix + "api_parameters_get", "{\"name\":\"p1\"}");
                Assert.Equal(200, ok.Status);
                Assert.Equal(42, (int)JObject.Parse(ok.Body)["data"]["value"]);
                Assert.True((bool)JObject.Parse(ok.Body)["success"]);

                var refused = Http.Post(MCPCommandServer.Prefix + "api_parameters_get", "{\"name\":\"nope\"}");
                Assert.Equal(400, refused.Status);
                Assert.Equal("Parameter 'nope' not found.", (string)JObject.Parse(refused.Body)["message"]);

                Assert.Equal(200, Http.Post(MCPCommandServer.Prefix + "api_parameters_set", "").Status);
                var broken = Http.Post(MCPCommandServer.Prefix + "api_parameters_set", "{oops");
                Assert.Equal(400, broken.Status);
                // The message text comes from Newtonsoft's parser on "{oops", so a parse failure
                // is reported as a client error rather than a 500.
                Assert.StartsWith("Unexpected end while parsing unquoted property name", (string)JObject.Parse(broken.Body)["message"]);
                Assert.Equal(500, Http.Post(MCPCommandServer.Prefix + "api_parameters_list", "{}").Status);
                Assert.Equal(404, Http.Post(MCPCommandServer.Prefix + "api_no_such_thing", "{}").Status);

                // A text/plain body goes to the route handler untouched, never through JSON
                // parsing.
                var ribbon = Http.Post(MCPCommandServer.Prefix + "ribbon-command", "About", "text/plain");
                Assert.Equal(202, ribbon.Status);
                Assert.Equal("About", (string)JObject.Parse(ribbon.Body)["body"]);

                // A JSON body posted to the bare prefix still reaches the empty-path handler
                // rather than the dispatcher, as the empty route value shows.
                var root = Http.Post(MCPCommandServer.Prefix, "{\"downloadPath\":\"x\"}");
                Assert.Equal(202, root.Status);
                Assert.Equal(string.Empty, (string)JObject.Parse(root.Body)["route"]);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
