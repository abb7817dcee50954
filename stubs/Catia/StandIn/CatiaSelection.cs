// Stand-in for CATIA V5's Selection (INFITF.Selection) of a document.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The objects selected in a document.
    /// </summary>
    public class CatiaSelection : CatiaObject, INFITF.Selection
    {
        private readonly List<CatiaSelectedElement> _elements = new List<CatiaSelectedElement>();

        public CatiaSelection(CatiaDocument document)
        {
            Parent = document;
            Name = "Selection";
        }

        public int Count => _elements.Count;

        public void Add(INFITF.AnyObject element) => _elements.Add(new CatiaSelectedElement(this, element));

        public void Clear() => _elements.Clear();

        /// <summary>The element at a 1-based index.</summary>
        public INFITF.SelectedElement Item(int index) => _elements[index - 1];

        /// <summary>Deletes the selected objects from the model.</summary>
        public void Delete()
        {
            Document.Change();
            foreach (CatiaSelectedElement element in _elements)
            {
                var selected = element.Value as CatiaObject;
                (selected?.Parent as ICatiaCollection)?.Remove(selected);
            }
            _elements.Clear();
        }

        /// <summary>Keeps the selected features for <see cref="Paste"/>.</summary>
        public void Copy() => Document.Application.Clipboard = Selected.OfType<CatiaShape>().Select(s => s.Record()).ToList();

        /// <summary>Puts copies of the copied features at the end of the selected body, named as new features are.</summary>
        public void Paste()
        {
            var body = Selected.OfType<CatiaBody>().FirstOrDefault() ?? throw new InvalidOperationException("CATIA pastes features into a selected body.");
            Document.Change();
            foreach (string[] record in Document.Application.Clipboard)
            {
                CatiaShape copy = CatiaShape.FromRecord(record);
                copy.Name = body.Part.NextShapeName(copy.NameBase);
                body.ShapeSet.Add(copy);
            }
        }

        /// <summary>
        /// Replaces the selection by the topology of the selected objects that the query asks for
        /// (<c>Topology.Face,sel</c>: their faces; <c>Topology.CGMEdge,sel</c>: their edges).
        /// </summary>
        public void Search(ref string query)
        {
            string type = query.Split(',')[0].Trim();
            List<INFITF.AnyObject> found = _elements.SelectMany(e => (e.Value as CatiaObject)?.Topology(type) ?? Enumerable.Empty<INFITF.AnyObject>()).ToList();
            _elements.Clear();
            found.ForEach(Add);
        }

        public INFITF.VisPropertySet VisProperties => new CatiaVisPropertySet(this);

        internal IEnumerable<CatiaObject> Selected => _elements.Select(e => e.Value).OfType<CatiaObject>();
    }
}
