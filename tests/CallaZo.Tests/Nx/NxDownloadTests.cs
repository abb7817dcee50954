/*
 * Exercises the add-in's intake of downloaded parts end to end. Each test posts a JSON body naming
 * a downloadPath to the operation server at MCPCommandServer.Prefix or to the part-opening
 * listener, or places files in the watched download folders. It then reads the outcome back
 * through the add-in's commands (Ok and Refused from NxFixture), through NX's output (NxSaw) and
 * through the add-in log. Each test starts its own NxAddinHost and disposes it when its using
 * block ends. The private helpers at the end build request bodies, backdated parts and zip
 * archives, and count matches in the output.
 */
using System;
using System.IO;
using System.IO.Compression;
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
    /// Parts that Brarevel downloads coming into NX through the add-in's three doors: `POST /` on the operation server,
    /// the part-opening listener on :4100 and the download folders that the add-in watches.
    /// </summary>
    public class NxDownloadTests
    {
        /// <summary>
        /// The listener answers in plain text ("File processed"), while the operation server
        /// answers in JSON. The tests compare each reply body exactly.
        /// </summary>
        private const string Listener = "http://localhost:4100/";

        [Fact]
        public void A_part_posted_to_the_add_in_or_to_its_part_opening_listener_opens_as_the_work_part()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                string a = SavedBlock(nx.Parts, "a", 10, 10, 10), b = SavedBlock(nx.Parts, "b", 20, 10, 10);
                // Closing a means the full_path checked after the first post can only come from
                // that post reopening a as the work part.
                Ok("api_document_close", new { name_or_path = a });

                // Http.Post returns the status and the body as one tuple, so the status and the
                // exact reply text are checked together.
                Assert.Equal((200, "{\"status\":\"ok\"}"), Http.Post(MCPCommandServer.Prefix, Download(a)));
                Assert.Equal(a, (string)Ok("api_document_info")["full_path"]);
                // b, posted through the other door, then takes over from a as the work part.
                Assert.Equal((200, "File processed"), Http.Post(Listener, Download(b)));
                Assert.Equal(b, (string)Ok("api_document_info")["full_path"]);
            }
        }

        [Fact]
        public void A_part_posted_by_a_web_page_is_refused()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                string a = SavedBlock(nx.Parts, "a", 10, 10, 10);
                Ok("api_document_close", new { name_or_path = a });

                // Proxy = null sends the request straight to localhost. The Origin header makes it
                // look like a request from a browser page, and both doors answer it with 403.
                // UploadString throws a WebException for that status, and the exception's Response
                // carries the code.
                var page = new WebClient { Proxy = null };
                page.Headers["Origin"] = "https://parts.example";
                var refused = Assert.Throws<WebException>(() => page.UploadString(Listener, Download(a)));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
                refused = Assert.Throws<WebException>(() => page.UploadString(MCPCommandServer.Prefix, Download(a)));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
                // a was closed beforehand, so "No part is open" shows that neither refused request
                // opened it.
                Assert.Equal("No part is open in NX.", Refused("api_document_info"));
            }
        }

        [Fact]
        public void Refuses_bad_JSON_a_missing_file_and_files_NX_does_not_read()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                string missing = Path.Combine(nx.Parts, "missing.prt"), notes = Path.Combine(nx.Parts, "notes.txt");
                File.WriteAllText(notes, "not a model");
                // The zip holds a single text entry and no CAD file.
                string zip = Zip(Path.Combine(nx.Parts, "readme.zip"), "readme.txt", "no CAD file inside");

                // A truncated JSON body gets 400 from the listener.
                Assert.Equal((400, "Invalid JSON payload"), Http.Post(Listener, "{downloadPath"));
                // A path that does not exist gets 500 from both doors. The same message comes back
                // as JSON from the server and as plain text from the listener, and it is also
                // written to the log.
                Assert.Equal((500, "{\"error\":\"File processing failed: Downloaded file not found.\"}"), Http.Post(MCPCommandServer.Prefix, Download(missing)));
                Assert.Equal((500, "File processing failed: Downloaded file not found."), Http.Post(Listener, Download(missing)));
                nx.Logged("Failed to process file '" + missing + "': Downloaded file not found.");
                // A file NX cannot read still gets 200; the failure shows in NX's output rather
                // than in the status.
                Assert.Equal(200, Http.Post(MCPCommandServer.Prefix, Download(notes)).Status);
                nx.NxSaw("Error opening neutral file: '" + notes + "' is not an NX part file.");
                Assert.Equal(200, Http.Post(Listener, Download(zip)).Status);
                nx.NxSaw("CallaZo: No CAD files found in ZIP");
                // None of the three files left a part open.
                Assert.Equal("No part is open in NX.", Refused("api_document_info"));
            }
        }

        [Fact]
        public void With_an_assembly_open_a_part_is_inserted_where_placed_replaces_a_place_like_component_or_refreshes_its_copy()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                string a = SavedBlock(nx.Parts, "a", 10, 10, 10), b = SavedBlock(nx.Parts, "b", 20, 10, 10), c = SavedBlock(nx.Parts, "c", 30, 10, 10);
                string d = SavedBlock(nx.Parts, "d", 30, 10, 10);
                // Component A holds the 10-long a at offset 0 and B holds the 20-long b at offset
                // 50, so the assembly spans x 0 to 70.
                SavedAssembly(nx.Parts, "top", (a, "A", 0), (b, "B", 50));

                // placeLikeComponentTitle and replaceExisting put c under component A in place of
                // a. The listing then shows A carrying part c, with B unchanged.
                var replace = new JObject { ["downloadPath"] = c, ["placeLikeComponentTitle"] = "A", ["replaceExisting"] = true };
                Assert.Equal((200, "File processed"), Http.Post(Listener, replace.ToString()));
                // Each component is read as its name, its part number and its count.
                Assert.Equal(new[] { "A c 1", "B b 1" }, Components().Select(p => p["name"] + " " + p["part_number"] + " " + p["count"]));

                // Brarevel delivers a newer b, 30 long instead of 20: the component B shows it.
                Assert.Equal(70.0, (double)Ok("api_analysis_bounding_box")["size"]["x"]);
                // Before the copy the box is 70 wide, set by B's far end at 50 + 20. Once b's file
                // holds c's 30-long block and b is posted again, B ends at 50 + 30 = 80.
                File.Copy(c, b, true);
                Assert.Equal((200, "File processed"), Http.Post(Listener, Download(b)));
                Assert.Equal(80.0, (double)Ok("api_analysis_bounding_box")["size"]["x"]);

                // Placed where Brarevel locates it, in millimetres whatever the assembly's units, turned 90° about Z.
                Assert.Equal(200, Http.Post(MCPCommandServer.Prefix, Located(d)).Status);
                // Located places d at (200, 50, 30), and the orientation turns d's 30-long x side
                // onto +Y. So d spans y 50 to 80, x 190 to 200 and z 30 to 40; with A at the
                // origin, that gives the box below.
                nx.NxSaw("Successfully added component 'd' to assembly at location (200.00, 50.00, 30.00)");
                Assert.Equal(new[] { 0.0, 0, 0, 200, 80, 40 }, NxAssemblyTests.Box());
                // An inch part: the units line comes first, then a cube of one unit, which is 25.4
                // mm.
                string[] inchCube = new[] { "units\tInches" }.Concat(Cube("BODY", 1)).ToArray();
                // top_in.prt is an inch assembly whose component A holds the inch cube at the
                // origin, with the nine identity numbers as its rotation.
                Ok("api_document_open", new { file_path = WritePart(Path.Combine(nx.Parts, "top_in.prt"), "units\tInches",
                    "component\tA\t0 0 0\t1 0 0 0 1 0 0 0 1\t" + WritePart(Path.Combine(nx.Parts, "inch.prt"), inchCube)) });
                Assert.Equal(200, Http.Post(MCPCommandServer.Prefix, Located(WritePart(Path.Combine(nx.Parts, "pin.prt"), inchCube))).Status);
                // The pin is placed at 200 mm, not 200 inches. Its 25.4 mm cube reaches y 50 +
                // 25.4 = 75.4 and z 30 + 25.4 = 55.4, and x stays at 200.
                Assert.Equal(new[] { 0.0, 0, 0, 200, 75.4, 55.4 }, NxAssemblyTests.Box());
            }
        }

        [Fact]
        public void A_STEP_file_opens_as_a_new_document_and_into_an_assembly_is_converted_and_inserted()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                string block = SavedBlock(nx.Parts, "block", 10, 10, 10);
                // Exports the open block as STEP; the reply's file_path is the file posted below.
                string step = (string)Ok("api_export_file", new { output_path = Path.Combine(nx.Parts, "bolt.stp"), format = "step" })["file_path"];
                Ok("api_document_close", new { name_or_path = block });

                // With no assembly open, the STEP file opens as its own document: full_path is the
                // .stp path and the document holds one body.
                Assert.Equal(200, Http.Post(MCPCommandServer.Prefix, Download(step)).Status);
                Assert.Equal((step, 1), ((string)Ok("api_document_info")["full_path"], (int)Ok("api_analysis_mass_properties")["body_count"]));
                SavedAssembly(nx.Parts, "top", (block, "A", 0));
                // With an assembly open, the same post converts the STEP file to bolt.prt beside
                // it and adds it as a component whose part number is bolt.
                Assert.Equal((200, "File processed"), Http.Post(Listener, Download(step)));
                string converted = Path.Combine(nx.Parts, "bolt.prt");
                Assert.Equal(converted, (string)Components().Single(p => (string)p["part_number"] == "bolt")["full_path"]);
                // The converted file is a text part, starting with the part header.
                Assert.StartsWith("# NX part", File.ReadAllText(converted));
            }
        }

        [Fact]
        public void A_STEP_file_downloaded_again_with_new_geometry_updates_its_component_in_the_assembly()
        {
            using (var nx = new NxAddinHost(brarevel: false))
            {
                string block = SavedBlock(nx.Parts, "block", 10, 10, 10), step = Path.Combine(nx.Parts, "bolt.stp");
                Ok("api_export_file", new { output_path = step, format = "step" });
                // A holds the 10-long block at offset 50, so once the bolt is inserted the box
                // runs to 60.
                string top = SavedAssembly(nx.Parts, "top", (block, "A", 50));
                Assert.Equal((200, "File processed"), Http.Post(Listener, Download(step)));
                Assert.Equal(60.0, (double)Ok("api_analysis_bounding_box")["size"]["x"]);

                // Brarevel delivers the bolt again, 80 long now, while its first conversion is still open in the assembly.
                SavedBlock(nx.Parts, "long", 80, 10, 10);
                Ok("api_export_file", new { output_path = step, format = "step" });
                // The export above is of long, the part then open. Reopening top makes the
                // assembly the target again, so the second post goes into it.
                Ok("api_document_open", new { file_path = top });
                Assert.Equal((200, "File processed"), Http.Post(Listener, Download(step)));
                // The box now runs 0 to 80 along the 80-long bolt, and the listing still has a
                // single bolt component, so the first conversion was updated in place rather than
                // added again.
                Assert.Equal(80.0, (double)Ok("api_analysis_bounding_box")["size"]["x"]);
                Assert.Equal(new[] { "A block", "bolt bolt" }, Components().Select(p => p["name"] + " " + p["part_number"]));
            }
        }

        [Fact]
        public void The_monitor_opens_once_the_CAD_files_that_arrive_in_the_download_folders()
        {
            string recent = null, old = null;
            // The downloads callback receives the folder and runs before NX starts; recent and old
            // are written there with backdated times.
            using (var nx = new NxAddinHost(brarevel: false, downloads: folder =>
            {
                // Written before NX starts: the start looks back one minute.
                recent = Part(folder, "recent.prt", DateTime.Now.AddSeconds(-30));
                old = Part(folder, "old.prt", DateTime.Now.AddMinutes(-5));
            }))
            {
                // recent, 30 seconds back, falls inside the look-back and is opened at start; old,
                // five minutes back, does not, as the counts below confirm.
                nx.NxSaw("Successfully opened and set as Work/Display part: recent.prt");
                string arrived = Part(nx.Downloads, "arrived.prt", DateTime.Now);
                // A .txt file in the same folder is not a watched type.
                File.WriteAllText(Path.Combine(nx.Downloads, "arrived.txt"), "not watched");
                // A part inside the extraction subfolder is skipped; it is counted at zero below.
                string staged = Part(Directory.CreateDirectory(Path.Combine(nx.Downloads, "traceparts-extract")).FullName, "staged.prt", DateTime.Now);
                nx.NxSaw("Successfully opened and set as Work/Display part: arrived.prt");
                Assert.Equal(arrived, (string)Ok("api_document_info")["full_path"]);

                // Two further scans give the monitor the chance to take any file a second time
                // before the counts are read.
                AfterTwoScans(nx);
                string output = nx.NxSaw("add-in");
                // The counts are exact: recent and arrived appear once each despite repeated
                // scans, and old and staged never appear. The trailing newline stops one path from
                // also matching as the prefix of a longer one.
                Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { recent, arrived, old, staged }.Select(f => Count(output, "Processing download file: " + f + "\n")));
                Assert.DoesNotContain("arrived.txt", output);
            }
        }

        [Fact]
        public void A_zip_in_a_download_folder_is_extracted_its_part_opened_and_the_zip_archived()
        {
            // The callback writes nothing, so the zip moved in below is the only arrival.
            using (var nx = new NxAddinHost(brarevel: false, downloads: folder => { }))
            {
                string block = SavedBlock(nx.Parts, "block", 10, 10, 10);
                string zip = Zip(Path.Combine(nx.Parts, "kit.zip"), "kit.prt", File.ReadAllText(block));
                // The zip is built in the parts folder and moved into the watched folder whole.
                File.Move(zip, Path.Combine(nx.Downloads, "kit.zip"));

                // Extraction goes to a kit_extracted folder next to the zip.
                string extracted = Path.Combine(nx.Downloads, "kit_extracted", "kit.prt");
                nx.NxSaw("Successfully opened and set as Work/Display part: kit.prt");
                Assert.Equal(extracted, (string)Ok("api_document_info")["full_path"]);
                Assert.False(File.Exists(Path.Combine(nx.Downloads, "kit.zip")));
                // The archive lands in a Processed folder one level above the test binaries, with
                // a suffix after kit_. Deleting it keeps Assert.Single true on the next run.
                string processed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Processed");
                string archived = Assert.Single(Directory.GetFiles(processed, "kit_*.zip"));
                File.Delete(archived);

                // The extracted part lies in the watched folder, yet is not taken again.
                AfterTwoScans(nx);
                // There is exactly one processing line for the extracted path, even after two more
                // scans.
                Assert.Equal(1, Count(nx.NxSaw("add-in"), "Processing download file: " + extracted + "\n"));
            }
        }

        /// <summary>
        /// The minimal request body: only downloadPath.
        /// </summary>
        private static string Download(string path) => new JObject { ["downloadPath"] = path }.ToString();

        /// <summary>
        /// Adds locationInfo, with loc in millimetres and the orientation as three arrays of three.
        /// JObject.Parse accepts the unquoted property names.
        /// </summary>
        private static string Located(string part) => new JObject { ["downloadPath"] = part,
            ["locationInfo"] = JObject.Parse("{loc:{x:200,y:50,z:30},orientation:[[0,1,0],[-1,0,0],[0,0,1]]}") }.ToString();

        /// <summary>
        /// Each element carries name, part_number, count and full_path, as the tests read them.
        /// </summary>
        private static JArray Components() => (JArray)Ok("api_assembly_list_components");

        private static string Part(string folder, string name, DateTime written)
        {
            // Writes a cube of 10 and sets its last write time. That backdated time decides
            // whether the monitor's start-up look-back takes the file.
            string path = WritePart(Path.Combine(folder, name), Cube("cube", 10));
            File.SetLastWriteTime(path, written);
            return path;
        }

        private static string Zip(string path, string entry, string text)
        {
            // The nested usings dispose the entry writer before the archive, so the entry's text
            // is flushed into the zip before the archive closes.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                writer.Write(text);
            }
            return path;
        }

        /// <summary>Waits until the monitor has completed two more scans of its folders.</summary>
        private static void AfterTwoScans(NxAddinHost nx)
        {
            // Waiting for two more completions rather than one guarantees that at least one whole
            // scan began after this call, since a scan may already be running when the call
            // starts.
            int scans = Count(nx.Log, "Scan: Completed");
            NxAddinHost.Poll(() => Count(nx.Log, "Scan: Completed") >= scans + 2, () => "two more scans");
        }

        /// <summary>
        /// Split yields one more piece than there are non-overlapping matches. For example,
        /// "a\nb\n" split on "\n" gives three pieces, so the count is 2; text with no match gives
        /// 0.
        /// </summary>
        private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
    }
}
