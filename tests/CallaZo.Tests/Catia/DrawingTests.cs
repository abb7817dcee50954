/*
 * Drives the add-in's drawing tools through the CATIA test fixture and checks what each call
 * returns or refuses. The first test writes a tab-separated part file, opens it and makes a
 * drawing of it. It then places views around the front view, checks their sheet coordinates,
 * generates dimensions and reads the view list back. The second test draws an unsaved part and
 * checks that saving records that part in the drawing file. Tests in the "CATIA" xUnit collection
 * do not run in parallel with each other.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class DrawingTests
    {
        /// <summary>
        /// Each call goes through this fixture: Ok gives the data of an accepted call and Refused
        /// gives the message of a refused one.
        /// </summary>
        private readonly CatiaAddinFixture _catia;

        public DrawingTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        /// <summary>
        /// Reads the sheet position as doubles, so it compares directly with arrays such as {
        /// 300.0, 70 }.
        /// </summary>
        private static double[] Place(JToken view) => new[] { (double)view["x_mm"], (double)view["y_mm"] };

        [Fact]
        public void Views_are_placed_around_their_parent_and_dimensioned_from_the_model()
        {
            string lever = _catia.File("drawing/lever.CATPart");
            // Each line is tab-separated: a header, the part name, then parameter lines of type,
            // name and value. There are three parameters, but the front view gets only 2
            // dimensions later, so not every parameter becomes one.
            File.WriteAllLines(lever, new[]
            {
                "CATIA V5 stand-in model\tPart", "Part\tLever",
                "Parameter\tLength\tLever\\Length\t80mm", "Parameter\tAngle\tLever\\Tilt\t15deg", "Parameter\tString\tLever\\Maker\tACME",
            });
            _catia.Ok("api_document_open", new { file_path = lever });
            // A model_path that matches no open document is refused before any drawing exists.
            Assert.StartsWith("No open document matches 'pulley.CATPart'", _catia.Refused("api_drawing_create", new { model_path = "pulley.CATPart" }));
            // Without model_path the drawing is made from the active document, the lever just
            // opened, so its source is the lever's path.
            Assert.Equal(lever, (string)_catia.Ok("api_drawing_create")["source"]);

            JToken front = _catia.Ok("api_drawing_add_base_view", new { x_mm = 300, y_mm = 250, scale = 2 });
            Assert.Equal("Front view", (string)front["name"]);
            // The parent lookup ignores case, since "front view" finds "Front view". The top view
            // keeps x 300 and moves 180 down to y 70, which fits the first-angle projection
            // reported later.
            JToken top = _catia.Ok("api_drawing_add_projected_view", new { parent_view_name = "front view", direction = "top" });
            Assert.Equal(new[] { 300.0, 70 }, Place(top));
            Assert.Equal("Front view", (string)top["reference_view"]);
            // The right view keeps y 250 and moves 240 left to x 60, again as first-angle
            // projection places it.
            Assert.Equal(new[] { 60.0, 250 }, Place(_catia.Ok("api_drawing_add_projected_view", new { parent_view_name = "Front view", direction = "right" })));
            // The iso view is offset diagonally from the front view by +240 in x and +180 in y.
            Assert.Equal(new[] { 540.0, 430 }, Place(_catia.Ok("api_drawing_add_projected_view", new { parent_view_name = "Front view", direction = "iso" })));

            JToken sectionA = _catia.Ok("api_drawing_add_section_view", new { parent_view_name = "Front view" });
            Assert.Equal("Section A-A", (string)sectionA["name"]);
            // With no cutting line given, the section lands 240 to the right of the front view.
            Assert.Equal(new[] { 540.0, 250 }, Place(sectionA));
            // This cut is a vertical line at x 250, and the section lands 240 to the left, at x
            // 60. Sections take the next letter, B-B.
            JToken sectionB = _catia.Ok("api_drawing_add_section_view", new { parent_view_name = "Front view", x1_mm = 250, y1_mm = 300, x2_mm = 250, y2_mm = 200 });
            Assert.Equal(new[] { 60.0, 250 }, Place(sectionB));
            Assert.Equal("catSectionView", (string)sectionB["type"]);
            JToken detail = _catia.Ok("api_drawing_add_detail_view", new { parent_view_name = "Front view", radius_mm = 10 });
            // All four values are read as strings so that one comparison covers them. The detail
            // view takes its parent's scale of 2.
            Assert.Equal(new[] { "Detail A", "780", "430", "2" }, new[] { detail["name"], detail["x_mm"], detail["y_mm"], detail["scale"] }.Select(t => (string)t));

            JToken dimensions = _catia.Ok("api_drawing_add_dimensions", new { view_name = "Front view" });
            Assert.Equal(new[] { 2, 2 }, new[] { (int)dimensions["generated"], (int)dimensions["total"] });
            // The top view generates no dimensions, while the front view generated 2.
            Assert.Equal(0, (int)_catia.Ok("api_drawing_add_dimensions", new { view_name = "Top view" })["generated"]);
            JToken list = _catia.Ok("api_drawing_list_views");
            Assert.Equal("catFirstAngle", (string)list["projection"]);
            // Views are listed in creation order.
            Assert.Equal(new[] { "Front view", "Top view", "Right view", "Iso view", "Section A-A", "Section B-B", "Detail A" }, list["views"].Select(v => (string)v["name"]));

            // The refusal names the sheet and lists every view on it, in creation order.
            Assert.Equal("View 'Side view' not found on sheet 'Sheet.1'. Views: Front view, Top view, Right view, Iso view, Section A-A, Section B-B, Detail A.",
                _catia.Refused("api_drawing_add_detail_view", new { parent_view_name = "Side view" }));
            Assert.StartsWith("Unknown projection direction 'aft'", _catia.Refused("api_drawing_add_projected_view", new { parent_view_name = "Front view", direction = "aft" }));
            // Activating the part makes it the active document, so drawing calls are then refused.
            _catia.Ok("api_document_activate", new { name_or_path = lever });
            Assert.StartsWith("The active document is not a CATIA drawing", _catia.Refused("api_drawing_list_views"));
        }

        [Fact]
        public void A_new_drawing_of_an_unsaved_part_is_a_drawing_that_shows_that_part()
        {
            _catia.Ok("api_document_new_part");
            _catia.NewBlock();
            // The unsaved part has only a name, and that name is enough for model_path to match
            // it.
            string part = (string)_catia.Ok("api_document_info")["Document"];
            string drawing = (string)_catia.Ok("api_drawing_create", new { model_path = part })["name"];
            // Creating the drawing makes it the active document.
            Assert.Equal("Drawing", (string)_catia.Ok("api_document_info")["DocumentType"]);
            Assert.Contains((JArray)_catia.Ok("api_document_list_open"), d => (string)d["Document"] == drawing && (string)d["DocumentType"] == "Drawing");

            _catia.Ok("api_drawing_add_base_view");
            Assert.Equal(2, (int)_catia.Ok("api_drawing_add_dimensions", new { view_name = "Front view" })["generated"]);
            // No extension was given, so the save appends .CATDrawing.
            string path = (string)_catia.Ok("api_document_save_as", new { file_path = _catia.File("drawing/block") })["path"];
            Assert.EndsWith("block.CATDrawing", path);
            // In the saved file, the one line starting with "View" holds the source document's
            // name in its fifth tab-separated field.
            Assert.Equal(part, File.ReadAllLines(path).Select(l => l.Split('\t')).Single(f => f[0] == "View")[4]);
        }
    }
}
