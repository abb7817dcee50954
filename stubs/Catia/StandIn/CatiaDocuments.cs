// Stand-in for CATIA V5's Documents collection (INFITF.Documents): new documents, and documents opened from files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The open documents. A new or opened document becomes the active one.
    /// </summary>
    public class CatiaDocuments : CatiaCollection<CatiaDocument>, INFITF.Documents
    {
        /// <summary>The document types <c>Add</c> and <c>Open</c> know, by the name <c>Add</c> takes; each is
        /// created from the application and its part number.</summary>
        internal static readonly Dictionary<string, Func<CatiaApplication, string, CatiaDocument>> Types =
            new Dictionary<string, Func<CatiaApplication, string, CatiaDocument>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Part"] = (application, partNumber) => new CatiaPartDocument(application, partNumber),
                ["Product"] = (application, partNumber) => new CatiaProductDocument(application, partNumber),
                ["Drawing"] = (application, partNumber) => new CatiaDrawingDocument(application, partNumber),
            };

        private readonly Dictionary<string, int> _created = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public CatiaDocuments(CatiaApplication application) : base(application)
        {
        }

        internal CatiaApplication Application => (CatiaApplication)Parent;

        public INFITF.Document Item(ref object index) => Find(index);

        /// <summary>A new document of the type (<c>Part</c>, <c>Product</c>), named <c>Part1</c>, <c>Part2</c>... </summary>
        public INFITF.Document Add(ref string documentType)
        {
            string asked = documentType;
            // Only Part, Product and Drawing are accepted here; CATIA's Add knows more document
            // types.
            string type = Types.Keys.FirstOrDefault(k => string.Equals(k, asked, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"CATIA has no document type '{asked}'.");
            CatiaDocument document;
            do
            {
                _created[type] = _created.TryGetValue(type, out int count) ? count + 1 : 1;
                document = Types[type](Application, type + _created[type]);
            }
            while (Items.Any(d => string.Equals(d.Name, document.Name, StringComparison.OrdinalIgnoreCase)));
            Add(document).Activate();
            return document;
        }

        public INFITF.Document Add(string documentType) => Add(ref documentType);

        /// <summary>A new document with the content of the file <paramref name="fileName"/>, named as <c>Add</c> names it.</summary>
        public INFITF.Document NewFrom(string fileName)
        {
            CatiaDocument template = ModelFile.Read(Application, Path.GetFullPath(fileName));
            string type = template.Type;
            var document = (CatiaDocument)Add(ref type);
            document.Load(template.Records().ToList());
            return document;
        }

        /// <summary>Opens a file saved or exported by CATIA and activates it; a file already open is activated.</summary>
        public INFITF.Document Open(ref string fileName)
        {
            CatiaDocument document = Load(fileName);
            document.Activate();
            return document;
        }

        /// <summary>The document open from <paramref name="fileName"/> (or, unsaved, by that name), else the one read from it now.</summary>
        internal CatiaDocument Load(string fileName)
        {
            string path = Path.GetFullPath(fileName);
            CatiaDocument open = Items.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase) || d.FullName == fileName);
            if (open != null)
            {
                return open;
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"CATIA cannot open '{fileName}': no such file.", fileName);
            }
            return Add(ModelFile.Read(Application, path));
        }
    }
}
