/*
 * Runs the NX add-in's analysis endpoints against parts built during each test and checks the
 * replies exactly. Each test first builds geometry with SavedBlock, WritePart or sketch and
 * feature calls, all imported from NxFixture. It then reads results through Ok, or the refusal
 * text through Refused. HoleExtractor is called directly instead of through an endpoint. Its calls
 * go through NxAppContext.Dispatcher so they run on NX's main thread, against whatever part is the
 * work part at that moment.
 */
using System;
using System.IO;
using System.Linq;
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    /// <summary>
    /// Tests in the NX collection share one NxFixture, and xUnit does not run them in parallel.
    /// That matters because every test changes the session's work part.
    /// </summary>
    [Collection("NX")]
    public class NxAnalysisTests
    {
        /// <summary>
        /// Supplies the folders the tests save their parts into.
        /// </summary>
        private readonly NxFixture _nx;

        public NxAnalysisTests(NxFixture nx)
        {
            _nx = nx;
        }

        [Fact]
        public void Measures_mass_box_distance_and_draft_of_a_part()
        {
            SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            JToken mass = Ok("api_analysis_mass_properties");
            // The block is 40 x 20 x 10 mm. Its volume is 8000 mm³, which is 8 cc. Its area is 2 ×
            // (800 + 400 + 200) = 2800 mm², which is 0.0028 m². It has one body. Mass is rounded
            // to 8 places so float noise doesn't fail the match.
            Assert.Equal((0.06264, 8.0, 0.0028, 1), (Math.Round((double)mass["mass"], 8), (double)mass["volume_cc"], (double)mass["area_m2"], (int)mass["body_count"]));
            // The block sits at the origin, so its centroid is half of each side.
            Assert.Equal(@"{""x"":20.0,""y"":10.0,""z"":5.0}", mass["centroid"].ToString(Formatting.None));
            Assert.Equal(@"{""x"":40.0,""y"":20.0,""z"":10.0}", Ok("api_analysis_bounding_box")["size"].ToString(Formatting.None));
            // The distance from (1,1,1) to (4,5,1) is √(3² + 4²) = 5.
            Assert.Equal(5.0, (double)Ok("api_analysis_measure_distance", new { x1 = 1, y1 = 1, z1 = 1, x2 = 4, y2 = 5, z2 = 1 })["distance_mm"]);
            // With the second point left out, the call is refused and the message names x2.
            Assert.Equal("'x2' argument is required.", Refused("api_analysis_measure_distance", new { x1 = 1, y1 = 1, z1 = 1 }));
            // The four walls stand along the pull, undrafted; the two caps face it.
            Assert.Equal(@"{""pullDirection"":""Z"",""min"":0.0,""max"":90.0,""undraftedCount"":4,""planarFaceCount"":6}",
                Ok("api_analysis_draft_angle").ToString(Formatting.None));
            // The bad direction comes back upper-cased, so the input is normalised before it is
            // checked.
            Assert.Equal("pull_direction 'W' is not recognised. Use X, Y or Z.", Refused("api_analysis_draft_angle", new { pull_direction = "w" }));

            // A fresh part becomes the work part and has no body, so both measurements below are
            // refused.
            Ok("api_document_new_part");
            Assert.Equal("The open document has no solid body to measure.", Refused("api_analysis_mass_properties"));
            Assert.Equal("The open document has no solid body to measure.", Refused("api_analysis_bounding_box"));
        }

        [Fact]
        public void Checks_interference_between_every_pair_of_components()
        {
            // Every component below reuses this one saved block file.
            string block = SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            Ok("api_document_new_assembly");
            // Each block runs 40 mm along X. A spans 0–40, B 30–70, C 140–180 and D 180–220. So A
            // and B share 10 mm, C and D meet at x = 180, and B and C are 70 mm apart.
            foreach (var (name, x) in new[] { ("A", 0), ("B", 30), ("C", 140), ("D", 180) })
            {
                Ok("api_assembly_add_component", new { file_path = block, component_name = name, x_mm = x });
            }
            // A and B overlap, C and D only touch, the rest stand apart.
            JToken found = Ok("api_analysis_check_interference");
            Assert.Equal(@"{""interferenceCount"":1,""interferingPairs"":[{""first"":""A"",""second"":""B"",""overlapVolume"":null}],"
                + @"""pairsInContact"":[{""first"":""C"",""second"":""D"",""overlapVolume"":null}]}", found.ToString(Formatting.None));
            // Mass properties count the bodies of all four components in the assembly.
            Assert.Equal(4, (int)Ok("api_analysis_mass_properties")["body_count"]);

            // Suppressing B removes it from both the interference check and the mass, leaving 3
            // bodies.
            Ok("api_assembly_suppress_occurrence", new { occurrence_name = "B" });
            Assert.Equal(0, (int)Ok("api_analysis_check_interference")["interferenceCount"]);
            Assert.Equal(3, (int)Ok("api_analysis_mass_properties")["body_count"]);
        }

        [Fact]
        public void A_pair_that_touches_by_one_body_and_overlaps_by_another_interferes()
        {
            string folder = _nx.NewFolder();
            // The test's name says one of PAIR's two bodies touches CUBE and the other overlaps
            // it. The overlap wins: the pair counts once as interfering and is not also listed as
            // in contact.
            string pair = WritePart(Path.Combine(folder, "pair.prt"), Cube("SMALL", 5).Concat(Cube("BIG", 10)).ToArray());
            string cube = WritePart(Path.Combine(folder, "cube.prt"), Cube("CUBE", 10));
            Ok("api_document_new_assembly");
            Ok("api_assembly_add_component", new { file_path = pair, component_name = "PAIR" });
            Ok("api_assembly_add_component", new { file_path = cube, component_name = "CUBE", x_mm = 5 });
            JToken found = Ok("api_analysis_check_interference");
            Assert.Equal((1, 0), ((int)found["interferenceCount"], ((JArray)found["pairsInContact"]).Count));
        }

        [Fact]
        public void Finds_hole_features_and_holes_in_the_geometry()
        {
            SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            // HoleExtractor reads the part directly, so both calls run through the dispatcher. A
            // plain block has neither hole features nor holes in its geometry.
            var (features, detected) = NxAppContext.Dispatcher.Invoke(() => (HoleExtractor.GetHoleFeatures(Work), HoleExtractor.DetectGeometricHoles(Work)));
            Assert.Empty(features);
            Assert.Empty(detected);

            // A drilled hole 6 across and 5 deep from the top, and a bore 8 across cut through the block.
            Ok("api_sketch_create", new { name = "Holes", plane = "XY", origin = new[] { 0, 0, 10 } });
            Ok("api_sketch_point", new { sketch_name = "Holes", x = 10, y = 10 });
            Ok("api_feature_hole", new { sketch_name = "Holes", point_index = 1, diameter_mm = 6, depth_mm = 5 });
            Ok("api_sketch_create", new { name = "Bore", plane = "XY", origin = new double[3] });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Bore", cx = 30, cy = 10, radius = 4 });
            // distance_mm is given, but through_all sets the cut's depth: the bore is reported as
            // the block's full 10 mm.
            Ok("api_feature_extrude", new { sketch_name = "Bore", distance_mm = 1, extent_type = "through_all", operation = "cut" });

            (features, detected) = NxAppContext.Dispatcher.Invoke(() => (HoleExtractor.GetHoleFeatures(Work), HoleExtractor.DetectGeometricHoles(Work)));
            HoleExtractor.HoleFeatureData hole = Assert.Single(features);
            // The feature reports the requested 6 mm diameter and 5 mm depth, and it is blind. The
            // axis is compared by |Z| and rounded, so either sense and float noise still pass.
            Assert.Equal(("Hole(1)", 6.0, 5.0, false, 1.0), (hole.Feature.GetFeatureName(), hole.Diameter, hole.Depth, hole.IsThrough, Math.Round(Math.Abs(hole.Axis.Z), 9)));
            // Only the bore turns up among the detected holes. Its radius of 4 gives a diameter of
            // 8, and it runs the full 10 mm height and is through.
            HoleExtractor.DetectedHole bore = Assert.Single(detected);
            Assert.Equal((8.0, 10.0, true, 1.0, 3), (Math.Round(bore.Diameter, 9), Math.Round(bore.Depth, 9), bore.IsThrough, Math.Round(Math.Abs(bore.Axis.Z), 9), bore.Faces.Count));
            // Each centre lies on its axis.
            Assert.Equal((10.0, 10.0, 30.0, 10.0), (Math.Round(hole.Center.X, 9), Math.Round(hole.Center.Y, 9), Math.Round(bore.Center.X, 9), Math.Round(bore.Center.Y, 9)));
        }

        [Fact]
        public void A_bore_with_a_flat_floor_is_blind()
        {
            SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            Ok("api_sketch_create", new { name = "Bore", plane = "XY", origin = new double[] { 0, 0, 10 } });
            Ok("api_sketch_circle_center_radius", new { sketch_name = "Bore", cx = 30, cy = 10, radius = 4 });
            // The sketch sits on the top face at z = 10, and the −4 mm cut goes down into the
            // block. That leaves a bore 4 deep with a floor at z = 6.
            Ok("api_feature_extrude", new { sketch_name = "Bore", distance_mm = -4, operation = "cut" });
            HoleExtractor.DetectedHole bore = Assert.Single(NxAppContext.Dispatcher.Invoke(() => HoleExtractor.DetectGeometricHoles(Work)));
            // The flat floor makes the bore blind, with depth 4.
            Assert.Equal((false, 4.0), (bore.IsThrough, Math.Round(bore.Depth, 9)));
        }

        [Fact]
        public void A_hole_feature_with_no_depth_is_through()
        {
            // A hole through the block, kept as NX keeps a through hole: no depth, and the bore its only face.
            string path = SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            Ok("api_sketch_create", new { name = "Holes", plane = "XY", origin = new[] { 0, 0, 10 } });
            Ok("api_sketch_point", new { sketch_name = "Holes", x = 10, y = 10 });
            // A depth of 10 equals the block's height, so the hole goes right through.
            Ok("api_feature_hole", new { sketch_name = "Holes", point_index = 1, diameter_mm = 6, depth_mm = 10 });
            // The part is saved and closed first so the file on disk can be edited.
            Ok("api_document_close", new { name_or_path = path, save_changes = true });
            // Drops every line naming a conical face and changes the hole record's "6 10" (the
            // diameter and depth given above) to "6 0". Reopening then yields a hole feature with
            // no depth.
            File.WriteAllLines(path, File.ReadAllLines(path).Where(l => !l.Contains("\tConical\t")).Select(l => l.Replace("\t6 10 118\t", "\t6 0 118\t")));
            Ok("api_document_open", new { file_path = path });
            HoleExtractor.HoleFeatureData hole = Assert.Single(NxAppContext.Dispatcher.Invoke(() => HoleExtractor.GetHoleFeatures(Work)));
            // Zero depth reads as through, and the one face left is the bore.
            Assert.Equal((true, 1), (hole.IsThrough, hole.Faces.Count));
        }

        /// <summary>
        /// Read afresh on each use, so it follows whichever part was opened or created last. Here
        /// it is read only inside Dispatcher calls.
        /// </summary>
        private static NXOpen.Part Work => NXOpen.Session.GetSession().Parts.Work;
    }
}
