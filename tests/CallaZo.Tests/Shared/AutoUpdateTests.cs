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
            public string Folder = Path.Combine(Path.GetTempPath(), "callazo-update-" + Guid.NewGuid().ToString("N"));
            public string Current = "1.0.8";
            protected override string ManifestUrl => new Uri(Path.Combine(Folder, "latest-version.json")).AbsoluteUri;
            protected override string FallbackMsiUrl => new Uri(Path.Combine(Folder, "fallback.msi")).AbsoluteUri;
            protected override string StateDirectory => Path.Combine(Folder, "state");
            protected override string GetCurrentVersion() => Current;
            protected override string GetMsiFileName(string version) => "CallaZo_" + version + ".msi";

            public void Publish(string version, string sha256)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "fallback.msi"), "msi " + version);
                File.WriteAllText(Path.Combine(Folder, "latest-version.json"), "{\"version\":\"" + version + "\",\"sha256\":\"" + sha256 + "\"}");
            }
        }

        [Fact]
        public void Versions_compare_numerically_and_a_wrong_hash_is_refused()
        {
            var checker = new FolderChecker();
            string sha;
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                sha = BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes("msi 1.0.10"))).Replace("-", "");
            }
            string wrong = new string('0', 64);

            checker.Publish("1.0.10", wrong);
            UpdateInfo newer = checker.CheckAsync().Result;
            Assert.True(newer.IsAvailable && !newer.IsQaBuild);
            Assert.Null(checker.DownloadMsiAsync(newer).Result);

            checker.Publish("1.0.10", sha);
            string msi = checker.DownloadMsiAsync(checker.CheckAsync().Result).Result;
            Assert.True(File.Exists(msi));
            Assert.False(checker.TryScheduleVerifiedInstall(msi, wrong, "Test", hashIsTrusted: true));

            checker.Current = "1.0.10";
            UpdateInfo same = checker.CheckAsync().Result;
            Assert.False(same.IsAvailable || same.IsQaBuild);
            checker.Current = "1.1.0";
            Assert.True(checker.CheckAsync().Result.IsQaBuild);

            Directory.Delete(checker.Folder, true);
            Assert.False(checker.CheckAsync().Result.IsAvailable);
        }
    }
}
