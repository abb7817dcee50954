// Stand-in for CATIA V5's product (assembly) document (ProductStructureTypeLib.ProductDocument).
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// An assembly document. Records: <c>Product, part number</c>; per component
    /// <c>Component, instance name, file[, 12 position numbers, shape deactivated ("1"), colour "r g b opacity"]</c>;
    /// then the root product's parameters and constraints.
    /// Opening it loads the documents its components refer to.
    /// </summary>
    public class CatiaProductDocument : CatiaDocument, ProductStructureTypeLib.ProductDocument
    {
        public CatiaProductDocument(CatiaApplication application, string partNumber) : base(application, partNumber)
        {
            Root = new CatiaProduct(this, partNumber);
        }

        internal override string Type => "Product";

        internal override string Extension => ".CATProduct";

        internal CatiaProduct Root { get; private set; }

        public ProductStructureTypeLib.Product Product => Root;

        internal override IEnumerable<string[]> Records()
        {
            yield return new[] { "Product", Root.PartNumber };
            foreach (CatiaProduct component in Root.Children.Items)
            {
                string file = (component.ReferenceProduct.Parent as CatiaDocument)?.FullName ?? string.Empty;
                string colour = component.Color == null ? string.Empty : ModelFile.Numbers(component.Color.Concat(new[] { component.Opacity }).Select(c => (double)c));
                yield return new[] { "Component", component.Name, file, ModelFile.Numbers(component.Place.Components), component.ShapeDeactivated ? "1" : string.Empty, colour };
            }
            foreach (string[] record in Root.ParameterSet.Records().Concat(Root.ConstraintSet.Records()))
            {
                yield return record;
            }
        }

        internal override void Load(IList<string[]> records)
        {
            Root = new CatiaProduct(this, records.FirstOrDefault(r => r[0] == "Product")?[1] ?? Root.PartNumber);
            foreach (string[] record in records.Where(r => r[0] == "Component"))
            {
                CatiaDocument document = Application.AllDocuments.Load(record[2]);
                CatiaProduct component = Root.Children.AddComponent(document, record[1]);
                if (record.Length > 3)
                {
                    component.Place.Components = ModelFile.ParseNumbers(record[3]);
                }
                component.ShapeDeactivated = record.Length > 4 && record[4] == "1";
                if (record.Length > 5 && record[5].Length > 0)
                {
                    int[] colour = ModelFile.ParseNumbers(record[5]).Select(c => (int)c).ToArray();
                    component.Color = colour.Take(3).ToArray();
                    component.Opacity = colour[3];
                }
            }
            Root.ParameterSet.Load(records);
            Root.ConstraintSet.Load(records);
        }
    }
}
