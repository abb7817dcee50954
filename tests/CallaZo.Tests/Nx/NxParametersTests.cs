/*
 * Opens a part file that holds two expressions and drives the parameter operations on it. The
 * checks cover the order of the list, a case-insensitive lookup, and the reply from setting a
 * value. They also check the exact refusal messages for an unknown name, an expression that can't
 * be resolved, and a missing argument.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxParametersTests
    {
        private readonly NxFixture _nx;

        public NxParametersTests(NxFixture nx)
        {
            _nx = nx;
        }

        [Fact]
        public void Expressions_are_listed_read_and_changed()
        {
            // depth is written in terms of width, so the part holds one plain number and one
            // dependent expression.
            string path = WritePart(Path.Combine(_nx.NewFolder(), "plate.prt"), "expression\twidth\t40", "expression\tdepth\twidth / 2");
            Ok("api_document_open", new { file_path = path });

            JArray list = (JArray)Ok("api_parameters_list");
            Assert.Equal(new[] { "width", "depth" }, list.Select(p => (string)p["name"]));
            // The lookup asks for DEPTH and gets depth's expression, so names match regardless of
            // case.
            Assert.Equal("width / 2", (string)Ok("api_parameters_get", new { name = "DEPTH" })["expression"]);

            JToken set = Ok("api_parameters_set", new { name = "width", expression = "(20 + 5) * 2" });
            Assert.Equal("40", (string)set["previous"]);
            // previous returns the old expression text "40", and value is the new expression
            // evaluated: (20 + 5) * 2 = 50.
            Assert.Equal(50.0, (double)set["value"]);
            Assert.Equal("(20 + 5) * 2", (string)Ok("api_parameters_get", new { name = "width" })["expression"]);

            Assert.StartsWith("No parameter named 'height'", Refused("api_parameters_set", new { name = "height", expression = "5" }));
            // The expression refers to length, which the part doesn't define, so width is left
            // unchanged and the call is refused.
            Assert.Contains("'width' can't be set to 'length * 2'", Refused("api_parameters_set", new { name = "width", expression = "length * 2" }));
            Assert.Equal("Expression 'height' not found.", Refused("api_parameters_get", new { name = "height" }));
            Assert.Equal("'name' is required.", Refused("api_parameters_get"));
        }
    }
}
