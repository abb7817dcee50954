// Stand-in for CATIA V5's application object (INFITF.Application): the documents, the active one, undo and redo.
using System;
using System.Collections.Generic;

namespace Catia
{
    /// <summary>
    /// The CATIA stand-in: what a CATIA macro knows as <c>CATIA</c>.
    /// </summary>
    public class CatiaApplication : CatiaObject, INFITF.Application
    {
        public CatiaApplication()
        {
            Name = "CNEXT";
            AllDocuments = new CatiaDocuments(this);
            SystemService = new CatiaSystemService(this);
        }

        internal CatiaDocuments AllDocuments { get; }

        public INFITF.Documents Documents => AllDocuments;

        /// <summary>The active document; null when none is open.</summary>
        public INFITF.Document ActiveDocument { get; internal set; }

        public bool DisplayFileAlerts { get; set; } = true;

        public bool RefreshDisplay { get; set; } = true;

        public bool Visible { get; set; }

        public INFITF.SystemService SystemService { get; }

        /// <summary>The records of the features copied last.</summary>
        internal List<string[]> Clipboard { get; set; } = new List<string[]>();

        /// <summary>Runs a CATIA command on the active document: <c>Undo</c> and <c>Redo</c>.</summary>
        public void StartCommand(ref string commandId)
        {
            var document = ActiveDocument as CatiaDocument;
            switch (commandId)
            {
                case "Undo":
                    document?.Undo();
                    break;
                case "Redo":
                    document?.Redo();
                    break;
                default:
                    throw new ArgumentException($"The CATIA stand-in has no command '{commandId}'.");
            }
        }
    }
}
