/*
 * Builds sketches through the add-in's HTTP operations and then reads the resulting NXOpen
 * geometry straight from the work part to check where it lies in model space. The tests cover
 * plane and axis resolution, the curves each sketch operation adds, native text placement, entity
 * references for constraints and dimensions, deletion, and conversion from millimetres in an inch
 * part. Each test starts with a new part, because parts stay open in the shared NX session.
 * Geometry returns curves in the order the operations added them, and several checks index into
 * that order.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NXOpen;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxSketchingTests
    {
        private readonly NxFixture _nx;

        public NxSketchingTests(NxFixture nx)
        {
            _nx = nx;
        }

        /// <summary>
        /// Finds the sketch by its exact name among the work part's sketches; Single throws if none
        /// or several match.
        /// </summary>
        private static NXObject[] Geometry(string sketch) =>
            NXOpen.Session.GetSession().Parts.Work.Sketches.ToArray().Single(s => s.Name == sketch).GetAllGeometry();

        /// <summary>
        /// Rounds to nine decimals so exact array equality can be used despite floating-point
        /// residue from the plane transforms.
        /// </summary>
        private static double[] Xyz(Point3d p) => new[] { p.X, p.Y, p.Z }.Select(v => System.Math.Round(v, 9)).ToArray();

        [Fact]
        public void Sketches_are_made_on_standard_and_custom_planes_and_listed()
        {
            Ok("api_document_new_part");
            // An unnamed sketch gets the first free automatic name, here SKETCH_000.
            JToken xy = Ok("api_sketch_create", new { plane = "XY" });
            Assert.Equal("SKETCH_000", (string)xy["name"]);
            JToken xz = Ok("api_sketch_create", new { plane = "xz", name = "Side" });
            // XZ is reported with normal (0,-1,0) and x_dir (1,0,0).
            Assert.Equal(new[] { 0.0, -1, 0 }, xz["normal"].ToObject<double[]>());
            Assert.Equal(new[] { 1.0, 0, 0 }, xz["x_dir"].ToObject<double[]>());
            JToken yz = Ok("api_sketch_create", new { plane = "YZ" });
            // YZ is reported with normal (1,0,0) and x_dir (0,1,0), so sketch x runs along Y and
            // sketch y along Z.
            Assert.Equal(new[] { 1.0, 0, 0 }, yz["normal"].ToObject<double[]>());
            Assert.Equal(new[] { 0.0, 1, 0 }, yz["x_dir"].ToObject<double[]>());

            // A normal wins over the plane; the X direction is laid into the plane, or the part's X axis when it is along the normal.
            JToken custom = Ok("api_sketch_create", new { name = "Tilted", plane = "YZ", origin = new[] { 5, 0, 0 }, normal = new[] { 0, 0, 2 }, x_dir = new[] { 3, 0, 4 } });
            // The origin (5,0,0) is taken as given.
            Assert.Equal(new[] { 5.0, 0, 0 }, custom["origin"].ToObject<double[]>());
            // The normal (0,0,2) overrides the YZ plane and is normalised to (0,0,1).
            Assert.Equal(new[] { 0.0, 0, 1 }, custom["normal"].ToObject<double[]>());
            // x_dir (3,0,4) loses its component along the normal, leaving (3,0,0), which
            // normalises to (1,0,0).
            Assert.Equal(new[] { 1.0, 0, 0 }, custom["x_dir"].ToObject<double[]>());
            // The name is given as "tilted" but reaches "Tilted", so sketch names match regardless
            // of case.
            Ok("api_sketch_line_two_points", new { sketch_name = "tilted", x1 = 0, y1 = 0, x2 = 0, y2 = 10 });
            Line line = (Line)Geometry("Tilted")[0];
            // Sketch (0,10) lands at origin (5,0,0) plus 10 along Y, giving (5,10,0).
            Assert.Equal(new[] { 5.0, 10, 0 }, Xyz(line.EndPoint));
            // x_dir (0,3,0) lies along the normal (0,1,0), so nothing remains after projection and
            // the part's X axis (1,0,0) is used instead.
            Assert.Equal(new[] { 1.0, 0, 0 }, Ok("api_sketch_create", new { plane = "XY", normal = new[] { 0, 1, 0 }, x_dir = new[] { 0, 3, 0 } })["x_dir"].ToObject<double[]>());

            JArray list = (JArray)Ok("api_sketch_list");
            // The list follows creation order. Automatic numbers count only unnamed sketches, so
            // Side and Tilted don't use up a number.
            Assert.Equal(new[] { "SKETCH_000", "Side", "SKETCH_001", "Tilted", "SKETCH_002" }, list.Select(s => (string)s["name"]));
            // Index 3 is Tilted, which holds the one line added above.
            Assert.Equal(1, (int)list[3]["curve_count"]);

            Assert.StartsWith("Plane 'top' is not one of XY, XZ or YZ", Refused("api_sketch_create", new { plane = "top" }));
            // The refusal names every open sketch in list order.
            Assert.Equal("No sketch named 'Front'. Open sketches: 'SKETCH_000', 'Side', 'SKETCH_001', 'Tilted', 'SKETCH_002'.",
                Refused("api_sketch_point", new { sketch_name = "Front", x = 1, y = 2 }));
        }

        [Fact]
        public void Each_kind_of_geometry_is_added_where_the_sketch_lies()
        {
            Ok("api_document_new_part");
            // The origin is lifted to Z=100, so each expected point below is offset by 100 in Z.
            Ok("api_sketch_create", new { name = "S", plane = "XZ", origin = new[] { 0, 0, 100 } });
            Ok("api_sketch_point", new { sketch_name = "S", x = 1, y = 2 });
            // A construction line is still sketch geometry, and it is counted in the totals below.
            Ok("api_sketch_line_two_points", new { sketch_name = "S", x1 = 0, y1 = 0, x2 = 30, y2 = 0, construction = true });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "S", cx = 10, cy = 5, radius = 4 });
            Ok("api_sketch_rectangle_two_points", new { sketch_name = "S", x1 = 0, y1 = 0, x2 = 20, y2 = 10 });
            Ok("api_sketch_arc", new { sketch_name = "S", radius = 6, start_angle_deg = 0, sweep_angle_deg = 90 });
            Ok("api_sketch_ellipse_center_radii", new { sketch_name = "S", cx = 0, cy = 0, radius_x = 8, radius_y = 3, rotation_deg = 90 });
            Ok("api_sketch_ellipse_arc", new { sketch_name = "S", cx = 0, cy = 0, radius_x = 8, radius_y = 3, start_angle_deg = 0, sweep_angle_deg = 180 });
            Ok("api_sketch_spline", new { sketch_name = "S", points = new[] { new[] { 0, 0 }, new[] { 5, 5 }, new[] { 10, 0 }, new[] { 15, 5 } } });
            Ok("api_sketch_polyline", new { sketch_name = "S", points = new[] { new[] { 0, 0 }, new[] { 5, 0 }, new[] { 5, 5 } }, closed = true });
            Ok("api_sketch_slot", new { sketch_name = "S", cx = 0, cy = 0, length_mm = 20, width_mm = 6 });
            // Two outlines are passed: one of three points and one of a single point.
            JToken added = Ok("api_sketch_text", new { sketch_name = "S", outlines = new[] { new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 1, 1 } }, new[] { new[] { 2, 2 } } } });
            Assert.Equal("S", (string)added["sketch"]);

            NXObject[] geometry = Geometry("S");
            // The terms follow the calls in order. The rectangle is four curves, the closed
            // three-point polyline three (its closing side included), the slot four and the text
            // outlines three.
            Assert.Equal(1 + 1 + 1 + 4 + 1 + 1 + 1 + 1 + 3 + 4 + 3, geometry.Length);
            // curve_count in the list agrees with the NXOpen geometry count.
            Assert.Equal(geometry.Length, (int)((JArray)Ok("api_sketch_list"))[0]["curve_count"]);
            // On XZ the sketch's x runs along X and its y along Z.
            Assert.Equal(new[] { 1.0, 0, 102 }, Xyz(((NXOpen.Point)geometry[0]).Coordinates));
            // Index 1 is the construction line; its end (30,0) maps to (30,0,100).
            Assert.Equal(new[] { 30.0, 0, 100 }, Xyz(((Line)geometry[1]).EndPoint));
            // Index 2 is the circle; its centre (10,5) maps to (10,0,105).
            Assert.Equal(new[] { 10.0, 0, 105 }, Xyz(((Arc)geometry[2]).CenterPoint));
            // Indices 3 to 6 are the rectangle's sides. The second side ends at the far corner
            // (20,10), which maps to (20,0,110).
            Assert.Equal(new[] { 20.0, 0, 110 }, Xyz(((Line)geometry[4]).EndPoint));
            // The fourth side ends back at the first corner (0,0), so the rectangle runs round
            // from (x1,y1) and closes on it.
            Assert.Equal(new[] { 0.0, 0, 100 }, Xyz(((Line)geometry[6]).EndPoint));
            // The final Line in the sketch also ends at sketch (0,0), which is (0,0,100) in the
            // model.
            Assert.Equal(new[] { 0.0, 0, 100 }, Xyz(((Line)geometry.OfType<Line>().Last()).EndPoint));

            // Length 5 is not greater than width 6, so no slot is added.
            Assert.Equal("'length_mm' must be greater than 'width_mm', and both positive.",
                Refused("api_sketch_slot", new { sketch_name = "S", length_mm = 5, width_mm = 6 }));
            Assert.Equal("'radius' argument is required.", Refused("api_sketch_circle_center_radius", new { sketch_name = "S", cx = 0, cy = 0 }));
            Assert.Equal("'points' needs at least 2 points.", Refused("api_sketch_spline", new { sketch_name = "S", points = new[] { new[] { 0, 0 } } }));
        }

        [Fact]
        public void Native_text_lies_on_the_sketch_plane()
        {
            Ok("api_document_new_part");
            Ok("api_sketch_create", new { name = "Label", plane = "YZ", origin = new[] { 7, 0, 0 } });
            // Left and bottom alignment at (0,0) anchor the text's lower-left corner at the sketch
            // origin.
            JToken text = Ok("api_sketch_text_native", new { sketch_name = "Label", text = "Hi", fontsize = 10, cx = 0, cy = 0, halign = "left", valign = "bottom" });
            Assert.False((bool)text["constrained"]);
            // The curves are taken from the one Text feature in the part, and each is expected to
            // be a Line; Cast throws otherwise.
            Line[] lines = NXOpen.Session.GetSession().Parts.Work.Features.ToArray().OfType<NXOpen.Features.Text>().Single().GetEntities().Cast<Line>().ToArray();
            Assert.Equal(lines.Length, (int)text["curves"]);
            Point3d[] ends = lines.SelectMany(l => new[] { l.StartPoint, l.EndPoint }).ToArray();
            // Every end lies at X=7, the sketch origin's X, so the text is flat in the YZ sketch
            // plane.
            Assert.All(ends, p => Assert.Equal(7, p.X, 9));
            Assert.Equal(0, ends.Min(p => p.Y), 6);
            // On YZ, sketch x runs along Y and sketch y along Z, so the lower-left anchor puts
            // both minima at 0.
            Assert.Equal(0, ends.Min(p => p.Z), 6);
            // The tallest point reaches Z=10, the fontsize.
            Assert.Equal(10, ends.Max(p => p.Z), 6);

            // A blank string yields no curves and is refused.
            Assert.Equal("The NX text feature produced no curves.", Refused("api_sketch_text_native", new { sketch_name = "Label", text = " ", fontsize = 10, cx = 0, cy = 0 }));
            // Only the earlier text feature remains, so the refused call left no feature behind.
            Assert.Single(NXOpen.Session.GetSession().Parts.Work.Features.ToArray());
            Assert.Equal("'text' argument is required.", Refused("api_sketch_text_native", new { sketch_name = "Label", fontsize = 10, cx = 0, cy = 0 }));
        }

        [Fact]
        public void Constraints_and_dimensions_act_on_referenced_entities()
        {
            Ok("api_document_new_part");
            Ok("api_sketch_create", new { name = "C", plane = "XY" });
            Ok("api_sketch_line_two_points", new { sketch_name = "C", x1 = 0, y1 = 0, x2 = 30, y2 = 1 });
            Ok("api_sketch_line_two_points", new { sketch_name = "C", x1 = 30, y1 = 0, x2 = 30, y2 = 20 });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "C", cx = 0, cy = 0, radius = 4 });
            Ok("api_sketch_arc", new { sketch_name = "C", radius = 4, sweep_angle_deg = 90 });

            // References take the form kind:index[:point]. L:1 is the first line, and indices
            // count from 1 within each kind.
            Ok("api_sketch_constraint_add", new { sketch_name = "C", type = "Horizontal", entity1 = "L:1" });
            // The lower-case reference l:2 is also accepted.
            Ok("api_sketch_constraint_add", new { sketch_name = "C", type = "coincident", entity1 = "L:1:end", entity2 = "l:2:start" });
            // C:1 and A:1 are the first circle and the first arc.
            Ok("api_sketch_constraint_add", new { sketch_name = "C", type = "equal", entity1 = "C:1", entity2 = "A:1" });
            Assert.Equal("A 'coincident' constraint needs 'entity2'.", Refused("api_sketch_constraint_add", new { sketch_name = "C", type = "coincident", entity1 = "L:1" }));
            Assert.StartsWith("'symmetric' is not supported", Refused("api_sketch_constraint_add", new { sketch_name = "C", type = "symmetric", entity1 = "L:1", entity2 = "L:2" }));
            Assert.StartsWith("Constraint type 'glue' is not recognised.", Refused("api_sketch_constraint_add", new { sketch_name = "C", type = "glue", entity1 = "L:1" }));
            Assert.Equal("Point 'top' in 'L:1:top' is not recognised. Use start, end, center or mid.",
                Refused("api_sketch_constraint_add", new { sketch_name = "C", type = "fix", entity1 = "L:1:top" }));
            // The sketch has two lines, so L:3 is out of range and the message gives the count.
            Assert.Equal("Sketch 'C' has 2 line(s), so there is no 'L:3'.", Refused("api_sketch_constraint_add", new { sketch_name = "C", type = "fix", entity1 = "L:3" }));
            Assert.StartsWith("'Q:1' is not a sketch entity reference.", Refused("api_sketch_dimension_add", new { sketch_name = "C", entity = "Q:1", value = 1 }));
            // L:0 is rejected as malformed rather than out of range, because indices start at 1.
            Assert.StartsWith("'L:0' is not a sketch entity reference.", Refused("api_sketch_entity_delete", new { sketch_name = "C", entity = "L:0" }));

            // The first dimension on L:1 creates expression p0 = 30, and updated is false because
            // no dimension of that kind existed.
            JToken linear = Ok("api_sketch_dimension_add", new { sketch_name = "C", entity = "L:1", value = 30 });
            Assert.False((bool)linear["updated"]);
            Assert.Equal("30", (string)Ok("api_parameters_get", new { name = "p0" })["expression"]);
            // A second linear dimension on the same line changes the existing one instead of
            // adding another, so p0 becomes 35.
            Assert.True((bool)Ok("api_sketch_dimension_add", new { sketch_name = "C", entity = "L:1", value = 35 })["updated"]);
            Assert.Equal("35", (string)Ok("api_parameters_get", new { name = "p0" })["expression"]);
            Ok("api_sketch_dimension_add", new { sketch_name = "C", type = "radial", entity = "A:1", value = 4 });
            // driven = true makes this a reference dimension from the start.
            Ok("api_sketch_dimension_add", new { sketch_name = "C", type = "diameter", entity = "C:1", value = 8, driven = true });
            Ok("api_sketch_dimension_add", new { sketch_name = "C", type = "angular", entity = "L:1", entity2 = "L:2", value = 90 });
            Assert.StartsWith("An angular dimension needs 'entity2'.", Refused("api_sketch_dimension_add", new { sketch_name = "C", type = "angular", entity = "L:1", value = 90 }));
            // L:2 is a line, so a radial dimension can't be attached to it.
            Assert.Equal("A radius or diameter dimension needs an arc or a circle.", Refused("api_sketch_dimension_add", new { sketch_name = "C", type = "radial", entity = "L:2", value = 4 }));

            // Only L:1's linear dimension is switched to driven, so dimensions is 1.
            JToken driven = Ok("api_sketch_dimension_set_driven", new { sketch_name = "C", entity = "L:1" });
            Assert.Equal(1, (int)driven["dimensions"]);
            SketchDimensionalConstraint[] dimensions = NXOpen.Session.GetSession().Parts.Work.Sketches.ToArray()[0]
                .GetConstraintsForGeometry((SmartObject)Geometry("C")[0], NXOpen.Sketch.ConstraintClass.Dimensional).Cast<SketchDimensionalConstraint>().ToArray();
            // The first line carries two dimensional constraints, linear then angular. Only the
            // linear one now has the reference flag.
            Assert.Equal(new[] { true, false }, dimensions.Select(d => d.AssociatedDimension.ReferenceDimensionFlag));
            // L:2 has no radial dimension, so nothing is changed and the call is refused.
            Assert.Equal("No dimension on 'L:2' in sketch 'C' to change.", Refused("api_sketch_dimension_set_driven", new { sketch_name = "C", entity = "L:2", type = "radial" }));
        }

        [Fact]
        public void Entities_and_sketches_are_deleted()
        {
            Ok("api_document_new_part");
            Ok("api_sketch_create", new { name = "D", plane = "XY" });
            Ok("api_sketch_rectangle_two_points", new { sketch_name = "D", x1 = 0, y1 = 0, x2 = 20, y2 = 10 });
            // L:2 is the rectangle's second side, running (20,0) to (20,10), and its dimension
            // creates an expression.
            Ok("api_sketch_dimension_add", new { sketch_name = "D", entity = "L:2", value = 10 });

            Ok("api_sketch_entity_delete", new { sketch_name = "D", entity = "L:2" });
            // Deleting one side leaves three of the four rectangle lines.
            Assert.Equal(3, Geometry("D").Length);
            // The former third side, which starts at (20,10), now sits at index 1.
            Assert.Equal(new[] { 20.0, 10, 0 }, Xyz(((Line)Geometry("D")[1]).StartPoint));
            // The dimension went with the deleted line, so its expression is gone too.
            Assert.Empty((JArray)Ok("api_parameters_list"));

            // The lower-case name "d" finds sketch D.
            Ok("api_sketch_delete", new { sketch_name = "d" });
            Assert.Empty((JArray)Ok("api_sketch_list"));
            // With no sketches open, the message says "none".
            Assert.Equal("No sketch named 'D'. Open sketches: none.", Refused("api_sketch_delete", new { sketch_name = "D" }));
        }

        [Fact]
        public void Millimetres_are_turned_into_the_units_of_an_inch_part()
        {
            string path = Path.Combine(_nx.NewFolder(), "imperial.prt");
            // The file declares only inch units, so every value sent in millimetres must be
            // converted.
            File.WriteAllText(path, "# NX part (stand-in model text)\nunits\tInches\n");
            Ok("api_document_open", new { file_path = path });
            JToken sketch = Ok("api_sketch_create", new { name = "I", plane = "XY", origin = new[] { 25.4, 0, 0 } });
            // The origin was stored as 1 inch, and the reply gives it back in millimetres as 25.4.
            Assert.Equal(25.4, (double)sketch["origin"][0], 9);
            Ok("api_sketch_line_two_points", new { sketch_name = "I", x1 = 0, y1 = 0, x2 = 50.8, y2 = 0 });
            // NX holds inches. The origin at 1 in plus a 50.8 mm = 2 in line puts the end at X=3.
            Assert.Equal(new[] { 3.0, 0, 0 }, Xyz(((Line)Geometry("I")[0]).EndPoint));
            Ok("api_sketch_dimension_add", new { sketch_name = "I", entity = "L:1", value = 50.8 });
            // The 50.8 mm dimension is stored as the expression 2, in inches.
            Assert.Equal(2.0, double.Parse((string)((JArray)Ok("api_parameters_list"))[0]["expression"], System.Globalization.CultureInfo.InvariantCulture), 9);
        }
    }
}
