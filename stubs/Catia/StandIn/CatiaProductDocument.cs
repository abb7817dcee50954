// Stand-in for CATIA V5's product (assembly) document (ProductStructureTypeLib.ProductDocument).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// An assembly document. Records: <c>Product, part number</c>; per component
    /// <c>Component, instance name, file[, 12 position numbers]</c>; then the root product's parameters.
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
                yield return new[] { "Component", component.Name, file, string.Join(" ", component.Place.Components.Select(c => c.ToString("R", CultureInfo.InvariantCulture))) };
            }
            foreach (string[] record in Root.ParameterSet.Records())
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
                    component.Place.Components = record[3].Split(' ').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                }
            }
            Root.ParameterSet.Load(records);
        }
    }
}
