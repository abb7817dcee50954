// Stand-in for CATIA V5's Products collection (ProductStructureTypeLib.Products): the components of a product.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The components of a product.
    /// </summary>
    public class CatiaProducts : CatiaCollection<CatiaProduct>, ProductStructureTypeLib.Products
    {
        public CatiaProducts(CatiaProduct product) : base(product)
        {
        }

        public ProductStructureTypeLib.Product Item(ref object index) => Find(index);

        /// <summary>Adds an instance of each file's part or product, loading the files not open yet.</summary>
        public void AddComponentsFromFiles(Array files, ref string method)
        {
            var documents = files.Cast<object>().Select(f => Document.Application.AllDocuments.Load(Convert.ToString(f))).ToList();
            Document.Change();
            documents.ForEach(d => AddComponent(d));
        }

        /// <summary>
        /// A new instance of the part or product <paramref name="document"/> holds, named
        /// <paramref name="name"/> or, by default, <c>part number.n</c>.
        /// </summary>
        internal CatiaProduct AddComponent(CatiaDocument document, string name = null)
        {
            CatiaProduct reference = document is CatiaPartDocument part ? part.Product : ((CatiaProductDocument)document).Root;
            var component = new CatiaProduct(this, reference.PartNumber, reference);
            if (name == null)
            {
                return Add(component, reference.PartNumber);
            }
            component.Name = name;
            return Add(component);
        }
    }
}
