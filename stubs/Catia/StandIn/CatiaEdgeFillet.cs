// Stand-in for CATIA V5's constant-radius edge fillet (PARTITF.ConstRadEdgeFillet).
using System;
using Kind = SPATypeLib.CatMeasurableName;

namespace Catia
{
    /// <summary>
    /// Rounds edges of its body: each edge gives way to a face (a cylinder along a straight edge, another surface
    /// around a curved one) and its material is taken away.
    /// </summary>
    public class CatiaEdgeFillet : CatiaShape, PARTITF.ConstRadEdgeFillet
    {
        public CatiaEdgeFillet() : base("ConstRadEdgeFillet", "EdgeFillet")
        {
            Dimension("Radius");
        }

        public CatiaEdgeFillet(INFITF.Reference edge, double radius) : this()
        {
            AddName("Edges", edge);
            Dimensions["Radius"].Value = radius;
        }

        public KnowledgewareTypeLib.Length Radius => Dimensions["Radius"];

        public void AddObjectToFillet(INFITF.Reference edge) => AddName("Edges", edge);

        internal override void Build(CatiaBody body)
        {
            double r = Dimensions["Radius"].Value;
            // These formulas assume a right-angled edge at any face angle; CATIA fillets the
            // actual geometry.
            body.Add(this, CatiaChamfer.Replace(body, Names("Edges"), (edge, outward) => edge.Kind == Kind.CatMeasurableLine
                ? new CatiaFace(Kind.CatMeasurableCylinder, CatiaVector.Along(edge.Centre, outward, -r * (Math.Sqrt(2) - 1)), edge.Direction)
                {
                    Radius = r, Extent = edge.Length, Area = Math.PI / 2 * r * edge.Length, Length = 2 * edge.Length + Math.PI * r,
                }
                : new CatiaFace(Kind.CatMeasurableSurface, edge.Centre, edge.Direction) { Radius = r, Area = Math.PI / 2 * r * edge.Length, Length = 2 * edge.Length },
                edge => (1 - Math.PI / 4) * r * r * edge.Length));
        }
    }
}
