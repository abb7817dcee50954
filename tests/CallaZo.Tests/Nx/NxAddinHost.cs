using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CallaZo.Shared.Comms.Server;
using CallaZo.Tests.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaZo.Tests.Nx
{
    /// <summary>
    /// NX with the add-in loaded as NX loads it (`NxHost.exe CallaZo.NX.Addin.dll`), and the Brarevel stand-in started
    /// beside it unless asked not to: both run under a home folder of their own with no XDG_* settings. Parts go to
    /// <see cref="Parts"/>, outside that home (which the download monitor watches). NX gets the
    /// environment given, and may share the home of an earlier one. When <c>downloads</c> is given,
    /// <see cref="Downloads"/> (a folder of the test's own) is named in local.properties as `downloadPaths` and handed
    /// to it before NX starts. The properties go to `callazo/local.properties` unless another folder is given.
    /// </summary>
    public sealed class NxAddinHost : IDisposable
    {
        /// <summary>
        /// A root of its own per host, so hosts never share parts, downloads or a home unless one
        /// is passed in.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CallaZoNxAddinTests", Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _nxOutput = new StringBuilder();
        private readonly StringBuilder _brarevelOutput = new StringBuilder();
        private readonly Process _nx;
        private readonly Process _brarevel;

        public NxAddinHost(bool brarevel = true, string properties = null, string display = null, IDictionary<string, string> environment = null,
            string home = null, Action<string> downloads = null, string propertiesFolder = "callazo")
        {
            Home = home ?? Path.Combine(_root, "home");
            Parts = Path.Combine(_root, "parts");
            Downloads = Path.Combine(_root, "downloads");
            Directory.CreateDirectory(Parts);
            // The properties folder exists even when no properties are written.
            Directory.CreateDirectory(Path.Combine(Home, ".config", propertiesFolder));
            if (downloads != null)
            {
                Directory.CreateDirectory(Downloads);
                downloads(Downloads);
                // properties may be null here; concatenating to null gives just the downloadPaths
                // line.
                properties += "downloadPaths=" + Downloads + "\n";
            }
            if (properties != null)
            {
                // Written before either process starts, so both read it at start-up.
                File.WriteAllText(ConfigFile(propertiesFolder), properties);
            }
            if (brarevel)
            {
                string app = Path.GetFullPath(Processes.Built("../../../../stubs/Brarevel/bin/Debug/Brarevel"));
                _brarevel = Start(new ProcessStartInfo(app), _brarevelOutput, null);
                // NX is started only after Brarevel listens.
                Wait(_brarevelOutput, "listening");
            }
            ProcessStartInfo nx = Processes.Mono("NxHost.exe", "CallaZo.NX.Addin.dll");
            nx.EnvironmentVariables["CALLAZO_UPDATE_URL"] = "http://localhost:4299/"; // the update check stays on this machine
            // Applied after the update URL, so a caller's setting can replace it.
            foreach (KeyValuePair<string, string> setting in environment ?? new Dictionary<string, string>())
            {
                nx.EnvironmentVariables[setting.Key] = setting.Value;
            }
            _nx = Start(nx, _nxOutput, display);
            // The constructor returns only once the add-in reports it initialized, or fails after
            // 30 s.
            NxSaw("add-in initialized");
        }

        public string Home { get; }

        public string Parts { get; }

        public string Downloads { get; }

        public Process Nx => _nx;

        public string ConfigFile(string folder) => Path.Combine(Home, ".config", folder, "local.properties");

        public string LogFile => Path.Combine(Home, ".local", "share", "CallaZo", "Logs", "NX.log");

        /// <summary>Waits until NX's output shows the text, and returns that output.</summary>
        public string NxSaw(string text) => Wait(_nxOutput, text, () => string.Join("\n", Log.Split('\n').Reverse().Take(60).Reverse()));

        /// <summary>Waits until the add-in's log shows the text.</summary>
        public void Logged(string text) => Poll(() => Log.Contains(text), () => "'" + text + "' in the log");

        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty;

        /// <summary>Waits until Brarevel saw the text.</summary>
        public string BrarevelSaw(string text) => Wait(_brarevelOutput, text);

        /// <summary>Waits for Brarevel to receive <paramref name="count"/> POSTs on the route and returns their JSON bodies.</summary>
        public JObject[] Received(string route, int count = 1)
        {
            string post = "POST /" + route + " ";
            string output = null;
            JObject[] bodies = null;
            Poll(() =>
            {
                try
                {
                    // Each piece after the first begins with one request's body; only that first
                    // JSON object is read, so output following it is ignored.
                    bodies = (output = BrarevelOutput).Split(new[] { post }, StringSplitOptions.None).Skip(1)
                        .Select(body => JObject.Load(new JsonTextReader(new StringReader(body)))).ToArray();
                }
                catch (JsonReaderException)
                {
                    return false; // a body still arriving line by line
                }
                // May return more bodies than asked for; callers index into them.
                return bodies.Length >= count;
            }, () => count + " x '" + post + "' in:\n" + output);
            return bodies;
        }

        public string BrarevelOutput
        {
            // Output is appended on other threads, so it is read under the same lock.
            get { lock (_brarevelOutput) return _brarevelOutput.ToString(); }
        }

        /// <summary>Selects the object in NX as a user clicking it (no name: clears the selection).</summary>
        public void Select(string name = "")
        {
            // NX prints one "[NX] " line per answer, so a higher count means this select was
            // handled.
            int before = Count("[NX] ");
            // Trim makes the no-name form a bare "select", which clears the selection.
            _nx.StandardInput.WriteLine(("select " + name).Trim());
            Poll(() => Count("[NX] ") > before, () => "NX to answer 'select " + name + "'");
        }

        /// <summary>Sends the ribbon command as the ribbon does.</summary>
        public void Command(string name)
        {
            // 202 only means accepted; callers wait on NX's output or Brarevel for the effect.
            Assert.Equal(202, Http.Post(MCPCommandServer.Prefix + "ribbon-command", name, "text/plain").Status);
        }

        public void Dispose()
        {
            // A host whose NX was already killed (the About test) can throw here; those errors are
            // ignored.
            try
            {
                // Closing standard input makes NxHost exit; after 15 s it is killed.
                _nx.StandardInput.Close();
                if (!_nx.WaitForExit(15000))
                {
                    _nx.Kill();
                }
                // The wait with no timeout also waits for the redirected output to be read to its
                // end.
                _nx.WaitForExit();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
            }
            if (_brarevel != null && !_brarevel.HasExited)
            {
                _brarevel.Kill();
                _brarevel.WaitForExit();
            }
            // Best effort: a file still held open must not fail the test.
            try { Directory.Delete(_root, true); } catch { }
        }

        private Process Start(ProcessStartInfo info, StringBuilder output, string display)
        {
            info.UseShellExecute = false;
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            // Config and the log live under this HOME, which is where ConfigFile and LogFile look.
            info.EnvironmentVariables["HOME"] = Home;
            // Copied to a list first; the dictionary can't be changed while it is enumerated.
            foreach (string name in info.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("XDG_")).ToList())
            {
                info.EnvironmentVariables.Remove(name);
            }
            // With no display given, no window can open.
            info.EnvironmentVariables.Remove("DISPLAY");
            if (display != null)
            {
                info.EnvironmentVariables["DISPLAY"] = display;
            }
            var process = new Process { StartInfo = info };
            DataReceivedEventHandler append = (sender, e) =>
            {
                // Output and error events arrive on separate threads into one builder; e.Data is
                // null at end of stream, which appends an empty line.
                lock (output) output.AppendLine(e.Data);
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private int Count(string text)
        {
            lock (_nxOutput)
            {
                string output = _nxOutput.ToString();
                // Occurrences from the length removed: two "[NX] " (5 chars) remove 10, so 10 / 5
                // = 2.
                return (output.Length - output.Replace(text, string.Empty).Length) / text.Length;
            }
        }

        private static string Wait(StringBuilder output, string text, Func<string> log = null)
        {
            string seen = null;
            Poll(() =>
            {
                lock (output) seen = output.ToString();
                return seen.Contains(text);
            }, () => "'" + text + "' in:\n" + seen + (log == null ? string.Empty : "\nThe add-in's log ends:\n" + log()));
            return seen;
        }

        /// <summary>Waits up to 30 s for the condition.</summary>
        public static void Poll(Func<bool> done, Func<string> what)
        {
            // 300 x 100 ms = 30 s; the check after the loop lets a condition met at the last
            // moment pass.
            for (int i = 0; i < 300; i++)
            {
                if (done())
                {
                    return;
                }
                Thread.Sleep(100);
            }
            Assert.True(done(), "Timed out waiting for " + what());
        }
    }
}
