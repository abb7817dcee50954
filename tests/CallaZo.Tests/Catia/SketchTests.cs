/*
 * Exercises the CATIA add-in's sketch commands end to end. Each test starts from a new part or
 * block, sends commands with anonymous-object arguments, and checks both the JSON replies and the
 * tab-separated records written when the part is saved. Commands that should succeed go through
 * the fixture's Ok, and expected refusals go through Refused, whose message is compared exactly or
 * by prefix. Saved saves the active part to a fresh file every time, so assertions made after a
 * command see the document as it stands at that moment.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Catia
{
    /// <summary>
    /// Membership in the CATIA collection keeps these tests from running in parallel with the other
    /// tests of that collection, which use the same fixture.
    /// </summary>
    [Collection("CATIA")]
    public class SketchTests
    {
        /// <summary>
        /// Every command goes through this fixture. Its document state carries from one call to the
        /// next within a test.
        /// </summary>
        private readonly CatiaAddinFixture _catia;

        public SketchTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        /// <summary>A new part with one sketch; returns the sketch's name.</summary>
        private string NewSketch(double[] origin, double[] normal, string name = null)
        {
            // A fresh part comes first, so record indexes such as Saved(...)[0] refer to this
            // test's own entities.
            _catia.Ok("api_document_new_part");
            // Returns the name given in the reply, so callers that pass no name get whatever name
            // the add-in assigned.
            return (string)_catia.Ok("api_sketch_create", new { origin, normal, name })["sketch_name"];
        }

        /// <summary>The active part's saved records of one kind, their fields after the kind.</summary>
        private string[][] Saved(string kind)
        {
            // A new GUID-named file on each call keeps successive saves in one test from reading
            // an earlier file.
            string path = _catia.File("sketches/" + System.Guid.NewGuid().ToString("N") + ".CATPart");
            _catia.Ok("api_document_save_as", new { file_path = path });
            // Each line is split on tabs and field 0, the kind, is dropped. A line
            // 'Line2D\ta\tb\tc' becomes the row [a, b, c], so Saved(kind)[0][2] is the third field
            // after the kind. Rows keep file order.
            return File.ReadAllLines(path).Select(l => l.Split('\t')).Where(f => f[0] == kind).Select(f => f.Skip(1).ToArray()).ToArray();
        }

        /// <summary>
        /// Single fails the test if the sketch is missing from api_sketch_list or listed twice.
        /// </summary>
        private JToken Listed(string sketch) => ((JArray)_catia.Ok("api_sketch_list")).Single(s => (string)s["name"] == sketch);

        [Fact]
        public void Sketches_are_made_on_origin_or_offset_planes_and_deleted_with_their_plane()
        {
            // This sketch lies on a plane offset to z 5, and the add-in chooses its name.
            string lid = NewSketch(new[] { 10.0, 20, 5 }, new[] { 0.0, 0, 1 });
            // An explicit plane 'XY' with a -Z normal is accepted and echoed back in the reply's
            // plane field.
            Assert.Equal("XY", (string)_catia.Ok("api_sketch_create", new { origin = new[] { 0, 0, 0 }, normal = new[] { 0, 0, -1 }, name = "Base", plane = "XY" })["plane"]);
            Assert.Contains("Tilted sketch planes", _catia.Refused("api_sketch_create", new { origin = new[] { 0, 0, 0 }, normal = new[] { 0, 1, 1 }, plane = "XY" }));
            Assert.Contains("Rotated sketch x_dir", _catia.Refused("api_sketch_create", new { origin = new[] { 0, 0, 0 }, normal = new[] { 1, 0, 0 }, x_dir = new[] { 0, 0, 1 } }));
            // Names clash regardless of case: 'base' collides with the earlier 'Base'. The message
            // quotes the requested spelling.
            Assert.Equal("A sketch named 'base' already exists.", _catia.Refused("api_sketch_create", new { origin = new[] { 0, 0, 0 }, normal = new[] { 0, 0, 1 }, name = "base" }));
            Assert.Contains("'origin'", _catia.Refused("api_sketch_create", new { normal = new[] { 0, 0, 1 } }));
            // Only the two accepted sketches are listed, in creation order, so none of the refused
            // requests left a sketch behind.
            Assert.Equal(new[] { lid, "Base" }, ((JArray)_catia.Ok("api_sketch_list")).Select(s => (string)s["name"]));

            // A line from the frame's origin lands at the origin's place in the sketch's axis, which sits on the offset plane.
            _catia.Ok("api_sketch_line_two_points", new { sketch_name = lid, x2 = 5 });
            // The line from (0,0) to (5,0) in sketch coordinates comes out as '10 20 15 20'. The
            // origin's x 10 and y 20 are added to both ends, which shows that omitted x1, y1 and
            // y2 count as zero.
            Assert.Equal("10 20 15 20", Saved("Line2D")[0][2]);
            // The first sketch's axis is saved with origin 0 0 5 and directions 1 0 0 and 0 1 0.
            // The requested x and y of 10 and 20 appear in the line's coordinates instead.
            Assert.Equal("0 0 5 1 0 0 0 1 0", Saved("Sketch")[0][3]);
            // With a -Z normal, Base keeps x along +X and flips y to 0 -1 0, so x × y = (0, 0, -1)
            // points along the normal.
            Assert.Equal("0 0 0 1 0 0 0 -1 0", Saved("Sketch")[1][3]);
            // The offset sketch created one offset plane, Plane.1, 5 from the xy plane. Its last
            // field is empty.
            Assert.Equal(new[] { "Plane.1", "xy plane", "5", "" }, Saved("PlaneOffset")[0]);

            _catia.Ok("api_sketch_delete", new { sketch_name = lid });
            // Deleting the sketch also removed the offset plane it was placed on.
            Assert.Empty(Saved("PlaneOffset"));
            Assert.Equal("Base", (string)((JArray)_catia.Ok("api_sketch_list")).Single()["name"]);
            // A second delete of the same name is refused as not found.
            Assert.Equal($"Sketch '{lid}' not found.", _catia.Refused("api_sketch_delete", new { sketch_name = lid }));
        }

        [Fact]
        public void A_sketch_a_feature_is_built_on_is_not_deleted()
        {
            // The refusal below shows that after NewBlock the part holds a sketch 'Base' consumed
            // by 'Pad.1'.
            _catia.NewBlock();
            _catia.Sketch("Spare");
            // StartsWith checks only the opening of the message.
            Assert.StartsWith("Sketch 'Base' is still consumed by 'Pad.1'.", _catia.Refused("api_sketch_delete", new { sketch_name = "Base" }));
            _catia.Ok("api_document_rebuild");
            _catia.Ok("api_sketch_delete", new { sketch_name = "Spare" });
            // Only Spare was removed, and Base remains as the single listed sketch.
            Assert.Equal("Base", (string)((JArray)_catia.Ok("api_sketch_list")).Single()["name"]);
        }

        [Fact]
        public void Points_lines_and_outlines_are_drawn_with_shared_corners()
        {
            // Because the sketch is at the origin with a +Z normal, its coordinates equal the
            // model's x and y.
            string s = NewSketch(new[] { 0.0, 0, 0 }, new[] { 0.0, 0, 1 });
            _catia.Ok("api_sketch_point", new { sketch_name = s, x = 1, y = 2 });
            _catia.Ok("api_sketch_line_two_points", new { sketch_name = s, x2 = 10 });
            _catia.Ok("api_sketch_rectangle_two_points", new { sketch_name = s, x1 = 0, y1 = 0, x2 = 20, y2 = 10 });
            _catia.Ok("api_sketch_polyline", new { sketch_name = s, points = new[] { new[] { 0, 0 }, new[] { 5, 0 }, new[] { 5, 5 } }, closed = true });
            // Points may be [x, y] arrays or {x, y} objects within one list. The contour closes by
            // repeating its first point.
            var contour = new object[] { new[] { 0, 0 }, new { x = 1, y = 0 }, new[] { 1, 5 }, new[] { 0, 5 }, new[] { 0, 0 } };
            _catia.Ok("api_sketch_text", new { sketch_name = s, text = "I", outlines = new[] { contour } });
            // The totals add up as follows. Points: 1 from the point, 2 from the line, 4 shared
            // corners for the rectangle, 3 for the closed polyline, and 4 for the contour, whose
            // repeated point is not counted again, giving 14. Lines: 1 + 4 + 3 + 4 = 12.
            Assert.Equal(new[] { 14, 12, 0 }, new[] { "points", "lines", "circles" }.Select(k => (int)Listed(s)[k]));

            // Skip(1) drops the earlier single line, leaving the rectangle's four edges in save
            // order.
            string[][] rectangle = Saved("Line2D").Skip(1).Take(4).ToArray();
            // The second edge is the right side, at x 20 from y 0 to 10.
            Assert.Equal("20 0 20 10", rectangle[1][2]);
            // Fields 3 and 4 name an edge's start and end points. The first edge starts where the
            // fourth ends, and it ends where the second starts, so the corners are shared rather
            // than duplicated.
            Assert.Equal(rectangle[0][3], rectangle[3][4]);
            Assert.Equal(rectangle[0][4], rectangle[1][3]);

            Assert.Equal("'y' is required.", _catia.Refused("api_sketch_point", new { sketch_name = s, x = 1 }));
            // With only x2 given, y1 and y2 are both zero, so two of the edges would have zero
            // length.
            Assert.Equal("CATIA cannot create a line of zero length.", _catia.Refused("api_sketch_rectangle_two_points", new { sketch_name = s, x2 = 5 }));
            Assert.Equal("At least 2 points are required for a polyline.", _catia.Refused("api_sketch_polyline", new { sketch_name = s, points = new[] { new[] { 0, 0 } } }));
            Assert.Contains("'outlines'", _catia.Refused("api_sketch_text", new { sketch_name = s, text = "I" }));
            Assert.Equal("Sketch 'Nope' not found.", _catia.Refused("api_sketch_line_two_points", new { sketch_name = "Nope", x2 = 1 }));
            // The sketch name is checked even when every other argument is present.
            Assert.Equal("'sketch_name' argument is required.", _catia.Refused("api_sketch_point", new { x = 1, y = 1 }));
        }

        [Fact]
        public void Arcs_ellipses_splines_and_slots_keep_their_geometry()
        {
            string s = NewSketch(new[] { 0.0, 0, 0 }, new[] { 0.0, 0, 1 });
            _catia.Ok("api_sketch_circle_center_radius", new { sketch_name = s, radius = 5 });
            // This arc has radius 5 and starts at 90°, sweeping -90° back to 0°.
            _catia.Ok("api_sketch_arc", new { sketch_name = s, radius = 5, start_angle_deg = 90, sweep_angle_deg = -90 });
            _catia.Ok("api_sketch_ellipse_center_radii", new { sketch_name = s, radius_x = 3, radius_y = 5 });
            _catia.Ok("api_sketch_ellipse_arc", new { sketch_name = s, radius_x = 5, radius_y = 3, sweep_angle_deg = 90 });
            _catia.Ok("api_sketch_spline", new { sketch_name = s, points = new object[] { new[] { 0, 0 }, new { x = 1, y = 2 }, new[] { 3, 1 } } });
            _catia.Ok("api_sketch_slot", new { sketch_name = s, length_mm = 20, width_mm = 6 });
            // Of the 4 circles, one is the circle, one the arc, and two are the slot's end arcs.
            // The 2 lines are the slot's straight sides.
            Assert.Equal(new[] { 8, 2, 4 }, new[] { "points", "lines", "circles" }.Select(k => (int)Listed(s)[k]));

            // The arc is saved as centre 0 0 and radius 5, then 0 to π/2 radians: the negative
            // sweep from 90° is stored as the range from 0 to 90°.
            Assert.Equal("0 0 5 0 1.5707963267948966", Saved("Circle2D")[1][2]);
            string[][] ellipses = Saved("Ellipse2D");
            // Fields 4 and 5 of the full ellipse come out as 5 then 3, the reverse of radius_x 3
            // and radius_y 5.
            Assert.Equal(new[] { "5", "3" }, ellipses[0][2].Split(' ').Skip(4).Take(2));
            // The ellipse arc's 90° sweep is stored as 0 to 1.5707963267948966 radians after the
            // centre, a direction and radii 5 and 3.
            Assert.Equal("0 0 1 0 5 3 0 1.5707963267948966", ellipses[1][2]);
            // The spline saves one control point for each of the three given points.
            Assert.Equal(3, Saved("ControlPoint2D").Length);
            // Only the slot creates Line2D records in this sketch. Its arcs follow the circle and
            // the arc in the Circle2D records.
            string[][] slotLines = Saved("Line2D"), slotArcs = Saved("Circle2D").Skip(2).ToArray();
            // A slot of length 20 and width 6 centred at the origin has straight sides at y ±3.
            // They run between x ±7, which is 20/2 minus the end radius of 3. The bottom side runs
            // left to right and the top side right to left.
            Assert.Equal(new[] { "-7 -3 7 -3", "7 3 -7 3" }, slotLines.Select(l => l[2]));
            // The first end arc has centre (7, 0) and radius 3, half the width.
            Assert.Equal("7 0 3", string.Join(" ", slotArcs[0][2].Split(' ').Take(3)));
            // This arc's point fields are the bottom side's end and the top side's start, so it
            // joins the two sides at x 7.
            Assert.Equal(new[] { slotLines[0][4], slotLines[1][3] }, slotArcs[0].Skip(3));

            Assert.Equal("'radius' is required.", _catia.Refused("api_sketch_circle_center_radius", new { sketch_name = s }));
            // A radius of zero is refused along with other non-positive sizes.
            Assert.Contains("radius and its arc's extent to be positive", _catia.Refused("api_sketch_circle_center_radius", new { sketch_name = s, radius = 0 }));
            Assert.Equal("'sweep_angle_deg' is required.", _catia.Refused("api_sketch_arc", new { sketch_name = s, radius = 5 }));
            Assert.Equal("'radius_y' is required.", _catia.Refused("api_sketch_ellipse_center_radii", new { sketch_name = s, radius_x = 3 }));
            Assert.Equal("'sweep_angle_deg' is required.", _catia.Refused("api_sketch_ellipse_arc", new { sketch_name = s, radius_x = 3, radius_y = 2 }));
            // The second point is called Point 1, so point numbers in the message count from zero.
            Assert.StartsWith("Point 1 must be {x, y} or [x, y]", _catia.Refused("api_sketch_spline", new { sketch_name = s, points = new object[] { new[] { 0, 0 }, "x" } }));
            // Equal length and width are refused because the length must be strictly greater.
            Assert.Equal("'length_mm' must be greater than 'width_mm', and both positive.", _catia.Refused("api_sketch_slot", new { sketch_name = s, length_mm = 6, width_mm = 6 }));
            Assert.Contains("use api_sketch_text with outlines", _catia.Refused("api_sketch_text_native", new { sketch_name = s, text = "A" }));
        }

        [Fact]
        public void Constraints_and_dimensions_go_on_the_referenced_entities()
        {
            string s = NewSketch(new[] { 0.0, 0, 0 }, new[] { 0.0, 0, 1 });
            // The rectangle's edges become L:1 to L:4 in drawing order.
            _catia.Ok("api_sketch_rectangle_two_points", new { sketch_name = s, x2 = 20, y2 = 10 });
            // This circle becomes C:1.
            _catia.Ok("api_sketch_circle_center_radius", new { sketch_name = s, cx = 10, cy = 5, radius = 2 });
            _catia.Ok("api_sketch_constraint_add", new { sketch_name = s, type = "Horizontal", entity1 = "L:1" });
            // The type and the entity prefix are matched regardless of case, so 'perpendicular'
            // and 'l:1' are accepted.
            _catia.Ok("api_sketch_constraint_add", new { sketch_name = s, type = "perpendicular", entity1 = "l:1", entity2 = "L:2" });
            _catia.Ok("api_sketch_dimension_add", new { sketch_name = s, entity = "L:1", value = 20 });
            // This diameter of 4 is saved below as a radius constraint of 2mm.
            _catia.Ok("api_sketch_dimension_add", new { sketch_name = s, entity = "C:1", value = 4, type = "diameter" });
            _catia.Ok("api_sketch_dimension_add", new { sketch_name = s, entity = "L:1", entity2 = "L:2", value = 90, type = "angular", driven = true });
            // No driven argument is given, yet the saved length shows catCstModeDrivenDimension,
            // so leaving it out sets the dimension to driven.
            _catia.Ok("api_sketch_dimension_set_driven", new { sketch_name = s, entity = "L:1", type = "linear" });
            // The angular dimension is found with its entities given in the opposite order, and
            // driven false sets it back to driving.
            _catia.Ok("api_sketch_dimension_set_driven", new { sketch_name = s, entity = "L:2", entity2 = "L:1", type = "angular", driven = false });

            // Constraints are saved in creation order. Geometric constraints have an empty value
            // field, which shows as a double space. L:n and C:n are saved as Line.n and Circle.n.
            Assert.Equal(new[]
            {
                "catCstTypeHorizontality catCstModeDrivingDimension  Line.1",
                "catCstTypePerpendicularity catCstModeDrivingDimension  Line.1 Line.2",
                "catCstTypeLength catCstModeDrivenDimension 20mm Line.1",
                "catCstTypeRadius catCstModeDrivingDimension 2mm Circle.1",
                "catCstTypeAngle catCstModeDrivingDimension 90deg Line.1 Line.2",
            }, Saved("SketchConstraint").Select(c => string.Join(" ", c.Skip(1))));

            Assert.Equal("A 'parallel' constraint needs 'entity2'.", _catia.Refused("api_sketch_constraint_add", new { sketch_name = s, type = "parallel", entity1 = "L:1" }));
            Assert.StartsWith("Constraint type 'glued' is not supported.", _catia.Refused("api_sketch_constraint_add", new { sketch_name = s, type = "glued", entity1 = "L:1" }));
            // References must use the prefix:number form, so a saved name such as 'Line.1' is
            // refused.
            Assert.StartsWith("Entity reference 'Line.1' is not valid.", _catia.Refused("api_sketch_constraint_add", new { sketch_name = s, type = "fix", entity1 = "Line.1" }));
            // The rectangle has only four lines, so there is no L:5.
            Assert.StartsWith("Entity 'L:5' not found", _catia.Refused("api_sketch_constraint_add", new { sketch_name = s, type = "fix", entity1 = "L:5" }));
            Assert.Contains("needs a line", _catia.Refused("api_sketch_dimension_add", new { sketch_name = s, entity = "P:1", value = 3 }));
            Assert.Equal("An angular dimension needs 'entity2'.", _catia.Refused("api_sketch_dimension_add", new { sketch_name = s, entity = "L:1", value = 3, type = "angular" }));
            // The only linear dimension is on L:1, so none is found on L:2.
            Assert.Equal("No linear dimension found on L:2 in '" + s + "'.", _catia.Refused("api_sketch_dimension_set_driven", new { sketch_name = s, entity = "L:2", type = "linear" }));
        }

        [Fact]
        public void Deleting_entities_keeps_shared_points_and_discards_an_emptied_sketch()
        {
            // The sketch is at z 3, so it sits on an offset plane that the end of the test checks
            // for.
            string s = NewSketch(new[] { 0.0, 0, 3 }, new[] { 0.0, 0, 1 });
            _catia.Ok("api_sketch_rectangle_two_points", new { sketch_name = s, x2 = 20, y2 = 10 });
            // This dimension on L:1 lets the test check that deleting the line also removes its
            // constraint.
            _catia.Ok("api_sketch_dimension_add", new { sketch_name = s, entity = "L:1", value = 20 });

            _catia.Ok("api_sketch_entity_delete", new { sketch_name = s, entity = "L:1" });
            // All four corners remain, because each is still used by another edge, while the lines
            // drop to three.
            Assert.Equal(new[] { 4, 3 }, new[] { "points", "lines" }.Select(k => (int)Listed(s)[k]));
            Assert.Empty(Saved("SketchConstraint"));
            // Undo restores both the line and its dimension.
            _catia.Ok("api_document_undo");
            Assert.Equal(4, (int)Listed(s)["lines"]);

            // Saving, closing and reopening checks that the undone state is in the file and not
            // only in memory.
            string path = _catia.File("sketches/kept.CATPart");
            _catia.Ok("api_document_save_as", new { file_path = path });
            _catia.Ok("api_document_close", new { name_or_path = path });
            _catia.Ok("api_document_open", new { file_path = path });
            Assert.Equal(new[] { 4, 4 }, new[] { "points", "lines" }.Select(k => (int)Listed(s)[k]));
            Assert.Single(Saved("SketchConstraint"));

            Assert.StartsWith("Entity 'L:5' not found", _catia.Refused("api_sketch_entity_delete", new { sketch_name = s, entity = "L:5" }));
            // Each pass deletes L:1 again and succeeds, so references are renumbered after a
            // deletion.
            for (int left = 3; left > 0; left--)
            {
                _catia.Ok("api_sketch_entity_delete", new { sketch_name = s, entity = "L:1" });
                Assert.Equal(left, (int)Listed(s)["lines"]);
            }
            // Deleting the last line empties the sketch, which removes the sketch itself and then
            // its offset plane.
            _catia.Ok("api_sketch_entity_delete", new { sketch_name = s, entity = "L:1" });
            Assert.Empty((JArray)_catia.Ok("api_sketch_list"));
            Assert.Empty(Saved("PlaneOffset"));
        }
    }
}
