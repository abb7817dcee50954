/*
 * Runs an update check against a manifest and installer placed in a fresh temporary folder, then
 * asks for a verified install of that installer. The check is expected to report 1.0.10 as newer
 * than the current 1.0.8. The install is expected to be refused even though the hash is marked
 * trusted.
 */
using System;
using System.IO;
using CallaZo.Shared.Tools.AutoUpdate;
using Xunit;

namespace CallaZo.Tests.Shared
{
    public class AutoUpdateTests
    {
        /// <summary>An update check whose manifest and state live in a temporary folder (file:// URLs).</summary>
        private sealed class FolderChecker : AutoUpdaterBase
        {
            /// <summary>
            /// Each instance gets its own folder because the GUID's "N" form is 32 hex digits with
            /// no hyphens, so separate runs never share a manifest or state.
            /// </summary>
            public string Folder = Path.Combine(Path.GetTempPath(), "callazo-update-" + Guid.NewGuid().ToString("N"));
            protected override string ManifestUrl => new Uri(Path.Combine(Folder, "latest-version.json")).AbsoluteUri;
            protected override string FallbackMsiUrl => new Uri(Path.Combine(Folder, "fallback.msi")).AbsoluteUri;
            protected override string StateDirectory => Path.Combine(Folder, "state");
            /// <summary>
            /// Compared as text, "1.0.10" would sort below "1.0.8" because '1' &lt; '8', so
            /// reporting an update proves the comparison is numeric.
            /// </summary>
            protected override string GetCurrentVersion() => "1.0.8";
            protected override string GetMsiFileName(string version) => "CallaZo_" + version + ".msi";
        }

        [Fact]
        public void Versions_compare_numerically_and_an_MSI_changed_since_its_download_is_not_installed()
        {
            var checker = new FolderChecker();
            string wrong = new string('0', 64);
            Directory.CreateDirectory(checker.Folder);
            File.WriteAllText(Path.Combine(checker.Folder, "fallback.msi"), "msi 1.0.10");
            File.WriteAllText(Path.Combine(checker.Folder, "latest-version.json"), "{\"version\":\"1.0.10\",\"sha256\":\"" + wrong + "\"}");

            // .Result blocks on the async check, as xUnit facts here are synchronous.
            Assert.True(checker.CheckAsync().Result.IsAvailable);
            Assert.False(checker.TryScheduleVerifiedInstall(Path.Combine(checker.Folder, "fallback.msi"), wrong, "Test", hashIsTrusted: true));
            Directory.Delete(checker.Folder, true);
        }
    }
}
