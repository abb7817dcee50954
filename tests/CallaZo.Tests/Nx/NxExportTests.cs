/*
 * Writes small text parts, opens them through the add-in and checks what the export commands
 * produce. The outputs are files in four single-part formats, a batch STL of a two-component
 * assembly, and a PNG screenshot with its downscaled base64 copy. The class joins the "NX" xUnit
 * collection, whose classes do not run in parallel, and takes the shared NxFixture through its
 * constructor for fresh folders. Byte sizes and reply fields are compared exactly, and each
 * command's refusal text is checked after its successes.
 */
using System;
using System.Drawing;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxExportTests
    {
        /// <summary>
        /// The identity rotation, with the tabs that separate it from a component's offset and its
        /// part path.
        /// </summary>
        private const string Placed = "\t1 0 0 0 1 0 0 0 1\t";

        private readonly NxFixture _nx;

        public NxExportTests(NxFixture nx)
        {
            _nx = nx;
        }

        [Fact]
        public void Parts_export_to_each_format()
        {
            string folder = _nx.NewFolder();
            string block = WritePart(Path.Combine(folder, "block.prt"), Cube("BODY", 10));
            Ok("api_document_open", new { file_path = block });
            foreach (var (format, extension) in new[] { ("STEP", ".step"), ("IGES", ".igs"), ("STL", ".stl"), ("SAT", ".sat") })
            {
                // The output is named block.txt, but the reply's path takes each format's own
                // extension, as the next line checks.
                string file = (string)Ok("api_export_file", new { output_path = Path.Combine(folder, "out", "block.txt"), format })["file_path"];
                Assert.Equal(Path.Combine(folder, "out", "block" + extension), file);
                Assert.True(File.Exists(file));
            }
            Assert.Contains("body\tBODY", File.ReadAllText(Path.Combine(folder, "out", "block.step")));
            // A binary STL is an 84-byte header plus 50 bytes per triangle. A cube's 6 faces give
            // 12 triangles, so the file is 84 + 600 = 684 bytes.
            Assert.Equal(84 + 12 * 50, new FileInfo(Path.Combine(folder, "out", "block.stl")).Length);
            Assert.StartsWith("Format 'DXF' is not supported", Refused("api_export_file", new { output_path = block, format = "DXF" }));

            // Two instances of the block, at x 0 and at x 20.
            string assembly = WritePart(Path.Combine(folder, "pair.prt"), "component\tA\t0 0 0" + Placed + block, "component\tB\t20 0 0" + Placed + block);
            Ok("api_document_open", new { file_path = assembly });
            JToken batch = Ok("api_export_batch", new { output_dir = Path.Combine(folder, "batch"), format = "STL" });
            Assert.Equal(Path.Combine(folder, "batch", "pair.stl"), (string)batch["files"][0]);
            // Both instances go into one STL named after the assembly: 24 triangles, so 84 + 1200
            // = 1284 bytes.
            Assert.Equal(84 + 24 * 50, new FileInfo((string)batch["files"][0]).Length);
            Assert.StartsWith("NX has no configurations", Refused("api_export_batch", new { output_dir = folder, configuration_names = new[] { "long" } }));
        }

        [Fact]
        public void Screenshots_are_written_and_returned_downscaled()
        {
            string folder = _nx.NewFolder();
            Ok("api_document_open", new { file_path = WritePart(Path.Combine(folder, "cube.prt"), Cube("BODY", 10)) });
            string output = Path.Combine(folder, "shots", "front.png");
            JToken shot = Ok("api_export_screenshot", new { output_path = output, view = "front", max_dim_px = 256 });
            using (Image written = Image.FromFile(output))
            {
                Assert.Equal((int)shot["width"], written.Width);
                Assert.Equal((int)shot["height"], written.Height);
            }
            Assert.Equal("image/png", (string)shot["screenshot_media_type"]);
            using (Image returned = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)shot["screenshot_base64"]))))
            {
                // The returned copy's longer side equals max_dim_px, while the width and height in
                // the reply match the file written to disk.
                Assert.Equal(256, Math.Max(returned.Width, returned.Height));
            }
            Assert.Equal("'output_path' argument is required.", Refused("api_export_screenshot"));
        }
    }
}
