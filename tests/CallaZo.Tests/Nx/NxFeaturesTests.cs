/*
 * Builds features through the add-in's sketch, feature, edge and pattern commands and checks the
 * results directly in the NX session. Bodies and faces are read through NXOpen, bounding boxes
 * through the UF modelling call, and feature names through api_feature_list. Most tests start from
 * Block or from an empty part, apply commands in turn, and compare rounded boxes and face counts
 * before checking each command's refusal messages exactly. Work, Bodies, Box and BoxOf read the
 * work part anew on each use, so they show whatever the last command left. The class shares the
 * "NX" collection and its NxFixture, which supplies folders for written part files.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.UF;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxFeaturesTests
    {
        private readonly NxFixture _nx;

        public NxFeaturesTests(NxFixture nx)
        {
            _nx = nx;
        }

        /// <summary>
        /// Read from the session on every use, because commands that create or open a part change
        /// the work part.
        /// </summary>
        private static Part Work => NXOpen.Session.GetSession().Parts.Work;

        /// <summary>
        /// A fresh snapshot each time; indexes such as Bodies[0] follow NX's order for the current
        /// part.
        /// </summary>
        private static Body[] Bodies => Work.Bodies.ToArray();

        /// <summary>The box of the work part's only body (or the one given), rounded.</summary>
        private static double[] Box(Body body = null)
        {
            var box = new double[6];
            // AskBoundingBox fills min x, y, z and then max x, y, z. Bodies.Single() throws unless
            // the part has exactly one body, so Box() with no argument also checks that.
            UFSession.GetUFSession().Modl.AskBoundingBox((body ?? Bodies.Single()).Tag, box);
            // Rounding to six places lets a result such as 39.9999999 equal the exact literals in
            // the asserts.
            return box.Select(v => Math.Round(v, 6)).ToArray();
        }

        private static string[] Listed() => ((JArray)Ok("api_feature_list")).Select(f => (string)f["name"]).ToArray();

        /// <summary>A new part with a sketch of a rectangle from (x1, y1) to (x2, y2) on the plane.</summary>
        private static void Rectangle(string sketch, double x1, double y1, double x2, double y2, string plane = "XY", double[] origin = null)
        {
            // The sketch goes into the current work part, and origin defaults to the zero point.
            Ok("api_sketch_create", new { name = sketch, plane, origin = origin ?? new double[3] });
            Ok("api_sketch_rectangle_two_points", new { sketch_name = sketch, x1, y1, x2, y2 });
        }

        /// <summary>A new part with a 40 x 20 x 10 block at the origin, made by extruding a sketch.</summary>
        private static void Block()
        {
            // Later tests rely on this extrusion being Extrude(1) and its sketch being Base.
            Ok("api_document_new_part");
            Rectangle("Base", 0, 0, 40, 20);
            Ok("api_feature_extrude", new { sketch_name = "Base", distance_mm = 10 });
        }

        [Fact]
        public void Extrudes_blind_both_sides_through_all_and_join_or_cut()
        {
            Block();
            // Five one way and three the other join the block, so the box now starts at z -3 while
            // the top stays at 10.
            JToken made = Ok("api_feature_extrude_advanced", new { sketch_name = "Base", distance_mm = 5, distance2_mm = 3 });
            Assert.Equal(@"{""name"":""Extrude(2)"",""type"":""EXTRUDE"",""suppressed"":false,""body"":""Body(1)""}", made.ToString(Formatting.None));
            Assert.Equal(new[] { 0.0, 0, -3, 40, 20, 10 }, Box());
            Body block = Bodies[0];
            Assert.Equal(12, block.GetFaces().Length);
            Assert.Equal(24, block.GetEdges().Length);

            // A circle cut through all the body above it: a cylindrical face into the body.
            Ok("api_sketch_create", new { name = "Top", plane = "XY", origin = new[] { 0, 0, -3 } });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Top", cx = 20, cy = 10, radius = 5 });
            Ok("api_feature_extrude", new { sketch_name = "Top", distance_mm = 1, extent_type = "through_all", operation = "cut" });
            // The cut was given 1 mm, but through_all reaches the whole body. The bore spans x 20
            // ± 5 and y 10 ± 5, over the full height from -3 to 10.
            Face bore = Bodies.Single().GetFaces().Single(f => f.SolidFaceType == Face.FaceType.Cylindrical);
            Assert.Equal(new[] { 15.0, 5, -3, 25, 15, 10 }, BoxOf(bore));
            Assert.Equal(new[] { "Extrude(1)", "Extrude(2)", "Extrude(3)" }, Listed());

            // Both sides of a sketch elsewhere, joined to the body nearest it.
            Ok("api_sketch_create", new { name = "Side", plane = "XZ", origin = new[] { 0, 50, 0 } });
            Ok("api_sketch_rectangle_two_points", new { sketch_name = "Side", x1 = 0, y1 = 0, x2 = 4, y2 = 4 });
            Ok("api_feature_extrude", new { sketch_name = "Side", distance_mm = 2, both_sides = true });
            // The 4 x 4 section at y 50, extruded 2 each way, lies well clear of the block's edge
            // at y 20. Yet it joins the one body, and the box grows to y 52.
            Assert.Single(Bodies);
            Assert.Equal(new[] { 0.0, 0, -3, 40, 52, 10 }, Box());

            // The refusal lists the existing sketches in creation order.
            Assert.StartsWith("No sketch named 'Nope'. Sketches: 'Base', 'Top', 'Side'.", Refused("api_feature_extrude", new { sketch_name = "Nope", distance_mm = 5 }));
            Assert.Equal("A blind extrude needs a non-zero 'distance_mm'.", Refused("api_feature_extrude", new { sketch_name = "Base", distance_mm = 0 }));
            Assert.Equal("'distance_mm' argument is required.", Refused("api_feature_extrude", new { sketch_name = "Base" }));
        }

        [Fact]
        public void Extrudes_in_part_units_and_rolls_back_what_fails()
        {
            // An inch part: distances are sent in millimetres, but the box below reads in inches.
            Ok("api_document_open", new { file_path = WritePart(Path.Combine(_nx.NewFolder(), "inch.prt"), "units\tInches") });
            Rectangle("Base", 0, 0, 25.4, 25.4);
            // A subtract with no body to cut fails. The empty feature list that follows shows the
            // failed extrude was rolled back.
            Assert.Equal("NX needs a target body to subtract 'Extrude(1)' with.",
                Refused("api_feature_extrude", new { sketch_name = "Base", distance_mm = 50.8, operation = "subtract" }));
            Assert.Empty(Listed());
            // -50.8 mm is 2 inches downward, so z runs from -2 to 0 over the 1 x 1 inch square.
            Ok("api_feature_extrude", new { sketch_name = "Base", distance_mm = -50.8 });
            Assert.Equal(new[] { 0.0, 0, -2, 1, 1, 0 }, Box());
            // Intersect keeps a single body.
            Ok("api_feature_extrude", new { sketch_name = "Base", distance_mm = 25.4, operation = "intersect" });
            Assert.Single(Bodies);
            Assert.Equal("Extrude(2)", Listed()[1]);
        }

        [Fact]
        public void Revolves_about_an_axis_or_a_sketch_line()
        {
            Ok("api_document_new_part");
            Rectangle("Profile", 10, 0, 20, 30);
            // Revolving the rectangle spanning x 10..20 and y 0..30 about Y gives a tube with
            // radii 10 and 20 and height 30. It has two flat rings and two cylinders, and its box
            // is ±20 in x and z.
            Ok("api_feature_revolve", new { sketch_name = "Profile", axis = "y" });
            Face[] tube = Bodies[0].GetFaces();
            Assert.Equal(new[] { Face.FaceType.Planar, Face.FaceType.Cylindrical, Face.FaceType.Planar, Face.FaceType.Cylindrical }, tube.Select(f => f.SolidFaceType).ToArray());
            Assert.Equal(new[] { -20.0, 0, -20, 20, 30, 20 }, Box(Bodies[0]));

            // About its own first line, a quarter turn: that line stays where it is, so gives no face; two caps close it.
            Ok("api_feature_revolve", new { sketch_name = "Profile", axis = "L:1", angle_deg = 90, operation = "nothing known" });
            // The quarter turn about L:1 stays in the one body, even with an unrecognised
            // operation string.
            Assert.Single(Bodies);
            // 4 tube faces, plus 3 swept from the three lines other than L:1, plus the 2 end caps.
            Assert.Equal(4 + 3 + 2, Bodies[0].GetFaces().Length);
            // The last face lies at y 0 over x 10..20 and z 0..30: the profile turned a quarter
            // about its edge on y 0, so L:1 is that edge.
            Assert.Equal(new[] { 10.0, 0, 0, 20, 0, 30 }, BoxOf(Bodies[0].GetFaces().Last()));

            Assert.StartsWith("A revolve needs 'axis_direction'", Refused("api_feature_revolve", new { sketch_name = "Profile", axis = "W" }));
            // L:n counts from 1 over the sketch's lines.
            Assert.Equal("Sketch 'Profile' has 4 line(s), so there is no 'L:5'.", Refused("api_feature_revolve", new { sketch_name = "Profile", axis = "L:5" }));
        }

        [Fact]
        public void Sweeps_and_lofts_through_sections()
        {
            Ok("api_document_new_part");
            Ok("api_sketch_create", new { name = "Ring", plane = "XY" });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Ring", cx = 0, cy = 0, radius = 2 });
            Ok("api_sketch_create", new { name = "Path", plane = "XZ" });
            // On the XZ plane the sketch's second coordinate runs along Z, so the path climbs to z
            // 30 and ends at x 10.
            Ok("api_sketch_polyline", new { sketch_name = "Path", points = new[] { new[] { 0, 0 }, new[] { 0, 20 }, new[] { 10, 30 } } });
            Ok("api_feature_sweep", new { profile_sketch_name = "Ring", path_sketch_name = "Path" });
            // One swept face, plus flat caps at both ends of the path.
            Assert.Equal(new[] { Face.FaceType.Swept, Face.FaceType.Planar, Face.FaceType.Planar }, Bodies[0].GetFaces().Select(f => f.SolidFaceType).ToArray());
            Assert.Equal(new[] { -2.0, -2, 0, 12, 2, 30 }, Box());
            Assert.Equal("No sketch named 'Rail'.", Refused("api_feature_sweep", new { profile_sketch_name = "Ring", path_sketch_name = "Rail" }));

            Ok("api_document_new_part");
            Rectangle("A", -5, -5, 5, 5);
            Ok("api_sketch_create", new { name = "B", plane = "XY", origin = new[] { 0, 0, 20 } });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "B", cx = 0, cy = 0, radius = 3 });
            Ok("api_sketch_create", new { name = "C", plane = "XY", origin = new[] { 0, 0, 40 } });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "C", cx = 0, cy = 0, radius = 8 });
            // C's radius of 8 is wider than A's half-width of 5, so the box is ±8 across and runs
            // 0 to 40 high.
            Assert.Equal("Through Curves(1)", (string)Ok("api_feature_loft", new { section_sketch_names = new[] { "A", "B", "C" } })["name"]);
            Assert.Equal(new[] { -8.0, -8, 0, 8, 8, 40 }, Box());
            Assert.Equal(6, Bodies[0].GetFaces().Length);
            // A ruled loft of A and B is made as a second body rather than joined to the first.
            Assert.Equal("Ruled(1)", (string)Ok("api_feature_loft", new { section_sketch_names = new[] { "A", "B" }, ruled = true })["name"]);
            Assert.Equal(2, Bodies.Length);
            Assert.StartsWith("'ruled' spans one pair of sections on NX and 3 were given.",
                Refused("api_feature_loft", new { section_sketch_names = new[] { "A", "B", "C" }, ruled = true }));
            Assert.StartsWith("A loft cannot 'join' on NX", Refused("api_feature_loft", new { section_sketch_names = new[] { "A", "B" }, operation = "join" }));
            Assert.Equal("'section_sketch_names' needs at least 2 sketch names.", Refused("api_feature_loft", new { section_sketch_names = new[] { "A" } }));
        }

        [Fact]
        public void Shells_drills_and_threads()
        {
            Block();
            // >Z picks the top face to remove: 5 faces stay outside and 5 new faces line the
            // inside.
            Assert.Equal("Shell(1)", (string)Ok("api_feature_shell", new { thickness_mm = 2, face_selectors = new[] { ">Z" } })["name"]);
            Assert.Equal(6 - 1 + 5, Bodies[0].GetFaces().Length);
            // The index is out of range against the 10 faces the shelled body now has.
            Assert.StartsWith("Face index 11 is out of range: the body has 10 face(s).", Refused("api_feature_shell", new { thickness_mm = 1, face_indices = new[] { 11 } }));
            Assert.StartsWith("Face selector 'top' is not recognised.", Refused("api_feature_shell", new { thickness_mm = 1, face_selectors = new[] { "top" } }));
            // Shelling again removes one face and lines the remaining 9, giving 10 - 1 + 9 = 18.
            Ok("api_feature_shell", new { thickness_mm = 1, face_indices = new[] { 1 } });
            Assert.Equal(10 - 1 + 9, Bodies[0].GetFaces().Length);

            Block();
            Ok("api_sketch_create", new { name = "Holes", plane = "XY", origin = new[] { 0, 0, 10 } });
            Ok("api_sketch_point", new { sketch_name = "Holes", x = 10, y = 10 });
            Ok("api_sketch_point", new { sketch_name = "Holes", x = 30, y = 10 });
            // point_index counts from 1, so 2 picks the point at (30, 10). The 6 mm hole spans x
            // 27..33 and y 7..13, and runs from the top at z 10 down 5.
            Assert.Equal("Hole(1)", (string)Ok("api_feature_hole", new { sketch_name = "Holes", point_index = 2, diameter_mm = 6, depth_mm = 5 })["name"]);
            Face[] hole = Bodies[0].GetFaces().Skip(6).ToArray();
            // The hole's wall and its conical tip come after the block's six faces.
            Assert.Equal(new[] { Face.FaceType.Cylindrical, Face.FaceType.Conical }, hole.Select(f => f.SolidFaceType).ToArray());
            Assert.Equal(new[] { 27.0, 7, 5, 33, 13, 10 }, BoxOf(hole[0]));
            Assert.Equal("point_index 3 is out of range: sketch 'Holes' has 2 point(s).",
                Refused("api_feature_hole", new { sketch_name = "Holes", point_index = 3, diameter_mm = 6, depth_mm = 5 }));
            Assert.StartsWith("hole_type 'tapped' is not supported", Refused("api_feature_hole", new { sketch_name = "Holes", hole_type = "tapped" }));

            // The thread goes on the hole's cylindrical wall.
            Assert.Equal("Thread(1)", (string)Ok("api_feature_thread", new { feature_name = "Hole(1)", thread_designation = "M6x1", is_internal = true })["name"]);
            Assert.Equal("Feature 'Extrude(1)' has no cylindrical face to thread.", Refused("api_feature_thread", new { feature_name = "Extrude(1)", thread_designation = "M6" }));

            Ok("api_document_new_part");
            Ok("api_sketch_create", new { name = "Pin", plane = "XY" });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Pin", cx = 0, cy = 0, radius = 5 });
            Ok("api_feature_extrude", new { sketch_name = "Pin", distance_mm = 20 });
            // A partial thread: its face, the last one, covers the 5 mm radius over 8 of the pin's
            // 20 from z 0.
            Ok("api_feature_thread", new { feature_name = "Extrude(1)", thread_designation = "M10x1.5", full_depth = false, length_mm = 8 });
            Assert.Equal(new[] { -5.0, -5, 0, 5, 5, 8 }, BoxOf(Bodies[0].GetFaces().Last()));
            // The pin's outer cylinder threads as external, so a request for an internal thread is
            // refused.
            Assert.Equal("The cylindrical face of 'Extrude(1)' threads as external, but 'is_internal' asked for internal.",
                Refused("api_feature_thread", new { feature_name = "Extrude(1)", thread_designation = "M10", is_internal = true }));
        }

        [Fact]
        public void Lists_suppresses_rotates_rebuilds_and_deletes_features()
        {
            Block();
            // Feature names are matched regardless of case here: extrude(1) finds Extrude(1).
            Assert.True((bool)Ok("api_feature_suppress", new { feature_name = "extrude(1)" })["suppressed"]);
            Assert.True((bool)((JArray)Ok("api_feature_list"))[0]["suppressed"]);
            Assert.False((bool)Ok("api_feature_unsuppress", new { feature_name = "Extrude(1)" })["suppressed"]);
            Assert.Equal("No feature named 'Boss'. Features: 'Extrude(1)'.", Refused("api_feature_suppress", new { feature_name = "Boss" }));

            Ok("api_feature_transform_rotate", new { axis_start = new[] { 0, 0, 0 }, axis_direction = new[] { 0, 0, 1 }, angle_deg = 90, feature_name = "Extrude(1)" });
            // A quarter turn about Z maps the 40 x 20 block to x -20..0 and y 0..40, and is
            // recorded as Move Body(1).
            Assert.Equal(new[] { -20.0, 0, 0, 0, 40, 10 }, Box());
            Assert.Equal(new[] { "Extrude(1)", "Move Body(1)" }, Listed());
            Ok("api_document_rebuild");

            // A sketch cannot be deleted while a feature uses it; once Extrude(1) is gone, the
            // same delete succeeds.
            Assert.StartsWith("Sketch 'Base' is still consumed by 'Extrude(1)'.", Refused("api_sketch_delete", new { sketch_name = "Base" }));
            Ok("api_feature_delete", new { feature_name = "Extrude(1)" });
            // Deleting the extrusion leaves no body, so the rotate has nothing to act on.
            Assert.Empty(Bodies);
            Assert.Equal("The part has no solid body to rotate.",
                Refused("api_feature_transform_rotate", new { axis_start = new[] { 0, 0, 0 }, axis_direction = new[] { 0, 0, 1 }, angle_deg = 90 }));
            Ok("api_sketch_delete", new { sketch_name = "Base" });

            // A part whose only line is the expression length = width*2. Rebuilding it reports one
            // update error as a refusal.
            Ok("api_document_open", new { file_path = WritePart(Path.Combine(_nx.NewFolder(), "broken.prt"), "expression\tlength\twidth*2") });
            Assert.StartsWith("NX rebuilt the model with 1 update error(s)", Refused("api_document_rebuild"));
        }

        [Fact]
        public void Fillets_chamfers_and_drafts_the_edges_and_faces_selected()
        {
            Block();
            Body block = Bodies[0];
            // Post returns the full reply, whose message gives the edge count and the feature
            // name; >Z picks the 4 top edges.
            Assert.Equal("Fillet of 4 edge(s) created as 'Edge Blend(1)'.", (string)Post("api_edge_fillet", new { edge_selectors = new[] { ">Z" }, radius_mm = 2 }).Reply["message"]);
            // block was taken before the fillet, yet it still shows the body's new faces; those
            // after the first six are all blends.
            Assert.All(block.GetFaces().Skip(6), f => Assert.Equal(Face.FaceType.Blending, f.SolidFaceType));
            // The blend on the top edge at y 0 spans the 2 mm radius: y 0..2 and z 8..10, along
            // the block's 40 length.
            Assert.Equal(new[] { 0.0, 0, 8, 40, 2, 10 }, BoxOf(block.GetFaces().Skip(6).First(f => BoxOf(f)[4] == 2)));
            Assert.Equal("Chamfer of 4 edge(s) created as 'Chamfer(1)'.",
                (string)Post("api_edge_chamfer", new { edge_selectors = new[] { "|Z" }, distance_mm = 1 }).Reply["message"]);
            // end picks the edges at the ends of Extrude(1)'s extrusion, and two_distance takes
            // both distance_mm and distance2_mm.
            Ok("api_edge_chamfer", new { edge_scope = "end", type = "two_distance", distance_mm = 1, distance2_mm = 2, feature_name = "Extrude(1)" });
            Ok("api_edge_chamfer", new { edge_selectors = new[] { "<X" }, type = "distance_angle", distance_mm = 1, angle_deg = 30 });
            // Six block faces, plus the faces added by the four edge operations above, one term
            // each in the same order.
            Assert.Equal(6 + 4 + 4 + 8 + 4, block.GetFaces().Length);
            Assert.StartsWith("Chamfer type 'round' is not recognised.", Refused("api_edge_chamfer", new { type = "round", distance_mm = 1 }));
            Assert.StartsWith("Edge selector 'Z+' is not recognised.", Refused("api_edge_fillet", new { edge_selectors = new[] { "Z+" }, radius_mm = 1 }));
            Assert.Equal("edge_scope 'top' is not recognised. Use all, side or end.", Refused("api_edge_fillet", new { edge_scope = "top", radius_mm = 1 }));

            Assert.Equal("Draft of 4 face(s) created as 'Draft(1)'.",
                (string)Post("api_edge_draft", new { feature_name = "Extrude(1)", pull_direction = "z", angle_deg = 5 }).Reply["message"]);
            // The drafted side at x 0 leans out by its height of 10 times tan 5°, about 0.874887,
            // so its box reaches that far in x.
            Assert.Equal(new[] { 0, 0, 0, Math.Round(10 * Math.Tan(5 * Math.PI / 180), 6), 20, 10 }, BoxOf(Bodies[0].GetFaces().Last()));
            // The refusal names the direction in upper case: Q for q.
            Assert.Equal("pull_direction 'Q' is not recognised. Use X, Y, Z, XY, XZ or YZ.", Refused("api_edge_draft", new { feature_name = "Extrude(1)", pull_direction = "q", angle_deg = 5 }));

            // The seams between a slot's round ends and its flat sides are tangent, so NX can't blend them.
            Ok("api_document_new_part");
            // An empty new part has no body to fillet.
            Assert.Equal("The part has no solid body to work on.", Refused("api_edge_fillet", new { radius_mm = 1 }));
            Ok("api_sketch_create", new { name = "Slot", plane = "XY" });
            Ok("api_sketch_slot", new { sketch_name = "Slot", cx = 0, cy = 0, length_mm = 20, width_mm = 6 });
            Ok("api_feature_extrude", new { sketch_name = "Slot", distance_mm = 5 });
            Assert.StartsWith("Every selected edge is a tangent seam", Refused("api_edge_fillet", new { edge_selectors = new[] { "|Z" }, radius_mm = 1 }));
        }

        [Fact]
        public void Patterns_and_mirrors_features()
        {
            Block();
            Ok("api_sketch_create", new { name = "Boss", plane = "XY", origin = new[] { 0, 0, 10 } });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Boss", cx = 5, cy = 5, radius = 2 });
            Ok("api_feature_extrude", new { sketch_name = "Boss", distance_mm = 5 });
            // A 3 x 2 grid at 10 spacing puts bosses at x 5, 15 and 25 and y 5 and 15, all inside
            // the block's 40 x 20 top.
            JToken grid = Ok("api_pattern_rectangular", new { feature_names = new[] { "Extrude(2)" }, x_count = 3, x_spacing_mm = 10, y_count = 2, y_spacing_mm = 10 });
            Assert.Equal("PATTERN_FEATURE", (string)grid["type"]);
            // The five new instances add three faces each to the block and the first boss.
            Assert.Equal(9 + 5 * 3, Bodies[0].GetFaces().Length);
            Assert.Equal(new[] { 0.0, 0, 0, 40, 20, 15 }, Box());
            Ok("api_pattern_circular", new { feature_names = new[] { "Extrude(2)" }, axis = "Z", count = 4 });
            // Four instances about Z turn the boss at (5, 5) to (-5, 5), (-5, -5) and (5, -5).
            // With its radius of 2, the box starts at -7, -7.
            Assert.Equal(new[] { -7.0, -7, 0, 40, 20, 15 }, Box());
            Ok("api_pattern_mirror", new { feature_names = new[] { "Extrude(1)" }, mirror_plane = "YZ" });
            // Mirroring the block about YZ carries it out to x -40.
            Assert.Equal(-40, Box()[0]);

            // A pattern is mirrored as the bodies it made: a new body, in a plane NX makes and hides.
            Assert.StartsWith("Mirror of 1 body(s)", (string)Post("api_pattern_mirror", new { feature_names = new[] { "Pattern Feature(1)" }, mirror_plane = "XY" }).Reply["message"]);
            Assert.Equal(2, Bodies.Length);
            // The mirrored body sits below the XY plane, with its lowest point at -15.
            Assert.Equal(-15, Box(Bodies[1])[2]);

            // Each count must be between 1 and 2000, and so must a grid's product: 50 x 50 is
            // refused as 2500.
            Assert.Equal("'x_count' is 0; a pattern takes between 1 and 2000 instances.", Refused("api_pattern_rectangular", new { feature_names = new[] { "Extrude(2)" }, x_count = 0, x_spacing_mm = 10 }));
            Assert.StartsWith("A pattern of one instance", Refused("api_pattern_circular", new { feature_names = new[] { "Extrude(2)" }, count = 1 }));
            Assert.StartsWith("x_count by y_count is 2500 instances",
                Refused("api_pattern_rectangular", new { feature_names = new[] { "Extrude(2)" }, x_count = 50, x_spacing_mm = 1, y_count = 50, y_spacing_mm = 1 }));

            // About a datum plane the part has; a feature with no faces leaves the model as it was, and is undone.
            Ok("api_document_open", new { file_path = WritePart(Path.Combine(_nx.NewFolder(), "datum.prt"), "feature\tDatum Plane(1)\tMid\tFalse\t0 0 20 0 0 1") });
            // A 10 x 10 x 10 block at the origin, in a part whose datum plane Mid lies at z 20.
            Rectangle("Base", 0, 0, 10, 10);
            Ok("api_feature_extrude", new { sketch_name = "Base", distance_mm = 10 });
            Ok("api_pattern_mirror", new { feature_names = new[] { "Extrude(1)" }, mirror_plane = "mid" });
            // Mirroring 0..10 about z 20 gives 30..40, so the box runs from 0 to 40.
            Assert.Equal(new[] { 0.0, 0, 0, 10, 10, 40 }, Box());
            // Patterning the datum plane makes no faces, so the pattern changed nothing and was
            // undone; the feature list below holds no pattern.
            Assert.StartsWith("Rectangular pattern of 1 feature(s), 2 x 1 left the model unchanged and was rolled back.",
                Refused("api_pattern_rectangular", new { feature_names = new[] { "Mid" }, x_count = 2, x_spacing_mm = 10 }));
            Assert.Equal(new[] { "Mid", "Extrude(1)", "Mirror Feature(1)" }, Listed());
            Assert.StartsWith("mirror_plane 'Top' is neither XY, XZ, YZ nor a named datum plane.", Refused("api_pattern_mirror", new { feature_names = new[] { "Mid" }, mirror_plane = "Top" }));
        }

        [Fact]
        public void A_circular_pattern_fitted_within_half_a_turn_reaches_its_end()
        {
            Block();
            Ok("api_sketch_create", new { name = "Boss", plane = "XY", origin = new[] { 0, 0, 10 } });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Boss", cx = 5, cy = 5, radius = 2 });
            Ok("api_feature_extrude", new { sketch_name = "Boss", distance_mm = 5 });
            // Three instances over 180 degrees land at 0, 90 and 180 degrees, so the last one
            // reaches the end of the arc.
            Ok("api_pattern_circular", new { feature_names = new[] { "Extrude(2)" }, axis = "Z", count = 3, angle_deg = 180 });
            // The boss at (5, 5), turned by 90 and 180 degrees, sits at (-5, 5) and (-5, -5); with
            // radius 2, the box starts at -7, -7. A spacing of 60 degrees would stop the third
            // instance at 120 and give a different box.
            Assert.Equal(new[] { -7.0, -7, 0, 40, 20, 15 }, Box());
        }

        private static double[] BoxOf(Face face)
        {
            // The same reading as Box, for a single face.
            var box = new double[6];
            UFSession.GetUFSession().Modl.AskBoundingBox(face.Tag, box);
            return box.Select(v => Math.Round(v, 6)).ToArray();
        }
    }
}
