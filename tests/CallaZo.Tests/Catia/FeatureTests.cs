/*
 * Tests the solid-feature tools on the fixture's part: extrusions, revolves, sweeps, lofts,
 * shells, holes, threads, listing, suppression, deletion, rebuild and rotation. Each test builds
 * geometry with fixture helpers, applies a feature, then checks the feature's name, the volume or
 * bounding box, and the exact refusal messages for bad input. Expected volumes and boxes are
 * worked out from the sketch sizes, so a change in how a feature is built shows up as a number
 * mismatch.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class FeatureTests
    {
        private readonly CatiaAddinFixture _catia;

        public FeatureTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        [Fact]
        public void Extrusions_join_cut_or_intersect_sketch_profiles_to_their_limits()
        {
            _catia.NewBlock();
            // The block is 20 × 10 × 10 mm with one corner at the origin, so its volume is 2000.
            Assert.Equal(2000, _catia.Volume());
            Assert.Equal(new double[] { 0, 0, 0, 20, 10, 10 }, _catia.Box());
            // A 4 × 6 rectangle is sketched at (5, 2, 10) on the top face.
            _catia.Rectangle("Slot", 0, 0, 4, 6, new double[] { 5, 2, 10 });
            // "CUT" in capitals is accepted and makes a Pocket. Cutting 4 deep removes 4 × 6 × 4 =
            // 96.
            Assert.Equal("Pocket.1", (string)_catia.Ok("api_feature_extrude", new { sketch_name = "Slot", distance_mm = 4, operation = "CUT" })["name"]);
            Assert.Equal(2000 - 96, _catia.Volume());
            _catia.Ok("api_feature_extrude_advanced", new { sketch_name = "Base", distance_mm = 5, distance2_mm = 3 });
            // The second distance extends the part 3 mm below z 0.
            Assert.Equal(new double[] { 0, 0, -3, 20, 10, 10 }, _catia.Box());
            // The volume is read here because the next expectation is given relative to it.
            double volume = _catia.Volume();
            _catia.Ok("api_feature_extrude", new { sketch_name = "Slot", extent_type = "last", distance_mm = -1 });
            // The gain is the slot's 24 mm² area times 13 mm, which is the part's full z span from
            // −3 to 10.
            Assert.Equal(volume + 24 * 13, _catia.Volume());
            // Intersecting keeps only the 2 mm deep slot prism, 24 × 2 = 48. "intersect" in lower
            // case is accepted.
            Assert.Equal("Intersect.1", (string)_catia.Ok("api_feature_extrude", new { sketch_name = "Slot", distance_mm = 2, operation = "intersect" })["name"]);
            Assert.Equal(48, _catia.Volume());

            Assert.Equal("Unknown operation 'weld'. Use join, cut, or intersect.", _catia.Refused("api_feature_extrude", new { sketch_name = "Base", distance_mm = 1, operation = "weld" }));
            Assert.Contains("'taper_angle_deg' is not supported", _catia.Refused("api_feature_extrude", new { sketch_name = "Base", distance_mm = 1, taper_angle_deg = 2 }));
            Assert.Equal("Unknown extent_type 'far'. Use blind, next, or last.", _catia.Refused("api_feature_extrude", new { sketch_name = "Base", distance_mm = 1, extent_type = "far" }));
            Assert.Equal("'distance2_mm' argument is required.", _catia.Refused("api_feature_extrude_advanced", new { sketch_name = "Base", distance_mm = 1 }));
            Assert.Equal("Sketch 'Nope' not found.", _catia.Refused("api_feature_extrude", new { sketch_name = "Nope", distance_mm = 1 }));
        }

        [Fact]
        public void Revolves_sweeps_and_lofts_make_solids_of_sketches()
        {
            _catia.Ok("api_document_new_part");
            _catia.Rectangle("Ring", 10, 0, 20, 5);
            // The rectangle spans x 10 to 20 and y 0 to 5, and is revolved about Y into a ring.
            // That gives a box of ±20 in x and z.
            Assert.Equal("Shaft.1", (string)_catia.Ok("api_feature_revolve", new { sketch_name = "Ring", axis = "Y" })["name"]);
            Assert.Equal(new double[] { -20, 0, -20, 20, 5, 20 }, _catia.Box());
            // The ring's volume is π × (20² − 10²) × 5 = 1500π, compared to six decimals.
            Assert.Equal(1500 * System.Math.PI, _catia.Volume(), 6);
            Assert.Equal("Either 'axis_direction' or 'axis' is required.", _catia.Refused("api_feature_revolve", new { sketch_name = "Ring" }));
            Assert.Equal("Unknown axis 'W'. Use X, Y, Z, or 'L:n'.", _catia.Refused("api_feature_revolve", new { sketch_name = "Ring", axis = "W" }));

            _catia.Ok("api_document_new_part");
            _catia.Sketch("Round");
            _catia.Ok("api_sketch_circle_center_radius", new { sketch_name = "Round", radius = 2 });
            // The path sketch has normal X, and its in-plane y maps to global z, as the box of z 0
            // to 30 shows.
            _catia.Sketch("Path", normal: new double[] { 1, 0, 0 });
            _catia.Ok("api_sketch_line_two_points", new { sketch_name = "Path", x1 = 0, y1 = 0, x2 = 0, y2 = 30 });
            Assert.Equal("Rib.1", (string)_catia.Ok("api_feature_sweep", new { profile_sketch_name = "Round", path_sketch_name = "Path" })["name"]);
            // A radius-2 circle swept 30 mm gives a box of ±2 in x and y.
            Assert.Equal(new double[] { -2, -2, 0, 2, 2, 30 }, _catia.Box());
            Assert.Equal("transition 'round' is not supported for CATIA; only 'right_angle' is.",
                _catia.Refused("api_feature_sweep", new { profile_sketch_name = "Round", path_sketch_name = "Path", transition = "round" }));

            // The second section is a radius-5 circle at z 40, so the loft spans ±5 and z 0 to 40.
            _catia.Sketch("Top", new double[] { 0, 0, 40 });
            _catia.Ok("api_sketch_circle_center_radius", new { sketch_name = "Top", radius = 5 });
            Assert.Equal("Loft.1", (string)_catia.Ok("api_feature_loft", new { section_sketch_names = new[] { "Round", "Top" } })["name"]);
            Assert.Equal(new double[] { -5, -5, 0, 5, 5, 40 }, _catia.Box());
            Assert.Equal("'section_sketch_names' needs at least two sketches.", _catia.Refused("api_feature_loft", new { section_sketch_names = new[] { "Top" } }));
            Assert.StartsWith("'ruled' is not supported", _catia.Refused("api_feature_loft", new { section_sketch_names = new[] { "Round", "Top" }, ruled = true }));
            // The failed loft still takes the next name, Loft.2, in the message.
            Assert.Equal("CATIA could not update 'Loft.2': Sketch 'Path' has no closed profile.", _catia.Refused("api_feature_loft", new { section_sketch_names = new[] { "Round", "Path" } }));
        }

        [Fact]
        public void Shells_holes_and_threads_work_on_the_faces_of_the_solid()
        {
            _catia.NewBlock();
            // Face 6 is removed and a 1 mm wall is left.
            Assert.Equal("Shell.1", (string)_catia.Ok("api_feature_shell", new { thickness_mm = 1, face_indices = new[] { 6 } })["name"]);
            Assert.Equal(800, _catia.Volume());
            // After shelling, 10 faces are counted: the 5 remaining outer faces plus 5 inner ones.
            Assert.Equal("face_indices index 12 out of range (10 face(s) found).", _catia.Refused("api_feature_shell", new { thickness_mm = 1, face_indices = new[] { 12 } }));
            Assert.StartsWith("'face_selectors' is not supported", _catia.Refused("api_feature_shell", new { thickness_mm = 1, face_selectors = new[] { ">Z" } }));

            _catia.NewBlock();
            // The sketch sits on the top face at (5, 5, 10), and holes are placed on its points.
            _catia.Sketch("Top", new double[] { 5, 5, 10 });
            _catia.Ok("api_sketch_point", new { sketch_name = "Top", x = 0, y = 0 });
            _catia.Ok("api_sketch_point", new { sketch_name = "Top", x = 8, y = 0 });
            Assert.Equal("Hole.1", (string)_catia.Ok("api_feature_hole", new { sketch_name = "Top", diameter_mm = 2, depth_mm = 6, hole_type = "tapped", thread_designation = "M3x0.5" })["name"]);
            // 6π is π × 1² × 6, the volume of one 2 mm diameter, 6 mm deep hole.
            Assert.Equal(2000 - 6 * System.Math.PI, _catia.Volume(), 6);
            // With full_depth false, the thread length is the 4 mm given.
            Assert.Contains("M3x0.5 tap on 'Hole.1' (4.00 mm deep)", _catia.OkMessage("api_feature_thread", new { feature_name = "Hole.1", thread_designation = "M3x0.5", full_depth = false, length_mm = 4 }));
            Assert.Equal("Unknown hole_type 'blind'. Use simple, cbore, csink, or tapped.", _catia.Refused("api_feature_hole", new { sketch_name = "Top", diameter_mm = 2, depth_mm = 6, hole_type = "blind" }));
            Assert.Equal("'thread_designation' argument is required.", _catia.Refused("api_feature_hole", new { sketch_name = "Top", diameter_mm = 2, depth_mm = 6, hole_type = "tapped" }));
            Assert.Equal("External thread cannot be applied to a Hole; pass a cylindrical Pad/feature instead.",
                _catia.Refused("api_feature_thread", new { feature_name = "Hole.1", thread_designation = "M3x0.5", is_internal = false }));

            // A radius-5 circle extruded 12 mm gives the cylinder Pad.2, which can take an
            // external thread.
            _catia.Sketch("Stud", new double[] { 10, 5, 10 });
            _catia.Ok("api_sketch_circle_center_radius", new { sketch_name = "Stud", radius = 5 });
            _catia.Ok("api_feature_extrude", new { sketch_name = "Stud", distance_mm = 12 });
            Assert.Equal("Thread.1", (string)_catia.Ok("api_feature_thread", new { feature_name = "Pad.2", thread_designation = "M10x1.5", is_internal = false })["name"]);
            // Without length_mm the thread runs the full 12 mm height of the pad.
            Assert.Contains("(12.00 mm deep)", _catia.OkMessage("api_feature_thread", new { feature_name = "Pad.2", thread_designation = "M10x1.5" }));
            // A designation without a pitch, such as "M10", cannot be parsed.
            Assert.Equal("Cannot parse thread_designation 'M10'. Use e.g. 'M10x1.5'.", _catia.Refused("api_feature_thread", new { feature_name = "Pad.2", thread_designation = "M10" }));
            Assert.Equal("Sketch 'Stud' contains no point to place the hole on.", _catia.Refused("api_feature_hole", new { sketch_name = "Stud", diameter_mm = 2, depth_mm = 6 }));
            Assert.Equal("Feature 'Pad.1' has no cylindrical face to thread.", _catia.Refused("api_feature_thread", new { feature_name = "Pad.1", thread_designation = "M10x1.5" }));
        }

        [Fact]
        public void Features_are_listed_suppressed_deleted_and_rebuilt()
        {
            _catia.NewBlock();
            _catia.Rectangle("Slot", 0, 0, 4, 6, new double[] { 5, 2, 10 });
            _catia.Ok("api_feature_extrude", new { sketch_name = "Slot", distance_mm = 4, operation = "cut" });
            // Each entry reads as name, type, suppressed flag and body, joined by spaces through
            // Listed.
            Assert.Equal(new[] { "Pad.1 Pad False PartBody", "Pocket.1 Pocket False PartBody" }, Listed());

            // The name lookup ignores case.
            _catia.Ok("api_feature_suppress", new { feature_name = "pocket.1" });
            Assert.Equal("Pocket.1 Pocket True PartBody", Listed()[1]);
            // Suppressing the pocket brings back the full 2000. Unsuppressing restores 2000 − 96 =
            // 1904.
            Assert.Equal(2000, _catia.Volume());
            _catia.Ok("api_feature_unsuppress", new { feature_name = "Pocket.1" });
            Assert.Equal(1904, _catia.Volume());
            _catia.Ok("api_feature_delete", new { feature_name = "Pocket.1" });
            Assert.Equal(new[] { "Pad.1 Pad False PartBody" }, Listed());
            Assert.Equal(2000, _catia.Volume());
            // A deleted feature can no longer be found by name.
            Assert.Equal("Feature 'Pocket.1' not found.", _catia.Refused("api_feature_suppress", new { feature_name = "Pocket.1" }));

            // A pad up to the next face when there is none fails to update, and so does every rebuild until it goes.
            Assert.Equal("CATIA could not update 'Pad.2': No face of 'PartBody' to limit 'Pad.2' up to.",
                _catia.Refused("api_feature_extrude", new { sketch_name = "Slot", distance_mm = 1, extent_type = "next" }));
            Assert.StartsWith("CATIA could not update 'Pad.2'", _catia.Refused("api_document_rebuild"));
            // Deleting the failing pad is what lets the rebuild below succeed.
            _catia.Ok("api_feature_delete", new { feature_name = "Pad.2" });
            _catia.Ok("api_document_rebuild");
        }

        [Fact]
        public void A_body_is_rotated_about_an_axis()
        {
            _catia.NewBlock();
            // The axis direction does not need to be unit length. Turning 90° about Z maps (x, y)
            // to (−y, x), so y 0 to 10 becomes x −10 to 0 and x 0 to 20 becomes y 0 to 20.
            Assert.Equal("Rotate.1", (string)_catia.Ok("api_feature_transform_rotate", new { axis_start = new[] { 0, 0, 0 }, axis_direction = new[] { 0, 0, 2 }, angle_deg = 90, feature_name = "Pad.1" })["name"]);
            Assert.Equal(new double[] { -10, 0, 0, 0, 20, 10 }, _catia.Box());
            // With no feature_name, the rotated body is turned again. 180° about the X-parallel
            // axis through z 5 maps y to −y and z to 10 − z, so y becomes −20 to 0 and z stays 0
            // to 10.
            _catia.Ok("api_feature_transform_rotate", new { axis_start = new[] { 0, 0, 5 }, axis_direction = new[] { 1, 0, 0 }, angle_deg = 180 });
            Assert.Equal(new double[] { -10, -20, 0, 0, 0, 10 }, _catia.Box());

            Assert.Equal("'axis_start' argument is required.", _catia.Refused("api_feature_transform_rotate", new { axis_direction = new[] { 0, 0, 1 }, angle_deg = 90 }));
            // A zero axis direction is refused because it gives no direction to rotate about.
            Assert.Equal("'axis_direction' must be a non-zero vector.", _catia.Refused("api_feature_transform_rotate", new { axis_start = new[] { 0, 0, 0 }, axis_direction = new[] { 0, 0, 0 }, angle_deg = 90 }));
            Assert.Equal("Feature 'Nope' not found.", _catia.Refused("api_feature_transform_rotate", new { axis_start = new[] { 0, 0, 0 }, axis_direction = new[] { 0, 0, 1 }, angle_deg = 9, feature_name = "Nope" }));
        }

        /// <summary>
        /// Turns each listed feature into one "name type suppressed body" string so that whole
        /// lists compare in one assertion.
        /// </summary>
        private string[] Listed() =>
            ((JArray)_catia.Ok("api_feature_list")).Select(f => string.Join(" ", new[] { "name", "type", "suppressed", "body" }.Select(k => (string)f[k]))).ToArray();
    }
}
