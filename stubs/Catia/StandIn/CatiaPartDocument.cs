// Stand-in for CATIA V5's part document (MECMOD.PartDocument).
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A part document: its part, and the reference product through which assemblies use it. Records: the
    /// part's, then the faces its main body was read with.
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

        internal override IEnumerable<string[]> Records() => Model.Records().Concat(Model.BodySet.Items[0].BaseFaces.Select(f => f.Record()));

        internal override void Load(IList<string[]> records)
        {
            Model = new CatiaPart(this, Product.PartNumber);
            Model.Load(records);
            foreach (string[] face in records.Where(r => r[0] == "Face"))
            {
                CatiaFace read = CatiaFace.FromRecord(face);
                read.Name = "Face." + (Model.BodySet.Items[0].BaseFaces.Count + 1);
                Model.BodySet.Items[0].BaseFaces.Add(read);
            }
            Model.Rebuild();
            Product.PartNumber = Model.Name;
        }
    }
}
