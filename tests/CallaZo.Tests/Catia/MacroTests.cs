/*
 * Tests the macro tools against the fixture's macro library. Macros are created, listed, read
 * back, run and deleted, and names with the reserved prefix, unusable paths and macros without an
 * entry point are refused. The run is confirmed by watching the fixture's Output for the line the
 * run writes.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Catia
{
    [Collection("CATIA")]
    public class MacroTests
    {
        /// <summary>
        /// The lines end in CRLF, and get_code must return exactly this text.
        /// </summary>
        private const string Code = "Sub CATMain()\r\n    CATIA.StatusBar = \"spun\"\r\nEnd Sub\r\n";
        private readonly CatiaAddinFixture _catia;

        public MacroTests(CatiaAddinFixture catia)
        {
            _catia = catia;
        }

        [Fact]
        public void Macros_are_created_listed_read_run_and_deleted()
        {
            Assert.Equal("created", (string)_catia.Ok("api_macro_create", new { name = "Spin", code = Code })["outcome"]);
            // Adding the ".CATScript" extension still names the same macro, so it counts as
            // existing.
            Assert.Contains("already exists", _catia.Refused("api_macro_create", new { name = "Spin.CATScript", code = "" + Code }));
            Assert.Contains((JArray)_catia.Ok("api_macro_list"), m => (string)m["name"] == "Spin");
            Assert.Equal(Code, (string)_catia.Ok("api_macro_get_code", new { name = "Spin" })["code"]);

            _catia.Ok("api_macro_run", new { name = "Spin" });
            // The expected line gives the macro's full path in the library and its CATMain entry
            // point.
            string ran = "ran macro " + Path.Combine(_catia.MacroLibrary, "Spin.CATScript") + " (CATMain)";
            // The output is polled rather than checked once, so the run can report after
            // api_macro_run returns.
            Nx.NxAddinHost.Poll(() => _catia.Output.Contains(ran), () => "'" + ran + "' in:\n" + _catia.Output);

            _catia.Ok("api_macro_delete", new { name = "Spin" });
            Assert.Contains("does not exist", _catia.Refused("api_macro_get_code", new { name = "Spin" }));
        }

        [Fact]
        public void Reserved_unusable_and_entryless_macros_are_refused()
        {
            // This macro holds only a comment line, so it has no CATMain to run.
            _catia.Ok("api_macro_create", new { name = "Idle", code = "' nothing to run" });
            // The file is written straight into the library, because the create tool refuses the
            // reserved name.
            File.WriteAllText(Path.Combine(_catia.MacroLibrary, "Brarevel_Boot.CATScript"), Code);

            // The reserved check ignores case and holds even with overwrite.
            Assert.Contains("reserved", _catia.Refused("api_macro_create", new { name = "brarevel_Boot", code = Code, overwrite = true }));
            Assert.Contains("ships with the Brarevel add-in", _catia.Refused("api_macro_run", new { name = "Brarevel_Boot" }));
            Assert.Contains("drives its startup", _catia.Refused("api_macro_delete", new { name = "Brarevel_Boot" }));
            // Listing all macros still hides the reserved-prefix ones.
            Assert.DoesNotContain((JArray)_catia.Ok("api_macro_list", new { macro_type = "all" }), m => ((string)m["name"]).StartsWith("Brarevel_"));

            Assert.Contains("no 'CATMain' entry point", _catia.Refused("api_macro_run", new { name = "Idle" }));
            // A name with a path part, such as "../", is refused.
            Assert.Contains("not a usable macro name", _catia.Refused("api_macro_create", new { name = "../Idle", code = Code }));
            Assert.Contains("only 'catscript' is", _catia.Refused("api_macro_list", new { macro_type = "vba" }));
            Assert.StartsWith("'overwrite' must be true or false", _catia.Refused("api_macro_create", new { name = "Idle", code = Code, overwrite = "maybe" }));
        }
    }
}
