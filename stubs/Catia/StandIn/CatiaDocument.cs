// Stand-in for CATIA V5's Document (INFITF.Document): saving, exporting, closing, undo and redo of its model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A document of the stand-in. Its model is kept as records (see <see cref="ModelFile"/>), which saving
    /// writes, opening reads and undo steps keep.
    /// </summary>
    public abstract class CatiaDocument : CatiaObject, INFITF.Document
    {
        /// <summary>The <c>ExportData</c> format tokens the stand-in writes.</summary>
        private static readonly string[] ExportFormats = { "stp", "igs", "stl", "sat" };

        /// <summary>Workbenches <c>GetWorkbench</c> knows, by name, each made for a document.</summary>
        internal static readonly Dictionary<string, Func<CatiaDocument, INFITF.Workbench>> Workbenches =
            new Dictionary<string, Func<CatiaDocument, INFITF.Workbench>>(StringComparer.OrdinalIgnoreCase)
            {
                ["SPAWorkbench"] = document => new CatiaSPAWorkbench(document),
            };

        private readonly Stack<List<string[]>> _undo = new Stack<List<string[]>>();
        private readonly Stack<List<string[]>> _redo = new Stack<List<string[]>>();

        /// <summary>Full path of the file it was saved to or opened from; null until then.</summary>
        private string _path;

        protected CatiaDocument(CatiaApplication application, string partNumber)
        {
            Application = application;
            Name = partNumber + Extension;
            Selection = new CatiaSelection(this);
        }

        internal CatiaApplication Application { get; }

        /// <summary>The type name <c>Documents.Add</c> takes (<c>Part</c>) and the native extension.</summary>
        internal abstract string Type { get; }

        internal abstract string Extension { get; }

        /// <summary>Full path of the file it was saved to or opened from; until then its name, as CATIA gives it.</summary>
        public string FullName => _path ?? Name;

        public bool Saved { get; private set; } = true;

        public INFITF.Selection Selection { get; }

        /// <summary>The model as records.</summary>
        internal abstract IEnumerable<string[]> Records();

        /// <summary>Replaces the model by the one <paramref name="records"/> hold.</summary>
        internal abstract void Load(IList<string[]> records);

        public void Activate() => Application.ActiveDocument = this;

        public void Close()
        {
            Application.AllDocuments.Remove(this);
            if (Application.ActiveDocument == this)
            {
                Application.ActiveDocument = Application.AllDocuments.Items.LastOrDefault();
            }
        }

        public void Save()
        {
            if (_path == null)
            {
                throw new InvalidOperationException($"'{Name}' has never been saved; use SaveAs.");
            }
            ModelFile.Write(FullName, this, null);
            Saved = true;
        }

        public void SaveAs(ref string fileName)
        {
            string path = Path.GetFullPath(fileName);
            ModelFile.Write(path, this, null);
            Opened(path);
        }

        public void ExportData(ref string fileName, ref string format)
        {
            if (!ExportFormats.Contains(format))
            {
                throw new ArgumentException($"CATIA cannot export to format '{format}'.");
            }
            ModelFile.Write(Path.GetFullPath(fileName), this, format);
        }

        public INFITF.Workbench GetWorkbench(ref string workbenchName)
        {
            if (!Workbenches.TryGetValue(workbenchName ?? string.Empty, out var create))
            {
                throw new ArgumentException($"CATIA has no workbench '{workbenchName}'.");
            }
            return create(this);
        }

        /// <summary>Marks the document as read from or saved to <paramref name="path"/>.</summary>
        internal void Opened(string path)
        {
            _path = path;
            Name = Path.GetFileName(path);
            Saved = true;
        }

        /// <summary>Called before each change of the model: keeps an undo step, drops the redo steps.</summary>
        internal void Change()
        {
            _undo.Push(Records().ToList());
            _redo.Clear();
            Saved = false;
        }

        internal void Undo() => Step(_undo, _redo);

        internal void Redo() => Step(_redo, _undo);

        private void Step(Stack<List<string[]>> from, Stack<List<string[]>> to)
        {
            if (from.Count == 0)
            {
                return;
            }
            to.Push(Records().ToList());
            Load(from.Pop());
            Saved = false;
        }
    }
}
