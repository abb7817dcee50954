/*
 * Covers the document endpoints: creating, opening, resolving by name or path, saving, closing,
 * undo history and per-file component tallies. Parts are either written as text files by WritePart
 * or created by the endpoints. The work part is then checked through api_document_info or
 * api_document_list_open. Opening, activating and closing change which part later calls act on, so
 * the order of calls in each test matters.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    [Collection("NX")]
    public class NxDocumentTests
    {
        private readonly NxFixture _nx;

        public NxDocumentTests(NxFixture nx)
        {
            _nx = nx;
        }

        [Fact]
        public void New_parts_and_assemblies_become_the_work_part_and_are_listed()
        {
            JToken part = Ok("api_document_new_part");
            // A new part gets a generated name and a rooted path before any save.
            Assert.StartsWith("brarevel_part", (string)part["name"]);
            Assert.True(Path.IsPathRooted((string)part["path"]));
            JToken info = Ok("api_document_info");
            Assert.Equal((string)part["path"], (string)info["full_path"]);
            Assert.Equal("Part", (string)info["type"]);
            // A fresh, unsaved part counts as modified.
            Assert.True((bool)info["is_modified"]);

            JToken assembly = Ok("api_document_new_assembly");
            Assert.StartsWith("brarevel_asm", (string)assembly["name"]);
            JArray open = (JArray)Ok("api_document_list_open");
            // Creating the assembly makes it active; the part stays open but inactive.
            Assert.False((bool)open.Single(p => (string)p["full_path"] == (string)part["path"])["is_active"]);
            Assert.True((bool)open.Single(p => (string)p["full_path"] == (string)assembly["path"])["is_active"]);
        }

        [Fact]
        public void Documents_are_resolved_by_path_or_name_and_never_guessed()
        {
            string folder = _nx.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "a"));
            Directory.CreateDirectory(Path.Combine(folder, "b"));
            string first = WritePart(Path.Combine(folder, "a", "bracket.prt"));
            // Two files with the same name in different folders make the bare name ambiguous.
            string second = WritePart(Path.Combine(folder, "b", "bracket.prt"));
            Ok("api_document_open", new { file_path = first });
            Ok("api_document_open", new { file_path = second });

            // The refusal lists both candidate paths instead of picking one.
            string ambiguous = Refused("api_document_activate", new { name_or_path = "bracket" });
            Assert.Contains(first, ambiguous);
            Assert.Contains(second, ambiguous);
            Assert.Equal(first, (string)Ok("api_document_activate", new { name_or_path = first })["full_path"]);
            Assert.Equal(first, (string)Ok("api_document_info")["full_path"]);

            Assert.Equal("'name_or_path' argument is required.", Refused("api_document_activate"));
            Assert.StartsWith("No open part matches 'nothing_like_it'", Refused("api_document_activate", new { name_or_path = "nothing_like_it" }));
            Ok("api_document_close", new { name_or_path = first });
            // With the first file closed, the name with its extension finds the one left.
            // "activated" reports the name without the extension.
            Assert.Equal("bracket", (string)Ok("api_document_activate", new { name_or_path = "bracket.prt" })["activated"]);
        }

        [Fact]
        public void A_saved_part_opens_from_disk_and_an_open_one_is_activated()
        {
            string folder = _nx.NewFolder();
            Ok("api_document_new_part");
            string path = (string)Ok("api_document_save_as", new { file_path = Path.Combine(folder, "plate.prt") })["file_path"];
            Ok("api_document_close", new { name_or_path = path });
            // Opening the path without an extension finds plate.prt and reports its full path.
            Assert.Equal(path, (string)Ok("api_document_open", new { file_path = Path.Combine(folder, "plate") })["full_path"]);

            // Reopening a file that is already open still returns 200, with a message saying it's
            // already open.
            var (status, again) = Post("api_document_open", new { file_path = path });
            Assert.Equal(200, status);
            Assert.Contains("already open", (string)again["message"]);
            Assert.StartsWith("File not found", Refused("api_document_open", new { file_path = Path.Combine(folder, "missing.prt") }));
        }

        [Fact]
        public void Closing_saves_changes_only_when_asked()
        {
            // The written part holds one expression, length = 100.
            string path = WritePart(Path.Combine(_nx.NewFolder(), "shaft.prt"), "expression\tlength\t100");
            Ok("api_document_open", new { file_path = path });
            Ok("api_parameters_set", new { name = "length", expression = "120" });
            Ok("api_document_close", new { name_or_path = path, save_changes = true });

            Ok("api_document_open", new { file_path = path });
            Assert.Equal("120", (string)Ok("api_parameters_get", new { name = "length" })["expression"]);
            Ok("api_parameters_set", new { name = "length", expression = "150" });
            // Without save_changes, the 150 is discarded when the part closes.
            Ok("api_document_close", new { name_or_path = path });

            Ok("api_document_open", new { file_path = path });
            Assert.Equal("120", (string)Ok("api_parameters_get", new { name = "length" })["expression"]);
        }

        [Fact]
        public void Save_as_refuses_to_overwrite_unless_allowed()
        {
            string target = Path.Combine(_nx.NewFolder(), "new", "housing.step");
            Ok("api_document_new_part");
            // A .step name is saved as .prt, and the missing "new" folder is created.
            JToken saved = Ok("api_document_save_as", new { file_path = target });
            string path = Path.ChangeExtension(target, ".prt");
            Assert.Equal(path, (string)saved["file_path"]);
            Assert.True((bool)saved["created_directory"]);
            Assert.True(File.Exists(path));

            Ok("api_document_new_part");
            var (status, refused) = Post("api_document_save_as", new { file_path = path });
            // A second part can't take an existing path by default. The call returns 400 with data
            // in the reply.
            Assert.Equal(400, status);
            Assert.NotNull(refused["data"]);
            JToken overwritten = Ok("api_document_save_as", new { file_path = path, allow_overwrite = true });
            Assert.True((bool)overwritten["overwrote_existing"]);
            // The path now belongs to the open part's own file, so saving to it again is refused,
            // with the path quoted in the message.
            Assert.StartsWith("'" + path + "' is the file", Refused("api_document_save_as", new { file_path = path }));
        }

        [Fact]
        public void Undo_and_redo_walk_the_visible_marks()
        {
            string path = WritePart(Path.Combine(_nx.NewFolder(), "lever.prt"), "expression\tarm\t10");
            Ok("api_document_open", new { file_path = path });
            Ok("api_parameters_set", new { name = "arm", expression = "20" });
            Ok("api_parameters_set", new { name = "arm", expression = "30" });
            // count 2 with stack "both" returns the last two undo marks and the still empty redo
            // list.
            JToken history = Ok("api_document_get_history", new { count = 2, stack = "both" });
            Assert.Equal(new[] { "Brarevel: set arm", "Brarevel: set arm" }, history["undo"].ToObject<string[]>());
            Assert.Empty(history["redo"]);

            // Each visible mark is set before its edit, so undo takes the change back and redo makes it again.
            Ok("api_document_undo");
            Assert.Equal("20", (string)Ok("api_parameters_get", new { name = "arm" })["expression"]);
            // The second undo reaches the first edit, and performed_all shows every requested step
            // ran.
            Assert.True((bool)Ok("api_document_undo")["performed_all"]);
            Assert.Equal("10", (string)Ok("api_parameters_get", new { name = "arm" })["expression"]);
            // Redoing both steps restores the last value, 30, and leaves nothing to redo.
            Assert.Equal(2, (int)Ok("api_document_redo", new { count = 2 })["steps_applied"]);
            Assert.Equal("30", (string)Ok("api_parameters_get", new { name = "arm" })["expression"]);
            Assert.StartsWith("NX has nothing to redo", Refused("api_document_redo"));
            // A count of 10000 fetches every undo mark. Asking to undo one more than exist applies
            // only as many as there are.
            int marks = ((JArray)Ok("api_document_get_history", new { count = 10000 })["undo"]).Count;
            Assert.Equal(marks, (int)Ok("api_document_undo", new { count = marks + 1 })["steps_applied"]);

            // count and stack are both checked before anything is undone.
            Assert.Equal("'count' must be at least 1.", Refused("api_document_undo", new { count = 0 }));
            Assert.StartsWith("'stack' must be", Refused("api_document_get_history", new { stack = "sideways" }));
        }

        [Fact]
        public void Assembly_components_are_tallied_per_part()
        {
            string folder = _nx.NewFolder();
            string bolt = WritePart(Path.Combine(folder, "bolt.prt"), Cube("BODY", 5));
            // Each line gives a name, a position, nine orientation numbers and a file. The nut's
            // file is never written.
            string assembly = WritePart(Path.Combine(folder, "frame.prt"),
                "component\tBOLT_1\t0 0 0\t1 0 0 0 1 0 0 0 1\t" + bolt,
                "component\tBOLT_2\t20 0 0\t1 0 0 0 1 0 0 0 1\t" + bolt,
                "component\tNUT\t0 0 10\t1 0 0 0 1 0 0 0 1\t" + Path.Combine(folder, "nut.prt"));
            // The missing nut.prt is reported as one unloaded part.
            Assert.Equal(1, (int)Ok("api_document_open", new { file_path = assembly })["unloaded_part_count"]);
            Assert.Equal("Assembly", (string)Ok("api_document_info")["type"]);

            JArray components = (JArray)Ok("api_assembly_list_components");
            // Both bolts share one file, so they tally as a single entry with count 2, and its
            // part number is the file's stem.
            JToken bolts = components.Single(c => (string)c["full_path"] == bolt);
            Assert.Equal(2, (int)bolts["count"]);
            Assert.Equal("bolt", (string)bolts["part_number"]);
            // The nut is still listed with count 1 even though its file isn't loaded.
            Assert.Equal(1, (int)components.Single(c => (string)c["name"] == "NUT")["count"]);

            Ok("api_document_activate", new { name_or_path = bolt });
            // Once the bolt part is active, the listing is refused because that part has no
            // components.
            Assert.Contains("has no components", Refused("api_assembly_list_components"));
        }
    }
}
