/*
 * Runs the add-in in a separate NX process through NxAddinHost. Its environment points the update
 * URL at a local UpdateServer.exe and puts the msiexec stub folder ahead of the inherited PATH.
 * Each test writes a manifest and MSI into the feed folder before starting NX. Checks then read
 * the host's log and NxSaw output, the state folder under the host's home, and the msiexec record.
 * xUnit builds a new instance for every test, so each test gets its own feed, server and
 * environment dictionary. Dispose stops the server afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CallaZo.Tests.Support;
using Newtonsoft.Json;
using Xunit;
using static CallaZo.Tests.Nx.NxFixture;

namespace CallaZo.Tests.Nx
{
    /// <summary>
    /// The add-in's update check as NX runs it (the add-in is version 1.0.8): at start it reads the folder that the
    /// update server stand-in serves; on unload it schedules the downloaded MSI's install, which the msiexec stand-in
    /// records (in the home folder) once NX has exited.
    /// </summary>
    public sealed class NxUpdateTests : IDisposable
    {
        /// <summary>
        /// Every announcement starts with this prefix. Tests append the message text, or look for
        /// the prefix alone to confirm that nothing was announced.
        /// </summary>
        private const string Announcement = "[NX Information] CallaZo - Update Available";
        private readonly string _feed = Path.Combine(Path.GetTempPath(), "CallaZoNxUpdateTests", Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        /// <summary>
        /// Port 4200 is the server started in the constructor. PATH is joined with ':' so the stub
        /// is found before any other msiexec.
        /// </summary>
        private readonly Dictionary<string, string> _environment = new Dictionary<string, string>
        {
            ["CALLAZO_UPDATE_URL"] = "http://localhost:4200/",
            ["PATH"] = Path.GetFullPath(Processes.Built("../../../../stubs/Msiexec")) + ":" + Environment.GetEnvironmentVariable("PATH")
        };

        public NxUpdateTests()
        {
            Directory.CreateDirectory(_feed);
            // The feed path is quoted so that it reaches the server as one argument.
            _server = Process.Start(Processes.Mono("UpdateServer.exe", "\"" + _feed + "\""));
            // Blocks until the server prints its first line, so no add-in reads the manifest
            // before it is served.
            Assert.Contains("serving", _server.StandardOutput.ReadLine());
        }

        [Fact]
        public void A_newer_version_is_announced_once_and_installed_once_NX_has_exited()
        {
            Publish("1.0.9");
            using (var nx = new NxAddinHost(brarevel: false, environment: _environment))
            {
                nx.NxSaw(Announcement + ": A new version of CallaZo Copilot for NX (1.0.9) is available.");
                // The downloaded MSI keeps its published file name inside the add-in's state
                // folder.
                string msi = Path.Combine(StateDirectory(nx), "CallaZo_NXAddin_1.0.9.msi");
                // The contents are exactly what Publish wrote, so the download was complete.
                Assert.Equal("msi 1.0.9", File.ReadAllText(msi));
                Close(nx);
                string record = Path.Combine(nx.Home, "msiexec.log");
                // The install runs only after NX exits, so the record is polled for until it shows
                // " /i <msi> /passive".
                NxAddinHost.Poll(() => File.Exists(record) && File.ReadAllText(record).Contains(" /i " + msi + " /passive"), () => "msiexec to install " + msi);

                // Reusing the same home keeps the state from the first run, so 1.0.9 is recognised
                // as already announced.
                using (var again = new NxAddinHost(brarevel: false, environment: _environment, home: nx.Home))
                {
                    again.Logged("user already notified of 1.0.9");
                    Assert.DoesNotContain(Announcement, again.NxSaw(""));
                }
            }
        }

        [Fact]
        public void The_same_version_is_up_to_date_and_an_older_one_a_QA_build_and_neither_is_downloaded()
        {
            // 1.0.8 equals the add-in's version and 1.0.7 is older, so each is logged differently.
            // Neither leads to a download.
            foreach (var (version, logged) in new[] { ("1.0.8", "addin is up to date"), ("1.0.7", "QA/pre-release build detected (public=1.0.7)") })
            {
                Publish(version);
                using (var nx = new NxAddinHost(brarevel: false, environment: _environment))
                {
                    nx.Logged(logged);
                    Assert.DoesNotContain("scheduling", Close(nx));
                    // With nothing downloaded, the state folder is never created.
                    Assert.False(Directory.Exists(StateDirectory(nx)));
                }
            }
        }

        [Fact]
        public void An_MSI_that_does_not_match_its_SHA_256_is_not_installed()
        {
            // The published SHA-256 is passed in explicitly and differs from the hash of the
            // file's bytes.
            Publish("1.0.9", new string('0', 64));
            using (var nx = new NxAddinHost(brarevel: false, environment: _environment))
            {
                nx.Logged("MSI download failed - skipping notification");
                Assert.DoesNotContain("scheduling", Close(nx));
                Assert.DoesNotContain(Announcement, nx.NxSaw(""));
                // The state folder exists, but the rejected download has left no files in it.
                Assert.Empty(Directory.GetFiles(StateDirectory(nx)));
            }
        }

        [Fact]
        public void An_unreachable_update_server_is_logged_and_NX_goes_on()
        {
            // No server is started on 4299 here, so the manifest can't be read. This changes only
            // this test's dictionary.
            _environment["CALLAZO_UPDATE_URL"] = "http://localhost:4299/";
            using (var nx = new NxAddinHost(brarevel: false, environment: _environment))
            {
                nx.Logged("could not read the update manifest http://localhost:4299/latest-version.json");
                nx.Logged("addin is up to date");
                // The add-in still serves operations after the failed check.
                Assert.Equal("New part 'brarevel_part1' created and made the work part.", (string)Post("api_document_new_part").Reply["message"]);
                Close(nx);
            }
        }

        public void Dispose()
        {
            // Killing the server before deleting the feed frees the folder the server is serving.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_feed, true);
        }

        /// <summary>Publishes the version's MSI ("msi &lt;version&gt;") with its SHA-256, or the one given.</summary>
        private void Publish(string version, string sha256 = null)
        {
            // msiUrl is just the file name, relative to the feed the server serves.
            string msi = "CallaZo_NXAddin_" + version + ".msi";
            File.WriteAllText(Path.Combine(_feed, msi), "msi " + version);
            using (SHA256 hash = SHA256.Create())
            {
                // The hash is computed over the same UTF-8 bytes written above, since WriteAllText
                // uses UTF-8 without a BOM. It is then formatted as upper-case hex with the dashes
                // removed.
                sha256 = sha256 ?? BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("msi " + version))).Replace("-", "");
            }
            File.WriteAllText(Path.Combine(_feed, "latest-version.json"), JsonConvert.SerializeObject(new { version, sha256, msiUrl = msi }));
        }

        /// <summary>
        /// Follows the XDG-style .local/share layout under the host's home.
        /// </summary>
        private static string StateDirectory(NxAddinHost nx) => Path.Combine(nx.Home, ".local", "share", "CallaZo", "NxAddin");

        /// <summary>Closes NX as the user does and returns the add-in's log once NX has exited.</summary>
        private static string Close(NxAddinHost nx)
        {
            // Closing standard input ends NX the way a user's exit would, which triggers the
            // add-in's unload.
            nx.Nx.StandardInput.Close();
            Assert.True(nx.Nx.WaitForExit(15000));
            // Waits up to 15 seconds and requires a clean exit before reading the log.
            Assert.Equal(0, nx.Nx.ExitCode);
            return File.ReadAllText(nx.LogFile);
        }
    }
}
