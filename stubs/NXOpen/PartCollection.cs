// Stand-in for Siemens NX's NXOpen.PartCollection: the parts open in the session, and which one is displayed and
// which one is the work part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NXOpen.Assemblies;

namespace NXOpen
{
    public class PartCollection : IEnumerable<BasePart>
    {
        private readonly List<BasePart> _parts = new List<BasePart>();

        public Part Work { get; private set; }

        public Part Display { get; private set; }

        public BasePart[] ToArray()
        {
            return _parts.ToArray();
        }

        public void SetWork(BasePart part)
        {
            Work = (Part)part;
        }

        /// <summary>Displays the part; the status names the parts its components use that can't be loaded.</summary>
        public void SetDisplay(BasePart part, bool setWorkPart, bool fullyLoad, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            ReportUnloaded(part, loadStatus);
            Display = (Part)part;
            if (setWorkPart)
            {
                Work = Display;
            }
        }

        /// <summary>Creates a part to be saved at <paramref name="newFile"/> and displays it.</summary>
        public Part NewDisplay(string newFile, Part.Units units)
        {
            var part = new Part(newFile, units) { IsModified = true };
            _parts.Add(part);
            Display = part;
            return part;
        }

        /// <summary>Opens a part file (or takes the part already open from it), with its components, and displays it.</summary>
        public BasePart OpenDisplay(string file, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            BasePart part = Load(file, loadStatus) ?? throw new FileNotFoundException("File not found: '" + file + "'.", file);
            Display = (Part)part;
            return part;
        }

        /// <summary>Opens any part file NX reads (native or translated) and displays it, as <see cref="OpenDisplay"/>.</summary>
        public BasePart OpenBaseDisplay(string file, out PartLoadStatus loadStatus)
        {
            return OpenDisplay(file, out loadStatus);
        }

        public PartCloseResponses NewPartCloseResponses()
        {
            return new PartCloseResponses();
        }

        /// <summary>Opens a part file (or takes the part already open from it), with its components, without displaying it.</summary>
        public BasePart Open(string file, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            return Load(file, loadStatus) ?? throw new FileNotFoundException("File not found: '" + file + "'.", file);
        }

        /// <summary>The part open from the file, else the file read (or imported) as a new part; null (and named in
        /// the status) when there is no such file.</summary>
        internal BasePart Load(string file, PartLoadStatus status)
        {
            string fullPath = Path.GetFullPath(file);
            BasePart open = _parts.Find(p => SameFile(p.FullPath, fullPath));
            if (open != null)
            {
                return open;
            }
            if (!File.Exists(fullPath))
            {
                status.UnloadedParts.Add(file);
                return null;
            }
            var part = new Part(fullPath, Part.Units.Millimeters);
            _parts.Add(part);
            try
            {
                // A translated file (STEP, IGES, SAT) carries the model text after its format's lines: NX imports that.
                string text = File.ReadAllText(fullPath);
                int model = text.IndexOf("\n" + BasePart.Header + "\n", StringComparison.Ordinal);
                part.LoadModelText(model < 0 ? text : text.Substring(model + 1), status);
                part.IsModified = false;
            }
            catch
            {
                _parts.Remove(part);
                throw;
            }
            return part;
        }

        /// <summary>The part if it is still open, else the part open from the file; null when neither is.</summary>
        internal BasePart Loaded(BasePart part, string file)
        {
            return part != null && _parts.Contains(part) ? part : _parts.Find(p => SameFile(p.FullPath, file));
        }

        internal void Remove(BasePart part)
        {
            _parts.Remove(part);
            if (Work == part)
            {
                Work = null;
            }
            if (Display == part)
            {
                Display = null;
            }
        }

        private static bool SameFile(string path, string other)
        {
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase);
        }

        private static void ReportUnloaded(BasePart part, PartLoadStatus status)
        {
            foreach (Component entry in part.ComponentAssembly.Entries)
            {
                if (entry.Prototype == null)
                {
                    status.UnloadedParts.Add(entry.PrototypePath);
                }
                else
                {
                    ReportUnloaded(entry.Prototype, status);
                }
            }
        }

        public IEnumerator<BasePart> GetEnumerator()
        {
            return ((IEnumerable<BasePart>)_parts.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
