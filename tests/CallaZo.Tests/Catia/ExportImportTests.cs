/*
 * Tests file export, batch export, STEP import from base64 and screenshots. Each test works on a
 * new part and checks both the paths the tools return and the bytes they write. An exported STEP
 * file is fed back through the import tool to show the round trip. Unsupported formats,
 * configurations and malformed arguments are refused.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class ExportImportTests
    {
        private readonly CatiaAddinFixture _catia;

        public ExportImportTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        [Fact]
        public void Exports_write_the_format_asked_and_an_exported_step_file_imports_back()
        {
            // The new part's name is kept to check the feature name given to the imported copy.
            string part = (string)_catia.Ok("api_document_new_part")["name"];
            _catia.Ok("api_document_save_as", new { file_path = _catia.File("export/gear.CATPart") });
            // ".step" is asked for but ".stp" is written, so the extension comes from the format,
            // not from output_path.
            string written = (string)_catia.Ok("api_export_file", new { output_path = _catia.File("export/out/gear.step"), format = "STEP" })["output_path"];
            Assert.Equal(_catia.File("export/out/gear.stp"), written);
            // The first line of the written file ends with the document type and the extension.
            Assert.EndsWith("\tPart\tstp", File.ReadLines(written).First());
            Assert.Contains("Format 'DXF' is not supported", _catia.Refused("api_export_file", new { output_path = _catia.File("export/gear.dxf"), format = "DXF" }));

            JToken batch = _catia.Ok("api_export_batch", new { output_dir = Path.Combine(_catia.Home, "export", "batch"), format = "IGES" });
            Assert.True(File.Exists((string)batch["output_paths"][0]));
            // The batch file is named after the saved part, gear, with the IGES extension .igs.
            Assert.EndsWith("gear.igs", (string)batch["output_paths"][0]);
            Assert.Contains("CATIA has no configurations", _catia.Refused("api_export_batch", new { output_dir = _catia.Home, configuration_names = new[] { "Long" } }));

            string step = Convert.ToBase64String(File.ReadAllBytes(_catia.File("export/out/gear.stp")));
            JToken imported = _catia.Ok("api_import_step_base64", new { filename = "gear-copy", data_base64 = step });
            // ".CATPart" is appended to the given filename, and the imported part becomes the
            // active document.
            Assert.Equal("gear-copy.CATPart", (string)imported["file_name"]);
            // The imported feature is named after the part that was exported, without its
            // extension.
            Assert.Equal(part.Replace(".CATPart", ""), (string)imported["feature_name"]);
            Assert.Equal("gear-copy.CATPart", (string)_catia.Ok("api_document_info")["Document"]);
            Assert.StartsWith("Invalid base64 data", _catia.Refused("api_import_step_base64", new { filename = "x.stp", data_base64 = "%%%" }));
        }

        [Fact]
        public void Screenshot_is_written_as_a_png_of_the_asked_size()
        {
            _catia.Ok("api_document_new_part");
            string shot = _catia.File("shots/view.png");
            JToken data = _catia.Ok("api_export_screenshot", new { output_path = shot, view = "iso", width_px = 320, height_px = 200 });
            Assert.Equal("image/png", (string)data["screenshot_media_type"]);
            byte[] png = File.ReadAllBytes(shot);
            // The first four bytes of a PNG file are 0x89 followed by "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
            // The width is a big-endian 32-bit value at bytes 16 to 19, inside the IHDR chunk that
            // follows the 8-byte signature. For example, 320 is stored as 00 00 01 40.
            Assert.Equal(320, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            // The height follows at bytes 20 to 23 and here reads 200.
            Assert.Equal(200, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
            Assert.StartsWith("'width_px' must be an integer", _catia.Refused("api_export_screenshot", new { output_path = shot, width_px = "wide" }));
        }
    }
}
