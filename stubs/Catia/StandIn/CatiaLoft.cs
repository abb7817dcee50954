// Stand-in for CATIA V5's multi-section solid and removed multi-section solid (PARTITF.Loft).
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A solid through the profiles of its sections (sketches), added or, removed, taken away; its guides are kept.
    /// </summary>
    public class CatiaLoft : CatiaShape, PARTITF.Loft
    {
        public CatiaLoft(string typeName) : base(typeName)
        {
        }

        /// <summary>Where its sections and guides are given.</summary>
        public MECMOD.HybridShape HybridShape => new CatiaHybridShapeLoft(this);

        internal void AddSection(INFITF.Reference section) => AddName("Sections", section);

        internal void AddGuide(INFITF.Reference guide) => AddName("Guides", guide);

        internal override void Build(CatiaBody body)
        {
            var sections = Names("Sections").Select(n => CatiaProfile.Of(Part.Sketch(n), true)).ToList();
            if (sections.Count < 2)
            {
                throw new InvalidOperationException($"'{Name}' needs at least two sections.");
            }
            CatiaSolid piece = CatiaProfile.Loft(sections);
            if (TypeName == "RemovedLoft")
            {
                piece.Volume = -piece.Volume;
                piece.Points.Clear();
            }
            body.Add(this, piece);
        }
    }
}
