// Stand-in for CATIA V5's Products collection (ProductStructureTypeLib.Products): the components of a product.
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
