/*
 * Tests the parameter tools. One test uses a tab-separated part file with a formula-driven
 * parameter, and the other uses the length parameter of the fixture block's pad. It checks listing
 * order, reading, setting, formula protection, undo and redo. It also checks that setting a pad
 * length changes the solid's volume.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class ParameterTests
    {
        private readonly CatiaAddinFixture _catia;

        public ParameterTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        [Fact]
        public void Parameters_are_listed_read_set_and_undone()
        {
            string bracket = _catia.File("parameters/bracket.CATPart");
            // The fields are type, name, value and, optionally, a formula. Height is driven by
            // Width*2.
            File.WriteAllLines(bracket, new[]
            {
                "CATIA V5 stand-in model\tPart", "Part\tBracket",
                "Parameter\tLength\tBracket\\PartBody\\Pad.1\\Length\t12mm",
                "Parameter\tLength\tBracket\\Width\t40mm",
                "Parameter\tLength\tBracket\\Height\t80mm\tBracket\\Width*2"
            });
            _catia.Ok("api_document_open", new { file_path = bracket });

            var list = (JArray)_catia.Ok("api_parameters_list");
            // The list order differs from the order of lines in the file.
            Assert.Equal(new[] { "Bracket\\Width", "Bracket\\Height", "Bracket\\PartBody\\Pad.1\\Length" }, list.Select(p => (string)p["name"]));
            Assert.Equal("Bracket\\Width*2", (string)list[1]["formula"]);
            Assert.Equal("40mm", (string)_catia.Ok("api_parameters_get", new { name = "Bracket\\Width" })["value"]);

            // The value is returned as "25mm" without the space given in the expression.
            Assert.Equal("25mm", (string)_catia.Ok("api_parameters_set", new { name = "Bracket\\Width", expression = "25 mm" })["value"]);
            Assert.Equal("25mm", (string)_catia.Ok("api_parameters_get", new { name = "Bracket\\Width" })["value"]);
            // A parameter driven by a formula cannot be set directly, and the refusal quotes the
            // formula.
            Assert.Contains("driven by formula 'Bracket\\Width*2'", _catia.Refused("api_parameters_set", new { name = "Bracket\\Height", expression = "90mm" }));
            Assert.Contains("'Bracket\\Depth' not found", _catia.Refused("api_parameters_get", new { name = "Bracket\\Depth" }));
            Assert.Equal("'expression' argument is required.", _catia.Refused("api_parameters_set", new { name = "Bracket\\Width" }));

            _catia.Ok("api_document_undo");
            // Undo brings back the 40mm value from before the set.
            Assert.Equal("40mm", (string)_catia.Ok("api_parameters_get", new { name = "Bracket\\Width" })["value"]);
            _catia.Ok("api_document_redo");
            Assert.Equal("25mm", (string)_catia.Ok("api_parameters_get", new { name = "Bracket\\Width" })["value"]);
        }

        [Fact]
        public void A_features_lengths_are_parameters_of_the_part()
        {
            _catia.NewBlock();
            // Single requires exactly one parameter ending in the pad's first-limit length.
            string length = ((JArray)_catia.Ok("api_parameters_list")).Select(p => (string)p["name"]).Single(n => n.EndsWith("\\PartBody\\Pad.1\\FirstLimit\\Length"));
            Assert.Equal("10mm", (string)_catia.Ok("api_parameters_get", new { name = length })["value"]);
            // The value is reported to three decimals, so 15.12345 reads as 15.123.
            Assert.Equal("15.123mm", (string)_catia.Ok("api_parameters_set", new { name = length, expression = "15.12345mm" })["value"]);
            _catia.Ok("api_parameters_set", new { name = length, expression = "15mm" });
            // Setting the pad length to 15 changes the block to 20 × 10 × 15 = 3000.
            Assert.Equal(20 * 10 * 15, _catia.Volume());
        }
    }
}
