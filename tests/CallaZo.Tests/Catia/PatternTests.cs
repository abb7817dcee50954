/*
 * Tests rectangular, circular and mirror patterns on the fixture's 20 × 10 × 10 block. After each
 * pattern it checks the bounding box and, for the rectangular pattern, the volume. Invalid counts,
 * axes, planes, missing or unknown features, and features from more than one body must be refused
 * with exact messages.
 */
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class PatternTests
    {
        private readonly CatiaAddinFixture _catia;

        public PatternTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        [Fact]
        public void Patterns_copy_features_along_axes_and_around_one()
        {
            _catia.NewBlock();
            Assert.Equal("RectPattern.1", (string)_catia.Ok("api_pattern_rectangular", new { feature_names = new[] { "Pad.1" }, x_count = 3, x_spacing_mm = 30, y_count = 2, y_spacing_mm = 20 })["name"]);
            // 3 copies 30 apart in x reach 2 × 30 + 20 = 80, and 2 copies 20 apart in y reach 20 +
            // 10 = 30.
            Assert.Equal(new double[] { 0, 0, 0, 80, 30, 10 }, _catia.Box());
            // The spacings exceed the block's size, so the 6 copies do not overlap: 6 × 2000 =
            // 12000.
            Assert.Equal(12000, _catia.Volume());
            _catia.NewBlock();
            Assert.Equal("CircPattern.1", (string)_catia.Ok("api_pattern_circular", new { feature_names = new[] { "Pad.1" }, count = 4 })["name"]);
            // Four copies about the Z axis fill −20 to 20 in both x and y.
            Assert.Equal(new double[] { -20, -20, 0, 20, 20, 10 }, _catia.Box());
            _catia.Ok("api_pattern_circular", new { feature_names = new[] { "Pad.1" }, count = 3, angle_deg = 90, axis = "X" });
            // The z maximum 10√2 ≈ 14.142136 is where the corner at y 10, z 10 lands on a copy
            // turned 45° about X.
            Assert.Equal(new double[] { -20, -20, 0, 20, 20, System.Math.Round(10 * System.Math.Sqrt(2), 6) }, _catia.Box());

            Assert.Equal("'x_count' must be at least 1, got 0.", _catia.Refused("api_pattern_rectangular", new { feature_names = new[] { "Pad.1" }, x_count = 0, x_spacing_mm = 5 }));
            Assert.Equal("'count' must be at least 1, got 0.", _catia.Refused("api_pattern_circular", new { feature_names = new[] { "Pad.1" }, count = 0 }));
            Assert.Equal("Unknown axis 'W'. Use X, Y or Z.", _catia.Refused("api_pattern_circular", new { feature_names = new[] { "Pad.1" }, count = 2, axis = "W" }));
            Assert.Equal("'feature_names' argument is required.", _catia.Refused("api_pattern_rectangular", new { x_count = 2, x_spacing_mm = 5 }));
            // The refusal lists the part's features in order, including the two circular patterns
            // just made.
            Assert.Equal("No feature named Nope. Features: Pad.1, CircPattern.1, CircPattern.2.", _catia.Refused("api_pattern_circular", new { feature_names = new[] { "Pad.1", "Nope" }, count = 2 }));
        }

        [Fact]
        public void Mirrors_reflect_the_whole_body_or_the_features_chosen()
        {
            _catia.NewBlock();
            Assert.Equal("Mirror.1", (string)_catia.Ok("api_pattern_mirror", new { feature_names = new[] { "Pad.1" }, mirror_plane = "YZ" })["name"]);
            // Reflecting x 0 to 20 across YZ adds x −20 to 0.
            Assert.Equal(new double[] { -20, 0, 0, 20, 10, 10 }, _catia.Box());
            _catia.Rectangle("Tab", 0, 0, 5, 5, new double[] { 20, 0, 0 });
            // A 5 × 5 tab at x 20, extruded 5 mm, becomes Pad.2, spanning x 20 to 25 and y 0 to 5.
            _catia.Ok("api_feature_extrude", new { sketch_name = "Tab", distance_mm = 5 });
            Assert.Equal("Assemble.1", (string)_catia.Ok("api_pattern_mirror", new { feature_names = new[] { "Pad.2" }, mirror_plane = "XZ" })["name"]);
            // Mirroring only Pad.2 across XZ adds y −5 to 0, so the box grows to x 25 and y −5.
            Assert.Equal(new double[] { -20, -5, 0, 25, 10, 10 }, _catia.Box());

            Assert.Equal("Unknown plane 'AB'. Use XY, YZ or XZ.", _catia.Refused("api_pattern_mirror", new { feature_names = new[] { "Pad.1" }, mirror_plane = "AB" }));
            Assert.Equal("The features must all be in one body.", _catia.Refused("api_pattern_mirror", new { feature_names = new[] { "Pad.1", "Pad.3" } }));
        }
    }
}
