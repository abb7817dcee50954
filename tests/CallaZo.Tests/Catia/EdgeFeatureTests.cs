/*
 * Checks the edge tools (fillet, chamfer and draft) on the fixture's block. It compares the result
 * messages and volumes, and reads draft angles back through the draft analysis. Edge selectors
 * pick edges by direction, by extreme side or by geometry kind. Calls with bad selectors, types,
 * missing arguments or unknown features must be refused with exact messages.
 */
using System;
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class EdgeFeatureTests
    {
        private readonly CatiaAddinFixture _catia;

        public EdgeFeatureTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        [Fact]
        public void Fillets_and_chamfers_take_the_edges_their_selectors_pick()
        {
            _catia.NewBlock();
            // "|Z" picks the block's 4 edges that run along Z, each 10 mm long, so the fillets
            // cover 40 mm of edge.
            Assert.StartsWith("Fillet r=1 mm on 4 edge(s) 'EdgeFillet.1'", _catia.OkMessage("api_edge_fillet", new { radius_mm = 1, edge_selectors = new[] { "|Z" } }));
            // A radius-1 fillet removes 1² × (1 − π/4) ≈ 0.2146 mm² of section per mm of edge.
            // Over 40 mm that is about 8.58 mm³. The expectation is rounded to six decimals so it
            // compares exactly with Volume().
            Assert.Equal(Math.Round(2000 - 40 * (1 - Math.PI / 4), 6), _catia.Volume());
            // ">Z" picks the 4 edges at the largest Z. With no type given, the chamfer is reported
            // as equal_distance.
            Assert.StartsWith("Chamfer equal_distance d=1 mm on 4 edge(s)", _catia.OkMessage("api_edge_chamfer", new { distance_mm = 1, edge_selectors = new[] { ">Z" } }));
            // feature_name limits the selector to Pad.1's edges, and only 1 edge matches "<Y"
            // here.
            Assert.StartsWith("Chamfer two_distance d=1 mm on 1 edge(s)",
                _catia.OkMessage("api_edge_chamfer", new { distance_mm = 1, type = "two_distance", distance2_mm = 2, feature_name = "Pad.1", edge_selectors = new[] { "<Y" } }));
            // Several selectors add up: "<X" and ">X" together match 2 edges.
            Assert.StartsWith("Chamfer distance_angle d=1 mm on 2 edge(s)",
                _catia.OkMessage("api_edge_chamfer", new { distance_mm = 1, type = "distance_angle", angle_deg = 30, edge_selectors = new[] { "<X", ">X" } }));

            // A selector of a valid kind that matches nothing gives this message, not an
            // unknown-selector error.
            Assert.Equal("No edges matched the requested fillet target.", _catia.Refused("api_edge_fillet", new { radius_mm = 1, edge_selectors = new[] { "%circle" } }));
            Assert.Equal("Unknown selector '?'. Use %kind, >X/<X (Y, Z) or |X (Y, Z).", _catia.Refused("api_edge_fillet", new { radius_mm = 1, edge_selectors = new[] { "?" } }));
            Assert.StartsWith("Unknown geometry kind in selector '%torus'.", _catia.Refused("api_edge_chamfer", new { distance_mm = 1, edge_selectors = new[] { "%torus" } }));
            Assert.StartsWith("Unknown chamfer type 'round'.", _catia.Refused("api_edge_chamfer", new { distance_mm = 1, type = "round" }));
            Assert.Equal("'radius_mm' argument is required.", _catia.Refused("api_edge_fillet", new { edge_selectors = new[] { "|Z" } }));
            Assert.Equal("Feature 'Nope' not found.", _catia.Refused("api_edge_fillet", new { radius_mm = 1, feature_name = "Nope" }));
        }

        [Fact]
        public void A_draft_tilts_the_side_faces_that_the_draft_analysis_reads()
        {
            _catia.NewBlock();
            // Before drafting, pulling along Z gives side faces at 0°, top and bottom at 90°, and
            // 4 undrafted faces. A lower-case "x" is accepted and gives the same numbers for the
            // faces around X.
            Assert.Equal(new[] { 0, 90, 4 }, Drafts("Z"));
            Assert.Equal(new[] { 0, 90, 4 }, Drafts("x"));
            // With no pull_direction the draft pulls along Z and tilts the block's 4 side faces.
            Assert.Equal("Draft 3° pull=Z on 'Pad.1' (4 face(s)) 'Draft.1' created.", _catia.OkMessage("api_edge_draft", new { angle_deg = 3 }));
            // After drafting, the smallest angle is the 3° draft and no face is left undrafted.
            Assert.Equal(new[] { 3, 90, 0 }, Drafts("Z"));

            Assert.Equal("pull_direction 'W' is not recognised. Use X, Y or Z.", _catia.Refused("api_analysis_draft_angle", new { pull_direction = "W" }));
            Assert.Equal("Unknown plane or axis 'Q'. Use XY, YZ, XZ, X, Y or Z.", _catia.Refused("api_edge_draft", new { angle_deg = 3, pull_direction = "Q" }));
            // A second draft now works on Draft.1 and finds no side face it can draft.
            Assert.Equal("No draftable side faces found on 'Draft.1' for pull_direction 'Z'.", _catia.Refused("api_edge_draft", new { angle_deg = 3 }));
            _catia.Ok("api_document_new_part");
            // A new, empty part has no feature, so the draft is refused before looking at faces.
            Assert.Equal("The part has no feature to work on.", _catia.Refused("api_edge_draft", new { angle_deg = 3 }));
        }

        /// <summary>The draft analysis along <paramref name="pull"/>: min and max angle (degrees), undrafted faces.</summary>
        private int[] Drafts(string pull)
        {
            var drafts = _catia.Ok("api_analysis_draft_angle", new { pull_direction = pull });
            // Min and max angles are rounded to whole degrees, and the undrafted count is read as
            // an int.
            return new[] { (int)Math.Round((double)drafts["min_angle_deg"]), (int)Math.Round((double)drafts["max_angle_deg"]), (int)drafts["undrafted_face_count"] };
        }
    }
}
