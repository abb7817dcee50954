using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CallaZo.NX.Addin.App;
using CallaZo.Shared.Comms.Server;
using CallaZo.Tests.Support;
using Newtonsoft.Json.Linq;
using NxHost;
using Xunit;

namespace CallaZo.Tests.Nx
{
    /// <summary>
    /// Every class marked [Collection("NX")] shares one NxFixture, and xUnit runs tests in one
    /// collection one at a time. They all drive the same NX session and the same command server.
    /// </summary>
    [CollectionDefinition("NX")]
    public class NxCollection : ICollectionFixture<NxFixture>
    {
    }

    /// <summary>
    /// NX as the add-in meets it: a thread running NX's main-thread loop, and the add-in started there through
    /// <see cref="EntryPoint.Startup"/> as NX loads it, serving the operations on MCPCommandServer. Tests post
    /// operations over HTTP. Parts stay open in the one NX session across tests, so each test works in a folder of
    /// its own.
    /// </summary>
    public sealed class NxFixture : IDisposable
    {
        /// <summary>
        /// Every call into the add-in goes through this loop, so it runs on the one thread that
        /// plays NX's main thread.
        /// </summary>
        private readonly NxMainThreadLoop _loop = new NxMainThreadLoop();
        /// <summary>
        /// A fresh GUID folder per fixture, so two runs never share or delete each other's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CallaZoNxTests", Guid.NewGuid().ToString("N"));

        public NxFixture()
        {
            // A background thread, so a loop that is still running can't keep the test process
            // alive.
            new Thread(_loop.Run) { IsBackground = true, Name = "NX main thread" }.Start();
            Environment.SetEnvironmentVariable("CALLAZO_UPDATE_URL", "http://localhost:4299/"); // the update check stays on this machine
            // Startup runs on the loop's thread, as NX runs it on its main thread.
            _loop.Send(_ => EntryPoint.Startup(), null);
        }

        /// <summary>A new empty folder for one test's files.</summary>
        public string NewFolder()
        {
            // Eight hex characters of a new GUID are enough to keep folders apart within one
            // fixture's root.
            string folder = Path.Combine(_root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Posts the operation and returns the status with the parsed reply.</summary>
        public static (int Status, JObject Reply) Post(string operation, object args = null)
        {
            // With no args the body is "{}", so every operation receives a JSON object.
            var reply = Http.Post(MCPCommandServer.Prefix + operation, args == null ? "{}" : JObject.FromObject(args).ToString());
            return (reply.Status, JObject.Parse(reply.Body));
        }

        /// <summary>Posts the operation, checks that it succeeded and returns its data.</summary>
        public static JToken Ok(string operation, object args = null)
        {
            var (status, reply) = Post(operation, args);
            // The failure message carries the whole reply, so a failed step shows the server's
            // reason.
            Assert.True(status == 200, operation + ": " + reply);
            return reply["data"];
        }

        /// <summary>Posts the operation, checks that it was refused and returns its message.</summary>
        public static string Refused(string operation, object args = null)
        {
            var (status, reply) = Post(operation, args);
            // A refusal is a 400 whose reply has a "message".
            Assert.True(status == 400, operation + ": " + reply);
            return (string)reply["message"];
        }

        /// <summary>A new part holding an x by y by z block at the origin (extruded from a sketch), saved in the folder.</summary>
        public static string SavedBlock(string folder, string name, double x, double y, double z)
        {
            // The new part becomes the work part, and the sketch and extrude calls below act on
            // it.
            Ok("api_document_new_part");
            Ok("api_sketch_create", new { name = "Base", plane = "XY", origin = new double[3] });
            Ok("api_sketch_rectangle_two_points", new { sketch_name = "Base", x1 = 0, y1 = 0, x2 = x, y2 = y });
            Ok("api_feature_extrude", new { sketch_name = "Base", distance_mm = z });
            // Returns the path the server reports, not the one that was asked for.
            return (string)Ok("api_document_save_as", new { file_path = Path.Combine(folder, name + ".prt") })["file_path"];
        }

        /// <summary>A new assembly of the components (part file, name, offset along X in mm), saved in the folder.</summary>
        public static string SavedAssembly(string folder, string name, params (string File, string Name, double X)[] components)
        {
            Ok("api_document_new_assembly");
            foreach (var component in components)
            {
                Ok("api_assembly_add_component", new { file_path = component.File, component_name = component.Name, x_mm = component.X });
            }
            // Assemblies are saved with the .prt extension too.
            return (string)Ok("api_document_save_as", new { file_path = Path.Combine(folder, name + ".prt") })["file_path"];
        }

        /// <summary>Writes a part file as NX saves one: the model text, one tab-separated line per object.</summary>
        public static string WritePart(string path, params string[] lines)
        {
            // A header line and a units line, then the object lines joined by "\n", with a newline
            // at the end.
            File.WriteAllText(path, "# NX part (stand-in model text)\nunits\tMillimeters\n" + string.Join("\n", lines) + "\n");
            return path;
        }

        /// <summary>The model lines of a cube body with one corner at the origin.</summary>
        public static string[] Cube(string name, int size)
        {
            // Six faces follow the body line, one for each axis and side. With size 2, axis 0 and
            // side 2 the face line reads "2 0 0 2 2 0 2 2 2 2 0 2".
            var lines = new List<string> { "body\t" + name };
            for (int axis = 0; axis < 3; axis++)
            {
                foreach (int side in new[] { 0, size })
                {
                    var corners = new[] { (0, 0), (1, 0), (1, 1), (0, 1) }.Select(c =>
                    {
                        var p = new int[3];
                        p[axis] = side;
                        // The two other axes take the corner's offsets in turn, so each face's
                        // corners go round its square.
                        p[(axis + 1) % 3] = c.Item1 * size;
                        p[(axis + 2) % 3] = c.Item2 * size;
                        return string.Join(" ", p);
                    });
                    lines.Add("face\t" + string.Join(" ", corners));
                }
            }
            return lines.ToArray();
        }

        public void Dispose()
        {
            // Unloading goes through the loop before Complete, so it still runs on the thread that
            // started the add-in.
            _loop.Send(_ => EntryPoint.UnloadLibrary(""), null);
            // Cleared so that processes started later don't inherit this address.
            Environment.SetEnvironmentVariable("CALLAZO_UPDATE_URL", null);
            _loop.Complete();
            // Errors are ignored, so disposal always finishes even if the files can't be removed.
            try { Directory.Delete(_root, true); } catch { }
        }
    }
}
