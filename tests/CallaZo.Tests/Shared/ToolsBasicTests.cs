/*
 * Exercises the pure helpers behind document lookup, save-as paths and assembly occurrence lists
 * without a CAD session. Matching must pick a single document or report why it cannot. Path
 * helpers must keep native extensions and probe for existing files. Occurrence lists must come out
 * trimmed, normalized, deduplicated, sorted and capped.
 */
using System.Collections.Generic;
using System.Linq;
using CallaZo.Shared.Tools.Basic;
using Xunit;

namespace CallaZo.Tests.Shared
{
    public class ToolsBasicTests
    {
        [Fact]
        public void Document_matching_refuses_to_guess()
        {
            var open = new List<DocumentCandidate>
            {
                new DocumentCandidate(0, "/a/model.prt", "model"),
                new DocumentCandidate(1, "/b/model.prt", "model"),
                new DocumentCandidate(2, "/b/bracket.prt", "bracket")
            };

            // Two documents are named "model", yet backslashes and different case still resolve to
            // the one under /b, index 1, because the full path decides.
            var exact = DocumentMatcher.Resolve(@"\B\MODEL.prt", open);
            Assert.Equal(DocumentMatchOutcome.Resolved, exact.Outcome);
            Assert.Equal(1, exact.Match.Index);

            var none = DocumentMatcher.Resolve("gear", open);
            Assert.Equal(DocumentMatchOutcome.NotFound, none.Outcome);
            // With one path shown out of three candidates, the remaining two are summarized as "(2
            // more)".
            Assert.Equal("/a/model.prt, ... (2 more)", none.CandidatePathList(1));

            // An unsaved document has an empty path, so it can only match by display name, and
            // that match is flagged weak.
            var byDisplayName = DocumentMatcher.Resolve("Unsaved1", new[] { new DocumentCandidate(5, "", "Unsaved1") });
            Assert.True(byDisplayName.IsResolved && byDisplayName.IsWeakMatch);
        }

        [Fact]
        public void Document_paths_take_the_native_extension()
        {
            System.Func<string, bool> native = e => e.ToLowerInvariant() == ".catpart";
            // The predicate treats ".CATPart" as native in any case, so the path keeps its
            // existing extension unchanged.
            Assert.Equal("/d/part.catpart", DocumentPathHelpers.NormalizeSaveAsPath("/d/part.catpart", ".CATPart", native));

            var onDisk = new HashSet<string> { "/d/part.prt" };
            // The .step file is not on disk, so each listed extension is tried and the existing
            // /d/part.prt is returned.
            Assert.Equal("/d/part.prt", DocumentPathHelpers.ResolveExistingDocumentPath("/d/part.step", new[] { ".prt" }, onDisk.Contains));
            // With no existence check at all, the input path comes back as given.
            Assert.Equal("/d/gear", DocumentPathHelpers.ResolveExistingDocumentPath("/d/gear", new[] { ".prt" }, null));
        }

        [Fact]
        public void Occurrence_refs_are_cleaned_deduplicated_and_sorted()
        {
            var raw = new[]
            {
                new OccurrenceRef { OccurrenceName = " B ", LocalPath = @"C:\p\b.prt" },
                new OccurrenceRef { OccurrenceName = "A", LocalPath = "C:/p/a.prt" },
                new OccurrenceRef { OccurrenceName = "B", LocalPath = "C:/p/b.prt" },
                new OccurrenceRef { OccurrenceName = "", LocalPath = "C:/p/c.prt" },
                null
            };

            // " B " is trimmed, the backslash path is normalized, the duplicate B collapses, and
            // the empty name and null entry vanish. dropped stays 0, so it counts only entries cut
            // by the cap.
            var built = OccurrenceRefBuilder.Build(raw, out int dropped);

            Assert.Equal(0, dropped);
            Assert.Equal(new[] { "A|C:/p/a.prt", "B|C:/p/b.prt" }, built.Select(r => r.OccurrenceName + "|" + r.LocalPath));

            var many = Enumerable.Range(0, OccurrenceRefBuilder.MaxOccurrences + 3)
                .Select(i => new OccurrenceRef { OccurrenceName = "o" + i, LocalPath = "p" + i.ToString("D5") });
            // Three entries over MaxOccurrences are cut off, and exactly those three are reported
            // as dropped.
            Assert.Equal(OccurrenceRefBuilder.MaxOccurrences, OccurrenceRefBuilder.Build(many, out dropped).Count);
            Assert.Equal(3, dropped);
        }
    }
}
