// Stand-in for CATIA V5's part document (MECMOD.PartDocument).
using System.Collections.Generic;

namespace Catia
{
    /// <summary>
    /// A part document: its part, and the reference product through which assemblies use it.
    /// </summary>
    public class CatiaPartDocument : CatiaDocument, MECMOD.PartDocument
    {
        public CatiaPartDocument(CatiaApplication application, string partNumber) : base(application, partNumber)
        {
            Model = new CatiaPart(this, partNumber);
            Product = new CatiaProduct(this, partNumber);
        }

        internal override string Type => "Part";

        internal override string Extension => ".CATPart";

        internal CatiaPart Model { get; private set; }

        /// <summary>The part as a product, which components of an assembly refer to.</summary>
        internal CatiaProduct Product { get; }

        public MECMOD.Part Part => Model;

        internal override IEnumerable<string[]> Records() => Model.Records();

        internal override void Load(IList<string[]> records)
        {
            Model = new CatiaPart(this, Product.PartNumber);
            Model.Load(records);
            Product.PartNumber = Model.Name;
        }
    }
}
