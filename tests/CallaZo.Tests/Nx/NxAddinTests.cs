/*
 * Drives the NX add-in through NxAddinHost, which starts NX with the add-in and, unless told not
 * to, a Brarevel process that prints the requests it receives. Each test builds parts and
 * assemblies with NxFixture's helpers and api_ commands, and selects objects as a user would. It
 * then sends ribbon commands over HTTP or runs command DLLs through NxHost. Results are checked in
 * NX's output, the add-in's log and the JSON bodies Brarevel received. Every test creates and
 * disposes its own host, so each gets a fresh home folder and local.properties.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using CallaZo.Shared.Comms.Server;
using CallaZo.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    /// <summary>
    /// The NX add-in as NX runs it (through NxHost), its ribbon commands sent as the ribbon sends them, with the
    /// Brarevel stand-in receiving what the add-in sends.
    /// </summary>
    public class NxAddinTests
    {
        [Fact]
        public void Add_in_starts_its_servers_and_unloads_when_NX_closes()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                // The returned output includes the ops list the add-in prints.
                string ops = nx.NxSaw("ops=[");
                // Each command family must contain at least one op. Replacing '[' with a space
                // lets the first op in the list match the leading space as well.
                foreach (string set in new[] { "document", "export", "sketch", "feature", "edge", "pattern", "parameters", "assembly", "analysis" })
                {
                    Assert.Contains(" api_" + set + "_", ops.Replace("[", " "));
                }
                Assert.Equal("New part 'brarevel_part1' created and made the work part.", (string)Post("api_document_new_part").Reply["message"]);
                // An unknown ribbon command gets a 400 with a JSON error naming the command.
                Assert.Equal((400, "{\"error\":\"Unknown command 'Bogus'.\"}"), Http.Post(MCPCommandServer.Prefix + "ribbon-command", "Bogus", "text/plain"));
                Assert.Equal(400, Http.Post(MCPCommandServer.Prefix, "{}").Status);
                // The server on port 4100 rejects a request without downloadPath.
                Assert.Equal((400, "downloadPath is required"), Http.Post("http://localhost:4100/", "{}"));

                // Closing NX's input ends the host. It must exit within 15 s with code 0.
                nx.Nx.StandardInput.Close();
                Assert.True(nx.Nx.WaitForExit(15000));
                Assert.Equal(0, nx.Nx.ExitCode);
                // After the exit, nothing answers on the command server, so the POST throws.
                Assert.Throws<WebException>(() => Http.Post(MCPCommandServer.Prefix + "ribbon-command", "About", "text/plain"));
            }
        }

        [Fact]
        public void LaunchBrarevel_brings_up_the_app_at_the_port_of_local_properties()
        {
            using (var nx = new NxAddinHost(properties: "# Brarevel desktop\nport=4050\ntimeoutSeconds=20\n"))
            {
                nx.Command("LaunchBrarevel");
                // Brarevel reports listening on the configured port, and the add-in's POST
                // /unminized reached it there.
                Assert.Contains("listening on http://localhost:4050/", nx.BrarevelSaw("POST /unminized"));
                // The add-in appends partOpeningPort=4100 after a blank line and keeps the
                // existing lines as written.
                Assert.Equal("# Brarevel desktop\nport=4050\ntimeoutSeconds=20\n\npartOpeningPort=4100\n", File.ReadAllText(nx.ConfigFile("callazo")));
                // The add-in also writes an Electron local.properties that holds only that
                // setting.
                Assert.Equal("partOpeningPort=4100\n", File.ReadAllText(nx.ConfigFile("Electron")));
            }
        }

        [Fact]
        public void LaunchBrarevel_reads_the_Electron_local_properties_when_it_is_the_only_one()
        {
            using (var nx = new NxAddinHost(properties: "port=4050\n", propertiesFolder: "Electron"))
            {
                nx.Command("LaunchBrarevel");
                Assert.Contains("listening on http://localhost:4050/", nx.BrarevelSaw("POST /unminized"));
                // With only the Electron file present, that is the file read and extended.
                Assert.Equal("port=4050\n\npartOpeningPort=4100\n", File.ReadAllText(nx.ConfigFile("Electron")));
            }
        }

        [Fact]
        public void LaunchBrarevel_reaches_the_app_once_a_wrong_port_in_local_properties_is_corrected()
        {
            using (var nx = new NxAddinHost(properties: "port=4050\n"))
            {
                // The file is changed after start-up. The first command then fails and the next
                // succeeds, which shows the port is read each time a command runs.
                File.WriteAllText(nx.ConfigFile("callazo"), "port=4051\n");
                nx.Command("LaunchBrarevel");
                // The failure shows up only in the log, so the test waits for it there.
                nx.Logged("CallaZo: ERROR bringing Brarevel to foreground");
                File.WriteAllText(nx.ConfigFile("callazo"), "port=4050\n");
                nx.Command("LaunchBrarevel");
                nx.BrarevelSaw("POST /unminized");
            }
        }

        [Fact]
        public void SearchWithFace_sends_the_selected_face_and_cancels_without_one()
        {
            using (var nx = new NxAddinHost())
            {
                SavedBlock(nx.Parts, "plate", 40, 20, 10);
                // The hole sketch is on XY at z 10.
                Ok("api_sketch_create", new { name = "Holes", plane = "XY", origin = new[] { 0, 0, 10 } });
                Ok("api_sketch_point", new { sketch_name = "Holes", x = 10, y = 10 });
                // A hole of diameter 6 and depth 5 is placed at the sketch's first point, (10,
                // 10).
                Ok("api_feature_hole", new { sketch_name = "Holes", point_index = 1, diameter_mm = 6, depth_mm = 5 });

                nx.Command("SearchWithFace");
                nx.NxSaw("[NX Information] CallaZo: Operation canceled. No face was selected.");
                // A cancelled command sends nothing to Brarevel.
                Assert.DoesNotContain("receive-data", nx.BrarevelOutput);

                nx.Select("Hole(1) face 1");
                nx.Command("SearchWithFace");
                JObject face = nx.Received("receive-data")[0];
                // The hole face is reported as a hole on a cylinder, with radius 3 and diameter 6
                // formatted to six decimals.
                Assert.Equal(("Cylinder", true, "3.000000mm", "6.000000mm"), ((string)face["surfaceType"], (bool)face["IsHole"], (string)face["Radius"], (string)face["Diameter"]));
                // Rounding to six places absorbs floating error in the centre, which is the hole's
                // point.
                Assert.Equal((10.0, 10.0), (Math.Round((double)face["CenterPoint"]["x"], 6), Math.Round((double)face["CenterPoint"]["y"], 6)));

                // The selection is cleared first, so only the block face is selected.
                nx.Select();
                nx.Select("Extrude(1) face 6");
                nx.Command("SearchWithFace");
                // Received waits for two bodies in total and takes the second one.
                face = nx.Received("receive-data", 2)[1];
                // These values match a 40 by 20 face: 40 × 20 = 800 and 2 × (40 + 20) = 120.
                Assert.Equal(("Plane", false, "800.000000mm", "120.000000mm"), ((string)face["surfaceType"], (bool)face["IsHole"], (string)face["Area"], (string)face["Perimeter"]));
            }
        }

        [Fact]
        public void ScanDownloads_scans_the_download_folders()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                nx.Command("ScanDownloads");
                nx.Logged("Manual scan requested via command router.");
                // No downloadPaths is set, and the scan covers the home folder.
                nx.Logged("ManualScan: Scanning path: " + nx.Home);
            }
        }

        [Fact]
        public void PartReplacement_sends_the_part_and_the_place_like_context_that_the_returned_part_is_placed_by()
        {
            using (var nx = new NxAddinHost())
            {
                string a = SavedBlock(nx.Parts, "a", 10, 10, 10), b = SavedBlock(nx.Parts, "b", 20, 10, 10), c = SavedBlock(nx.Parts, "c", 30, 10, 10);
                SavedAssembly(nx.Parts, "top", (a, "A", 0), (b, "B", 50));

                nx.Select("B");
                // The PartReplacement command DLL runs through NxHost while B is selected and must
                // exit with 0.
                Assert.Equal(0, Processes.Run("NxHost.exe", "PartReplacement.dll").ExitCode);
                JObject request = nx.Received("partReplacement")[0];
                // B's file is sent both as the part and as the place-like context, with
                // replaceExisting set.
                Assert.Equal((b, "B", b, true), ((string)request["filePath"], (string)request["placeLikeComponentTitle"], (string)request["placeLikeFilePath"], (bool)request["replaceExisting"]));

                // Brarevel's answer arrives without the context: the cached one puts it in B's place.
                Assert.Equal(200, Http.Post(MCPCommandServer.Prefix, new JObject { ["downloadPath"] = c }.ToString()).Status);
                // Replacing B shows that the cached context was applied to c's path.
                nx.NxSaw("PlacementService: Successfully replaced component 'B'");
            }
        }

        [Fact]
        public void SetTargetsFromAssemblyNavigator_makes_the_selected_components_the_replacement_targets()
        {
            using (var nx = new NxAddinHost())
            {
                string p = SavedBlock(nx.Parts, "p", 10, 10, 10), q = SavedBlock(nx.Parts, "q", 20, 10, 10);
                SavedAssembly(nx.Parts, "top", (p, "P", 0), (q, "Q", 50));

                nx.Select("P");
                // The status below counts 2 components, so the second selection adds to the first.
                nx.Select("Q");
                nx.Command("SetTargetsFromAssemblyNavigator");
                nx.NxSaw("[NX Status] CallaZo: Target set for 2 component(s).");
                // With the selection cleared, PartReplacement sends one request per stored target,
                // in selection order. Each body holds only filePath.
                nx.Select();
                nx.Command("PartReplacement");
                Assert.Equal(new[] { "{\"filePath\":\"" + p + "\"}", "{\"filePath\":\"" + q + "\"}" },
                    nx.Received("partReplacement", 2).Select(r => r.ToString(Newtonsoft.Json.Formatting.None)));
            }
        }

        [Fact]
        public void AssemblyInspection_sends_the_selected_sub_assembly_and_refuses_a_part()
        {
            using (var nx = new NxAddinHost())
            {
                string block = SavedBlock(nx.Parts, "block", 10, 10, 10);
                string sub = SavedAssembly(nx.Parts, "sub", (block, "A", 0));
                // C is a plain part in the top assembly, while S is a sub-assembly containing the
                // same block.
                SavedAssembly(nx.Parts, "top", (sub, "S", 0), (block, "C", 50));

                nx.Select("C");
                Assert.Equal(0, Processes.Run("NxHost.exe", "AssemblyInspection.dll").ExitCode);
                // Selecting the part gets a warning instead of a request.
                nx.NxSaw("[NX Warning] CallaZo - Standalone Part Detected");
                nx.Select();
                nx.Select("S");
                Assert.Equal(0, Processes.Run("NxHost.exe", "AssemblyInspection.dll").ExitCode);
                // Exactly one request arrives: the sub-assembly's. The part selection sent
                // nothing.
                JObject inspected = Assert.Single(nx.Received("assemblyInspection"));
                Assert.Equal("{\"filePath\":\"" + sub + "\"}", inspected.ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void SearchAssembly_saves_the_assembly_and_sends_its_component_tree_with_positions()
        {
            using (var nx = new NxAddinHost())
            {
                string block = SavedBlock(nx.Parts, "block", 10, 10, 10);
                string top = SavedAssembly(nx.Parts, "top", (block, "A", 0), (block, "B", 100));
                // The file text before the move is kept so the test can check below that the
                // command saved it.
                string saved = File.ReadAllText(top);
                // Moving B 5 mm along z leaves the assembly with unsaved changes.
                Ok("api_assembly_move_component", new { occurrence_name = "B", dz_mm = 5 });

                nx.Command("SearchAssembly");
                JObject search = nx.Received("searchAssembly")[0];
                // The save question appears in NX's output.
                nx.NxSaw("[NX Question] CallaZo - Save Required: The assembly must be saved before searching. Save now?");
                Assert.Equal((top, top, ""), ((string)search["filePath"], (string)search["assemblyRoot"], (string)search["userInstruction"]));
                // The two instances of block are sent as one child with two locations.
                JToken child = Assert.Single(search["children"]);
                Assert.Equal(("A", block), ((string)child["name"], (string)child["localPath"]));
                // A is at the origin and B at x 100, raised 5 in z by the move.
                Assert.Equal("[{\"x\":0.0,\"y\":0.0,\"z\":0.0},{\"x\":100.0,\"y\":0.0,\"z\":5.0}]",
                    new JArray(child["locations"].Select(l => l["loc"])).ToString(Newtonsoft.Json.Formatting.None));
                Assert.NotEqual(saved, File.ReadAllText(top));
            }
        }

        [Fact]
        public void Commands_that_need_Brarevel_say_so_when_it_is_not_running()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                SavedBlock(nx.Parts, "block", 10, 10, 10);
                nx.Select("Extrude(1) face 1");
                nx.Command("SearchWithFace");
                // Without Brarevel, the command reports an error instead of sending anything.
                nx.NxSaw("[NX Error] CallaZo - Error: Failed to start CallaZo.\n\nBrarevel executable not found.");
                nx.Command("PartReplacement");
                // Splitting the output on the message gives 3 pieces once it appears twice,
                // meaning PartReplacement showed it as well.
                NxAddinHost.Poll(() => nx.NxSaw("add-in").Split(new[] { "Failed to start CallaZo." }, System.StringSplitOptions.None).Length == 3,
                    () => "PartReplacement to say so");
            }
        }

        [Fact]
        public void About_opens_the_about_window()
        {
            // With -displayfd 1, Xvfb writes the display number it picked to standard output,
            // giving the test its own X display.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            try
            {
                xvfb.BeginErrorReadLine();
                // The first output line is the number, which becomes a display name once ':' is
                // added in front.
                string display = ":" + xvfb.StandardOutput.ReadLine();
                using (var nx = new NxAddinHost(brarevel: false, display: display))
                {
                    nx.Command("About");
                    // xwininfo's tree lists window names in quotes. The test polls until the About
                    // window's name appears.
                    NxAddinHost.Poll(() => Windows(display).Contains("\"About CallaZo Copilot for NX\""), () => "the About window in:\n" + Windows(display));
                    nx.Nx.Kill();
                }
            }
            finally
            {
                // Xvfb is stopped even when the test fails.
                xvfb.Kill();
                xvfb.WaitForExit();
            }
        }

        private static string Windows(string display)
        {
            // Lists every window under the root of the given display.
            var info = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = display;
            using (Process xwininfo = Process.Start(info))
            {
                string windows = xwininfo.StandardOutput.ReadToEnd();
                xwininfo.WaitForExit();
                return windows;
            }
        }
    }
}
