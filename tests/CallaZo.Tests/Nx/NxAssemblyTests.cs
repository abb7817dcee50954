/*
 * Exercises the assembly endpoints: adding, moving, constraining, suppressing and colouring
 * component occurrences. It also checks PlacementService's choice of where a downloaded part goes.
 * Several tests build two copies of one saved 40 x 20 x 10 block through Assembly, act, then read
 * the combined bounding box through Box to see where the parts ended up. Refusals are matched by
 * their exact text through Refused. PlacementService is run directly inside a Dispatcher call.
 */
using System;
using System.IO;
using System.Linq;
using CallaZo.NX.APIConnector.Helpers;
using CallaZo.NX.APIConnector.Models;
using CallaZo.NX.APIConnector.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NXOpen;
using NXOpen.Assemblies;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxAssemblyTests
    {
        private readonly NxFixture _nx;

        public NxAssemblyTests(NxFixture nx)
        {
            _nx = nx;
        }

        /// <summary>The box of every body of the work part and its components, rounded: min x, y, z, max x, y, z.</summary>
        internal static double[] Box()
        {
            JToken box = Ok("api_analysis_bounding_box");
            // Each value is rounded to 6 places so tiny float error from transforms doesn't break
            // exact array equality.
            return new[] { "minimum", "maximum" }.SelectMany(k => new[] { "x", "y", "z" }.Select(a => Math.Round((double)box[k][a], 6))).ToArray();
        }

        /// <summary>A new assembly of two 40 x 20 x 10 blocks: A at the origin, B at the offset.</summary>
        private string Assembly(double bx, double by, double bz)
        {
            string block = SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            Ok("api_document_new_assembly");
            Ok("api_assembly_add_component", new { file_path = block, component_name = "A" });
            Ok("api_assembly_add_component", new { file_path = block, component_name = "B", x_mm = bx, y_mm = by, z_mm = bz });
            return block;
        }

        [Fact]
        public void Components_are_added_by_offset_or_transform_and_moved()
        {
            string block = SavedBlock(_nx.NewFolder(), "block", 40, 20, 10);
            Ok("api_document_new_assembly");
            // A move is refused while the new assembly holds no component.
            Assert.Equal("The open part holds no components, so there is no assembly to work on.",
                Refused("api_assembly_move_component", new { occurrence_name = "A", dx_mm = 1 }));
            JToken added = Ok("api_assembly_add_component", new { file_path = block, component_name = "A" });
            Assert.Equal(@"{""component"":""A"",""display_name"":""A""}", added.ToString(Formatting.None));

            // A quarter turn about Z and a shift to x = 100: the block's 40 mm run along Y, its 20 mm back along X.
            var turn = new[] { new double[] { 0, -1, 0, 100 }, new double[] { 1, 0, 0, 0 }, new double[] { 0, 0, 1, 0 }, new double[] { 0, 0, 0, 1 } };
            // A second component named A is renamed A(2) rather than refused.
            Assert.Equal("A(2)", (string)Ok("api_assembly_add_component", new { file_path = block, component_name = "A", transform = turn })["component"]);
            // The matrix is row-major, so x' = 100 − y and y' = x. The block (x 0–40, y 0–20)
            // lands at x 80–100, y 0–40. Together with A, the box is 0–100 by 0–40 by 0–10.
            Assert.Equal(new[] { 0.0, 0, 0, 100, 40, 10 }, Box());
            // Name lookup ignores case, so "a(2)" finds A(2). Lifting it 5 raises the top to 15,
            // while A keeps the bottom at 0.
            Ok("api_assembly_move_component", new { occurrence_name = "a(2)", dz_mm = 5 });
            Assert.Equal(new[] { 0.0, 0, 0, 100, 40, 15 }, Box());

            Assert.Equal("'transform' must be a 4x4 row-major matrix, its rows four numbers each.",
                Refused("api_assembly_add_component", new { file_path = block, transform = turn.Take(3) }));
            string missing = Path.Combine(Path.GetDirectoryName(block), "none.prt");
            Assert.Equal($"No file at '{missing}'.", Refused("api_assembly_add_component", new { file_path = missing }));
            // With no dx, dy or dz the move is zero, and it is refused rather than run.
            Assert.Equal("The move is zero in every axis, so nothing would change.", Refused("api_assembly_move_component", new { occurrence_name = "A" }));
            // An unknown name is refused with the list of existing occurrences.
            Assert.Equal("No component occurrence named 'C'. Occurrences: 'A', 'A(2)'.",
                Refused("api_assembly_move_component", new { occurrence_name = "C", dx_mm = 1 }));
        }

        [Fact]
        public void Constraints_fix_and_mate_components_and_are_listed()
        {
            Assembly(100, 50, 0);
            // Fixing A leaves B as the one that moves in the mates below.
            Ok("api_assembly_add_constraint", new { type = "fixed", occurrence1 = "A" });
            // B's first face (its y = 0 side) is turned to face A's and brought onto it.
            Ok("api_assembly_add_constraint", new { type = "mate", occurrence1 = "A", occurrence2 = "B" });
            // B started at y 50–70. After the mate it sits at y −20 to 0, its face on A's y = 0
            // face, and its x stays at 100–140.
            Assert.Equal(new[] { 0.0, -20, 0, 140, 20, 10 }, Box());
            Ok("api_assembly_add_constraint", new { type = "mate", occurrence1 = "A", occurrence2 = "B", offset_mm = 5 });
            // The 5 mm offset pushes B on to y −25 to −5.
            Assert.Equal(new[] { 0.0, -25, 0, 140, 20, 10 }, Box());
            // "fixed" lists as Fix, "mate" as Touch, and "mate" with an offset as Distance.
            Assert.Equal(@"[{""type"":""Fix"",""components"":[""A""],""suppressed"":false},{""type"":""Touch"",""components"":[""A"",""B""],""suppressed"":false},"
                + @"{""type"":""Distance"",""components"":[""A"",""B""],""suppressed"":false}]", Ok("api_assembly_list_constraints").ToString(Formatting.None));

            Assert.StartsWith("Constraint type 'glue' is not supported on NX.", Refused("api_assembly_add_constraint", new { type = "Glue", occurrence1 = "A", occurrence2 = "B" }));
            Assert.StartsWith("'symmetric' is not supported by the NX add-in", Refused("api_assembly_add_constraint", new { type = "symmetric", occurrence1 = "A", occurrence2 = "B" }));
            Assert.Equal("'occurrence2' argument is required.", Refused("api_assembly_add_constraint", new { type = "parallel", occurrence1 = "A" }));
            // The fix constraint also blocks a plain move of A.
            Assert.Equal("NX can't move 'A': a fix constraint holds it.", Refused("api_assembly_move_component", new { occurrence_name = "A", dx_mm = 5 }));
            // "ground" is accepted here. The count at the end shows it does not add a non-Fix
            // entry for B.
            Ok("api_assembly_add_constraint", new { type = "ground", occurrence1 = "B" });
            // With both components held, a further flush cannot be solved. The refusal carries
            // NX's status, and the box stays unchanged.
            Assert.Equal("NX could not satisfy the constraint between 'A' and 'B' (OverConstrained).",
                Refused("api_assembly_add_constraint", new { type = "flush", occurrence1 = "A", occurrence2 = "B" }));
            Assert.Equal(new[] { 0.0, -25, 0, 140, 20, 10 }, Box());
            // "b " in lower case with a trailing space still matches B. Filtering out Fix leaves
            // only the Touch and Distance mates.
            Assert.Equal(2, ((JArray)Ok("api_assembly_list_constraints", new { occurrence_name = "b " })).Count(c => (string)c["type"] != "Fix"));
        }

        [Fact]
        public void Occurrences_are_suppressed_and_restored()
        {
            Assembly(100, 0, 0);
            Ok("api_assembly_suppress_occurrence", new { occurrence_name = "B" });
            // With B suppressed, it drops out of the box, leaving only A's 0–40.
            Assert.Equal(new[] { 0.0, 0, 0, 40, 20, 10 }, Box());
            // Suppress and unsuppress each refuse when the occurrence is already in the asked
            // state.
            Assert.Equal("Component 'B' is already suppressed.", Refused("api_assembly_suppress_occurrence", new { occurrence_name = "B" }));
            Ok("api_assembly_unsuppress_occurrence", new { occurrence_name = "B" });
            Assert.Equal(new[] { 0.0, 0, 0, 140, 20, 10 }, Box());
            Assert.Equal("Component 'B' is not suppressed.", Refused("api_assembly_unsuppress_occurrence", new { occurrence_name = "B" }));
            Assert.Equal("'occurrence_name' argument is required.", Refused("api_assembly_suppress_occurrence"));
        }

        [Fact]
        public void Ir_constraints_place_orient_and_relate_occurrences()
        {
            Assembly(100, 0, 0);
            Ok("api_assembly_add_ir_constraint", new { kind = "FixedPoint", refs = new[] { "B" }, param = new[] { 0, 100, 0 } });
            // FixedPoint places B at (0,100,0), so B spans y 100–120 and x 0–40.
            Assert.Equal(new[] { 0.0, 0, 0, 40, 120, 10 }, Box());
            // ZYX Euler angles (90, 0, 90) turn B's X axis to Y, its Y to Z and its Z to X.
            Ok("api_assembly_add_ir_constraint", new { kind = "FixedRotation", refs = new[] { "B" }, param = new[] { 90, 0, 90 } });
            // B's 40 mm side now runs along Y (100–140) and its 20 mm side along Z (0–20). Its 10
            // mm side runs along X, inside A's 0–40.
            Assert.Equal(new[] { 0.0, 0, 0, 40, 140, 20 }, Box());
            // B's lowest face 5 mm above A's top one.
            Ok("api_assembly_add_ir_constraint", new { kind = "Plane", refs = new[] { "A@faces@>Z", "B@faces@<Z" }, param = 5 });
            // A's top is at z = 10, so B's bottom sits at 15 and its top, 20 mm higher, at 35.
            Assert.Equal(new[] { 0.0, 0, 0, 40, 140, 35 }, Box());
            // Post returns the whole reply, so the success message itself can be read.
            Assert.Equal("Fixed: 'B' grounded.", (string)Post("api_assembly_add_ir_constraint", new { kind = "Fixed", refs = new[] { "B" } }).Reply["message"]);

            Assert.StartsWith("IR constraint kind 'Glue' is not supported on NX.", Refused("api_assembly_add_ir_constraint", new { kind = "Glue", refs = new[] { "B" } }));
            // Each kind checks its own inputs: FixedPoint needs param, Plane needs two refs, and a
            // face selector accepts only >Z or <Z.
            Assert.Equal("IR constraint 'FixedPoint' needs 'param' as [x, y, z].", Refused("api_assembly_add_ir_constraint", new { kind = "FixedPoint", refs = new[] { "B" } }));
            Assert.Equal("IR constraint 'Plane' needs two references.", Refused("api_assembly_add_ir_constraint", new { kind = "Plane", refs = new[] { "A" } }));
            Assert.Equal("Geometry selector 'up' on 'B' is not recognised. Use \">Z\" or \"<Z\" for a face.",
                Refused("api_assembly_add_ir_constraint", new { kind = "Point", refs = new[] { "A", "B@faces@up" } }));
            Assert.StartsWith("No component occurrence named 'C'.", Refused("api_assembly_add_ir_constraint", new { kind = "Fixed", refs = new[] { "C" } }));
        }

        [Fact]
        public void Occurrences_take_the_nearest_palette_colour()
        {
            Assembly(100, 0, 0);
            string Coloured(object args) => (string)Post("api_assembly_set_occurrence_color", args).Reply["message"];
            // The RGB values are matched to an NX colour index. The alpha is dropped, and the
            // message says so.
            Assert.Equal("Component 'B' coloured with NX colour 181. Alpha 0.5 was not applied: a component in NX carries a colour index, not an appearance.",
                Coloured(new { occurrence_name = "B", r = 0.95, g = 0.05, b = 0.1, a = 0.5 }));
            // Out-of-range channels (r = −1, b = 3) and a missing g are still accepted and matched
            // to an index.
            Assert.Equal("Component 'A' coloured with NX colour 6.", Coloured(new { occurrence_name = "A", r = -1, b = 3 }));
            // The refusal wraps the occurrence lookup message.
            Assert.Equal("Occurrence colour not applied: No component occurrence named 'C'. Occurrences: 'A', 'B'.",
                Refused("api_assembly_set_occurrence_color", new { occurrence_name = "C", r = 1 }));
        }

        [Fact]
        public void Downloaded_parts_are_placed_like_a_component_of_the_same_file_when_no_title_matches()
        {
            string folder = _nx.NewFolder();
            string plate = SavedBlock(folder, "plate", 50, 50, 2);
            string block = SavedBlock(folder, "block", 40, 20, 10);
            Ok("api_document_new_assembly");
            Ok("api_assembly_add_component", new { file_path = block, component_name = "A" });
            Ok("api_assembly_add_component", new { file_path = block, component_name = "B", x_mm = 100, y_mm = 50 });

            var found = NxAppContext.Dispatcher.Invoke(() =>
            {
                var service = new PlacementService(NXOpen.Session.GetSession());
                Part assembly = NXOpen.Session.GetSession().Parts.Work;
                // No component is titled C, so placement falls back to components of the same
                // file. The upper-cased path still matches, giving A and B.
                service.ResolvePlacement(assembly, new NxFileDownloadInfo { DownloadPath = plate, PlaceLikeComponentTitle = "C", PlaceLikeFilePath = block.ToUpperInvariant() },
                    out Component[] usingBlock);
                // No component uses the plate file, so the placement has X at 0 and unit Xx and
                // Zz, and there are no components to replace.
                var byDefault = service.ResolvePlacement(assembly, new NxFileDownloadInfo { DownloadPath = plate, PlaceLikeFilePath = plate }, out Component[] unused);
                // Replacing an empty set of components reports false.
                bool replacedNone = service.ReplaceComponents(assembly, unused, plate);
                return (usingBlock, byDefault, unused, replacedNone);
            });

            Assert.Equal(new[] { "A", "B" }, found.usingBlock.Select(c => c.Name));
            Assert.Equal((0.0, 1.0, 1.0), (found.byDefault.position.X, found.byDefault.orientation.Xx, found.byDefault.orientation.Zz));
            Assert.Empty(found.unused);
            Assert.False(found.replacedNone);
        }
    }
}
