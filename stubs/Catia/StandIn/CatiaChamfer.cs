// Stand-in for CATIA V5's Chamfer (PARTITF.Chamfer).
using System;
using System.Collections.Generic;
using Kind = SPATypeLib.CatMeasurableName;

namespace Catia
{
    /// <summary>
    /// Bevels edges of its body: each edge gives way to a face (a plane along a straight edge, a cone around a
    /// circle) and its material is taken away. Its second length is given, or made from the first and the angle.
    /// </summary>
    public class CatiaChamfer : CatiaShape, PARTITF.Chamfer
    {
        public CatiaChamfer() : base("Chamfer")
        {
            Dimension("Length1");
            Dimension("Length2");
            Dimension("Angle", "Angle").Value = 45;
        }

        public CatiaChamfer(INFITF.Reference edge, PARTITF.CatChamferMode mode, double length1, double lengthOrAngle) : this()
        {
            AddName("Edges", edge);
            Settings["Mode"] = mode.ToString();
            Dimensions["Length1"].Value = length1;
            Dimensions[mode == PARTITF.CatChamferMode.catLengthAngleChamfer ? "Angle" : "Length2"].Value = lengthOrAngle;
        }

        public KnowledgewareTypeLib.Length Length1 => Dimensions["Length1"];

        public KnowledgewareTypeLib.Length Length2 => Dimensions["Length2"];

        public KnowledgewareTypeLib.Angle Angle => Dimensions["Angle"];

        public void AddElementToChamfer(INFITF.Reference edge) => AddName("Edges", edge);

        internal override void Build(CatiaBody body)
        {
            double first = Dimensions["Length1"].Value;
            double second = Mode("Mode", PARTITF.CatChamferMode.catLengthAngleChamfer) == PARTITF.CatChamferMode.catLengthAngleChamfer
                ? first * Math.Tan(Dimensions["Angle"].Value * Math.PI / 180) : Dimensions["Length2"].Value;
            double width = Math.Sqrt(first * first + second * second);
            // Face areas and the volume taken away (first × second / 2 per unit of edge length)
            // come from the lengths alone, as if the faces met at a right angle; CATIA measures
            // the real geometry.
            body.Add(this, Replace(body, Names("Edges"), (edge, outward) => edge.Kind == Kind.CatMeasurableLine
                ? new CatiaFace(Kind.CatMeasurablePlane, CatiaVector.Along(edge.Centre, outward, -Math.Min(first, second) / 2), outward)
                {
                    Area = width * edge.Length, Length = 2 * (width + edge.Length),
                }
                : new CatiaFace(Kind.CatMeasurableCone, edge.Centre, edge.Direction)
                {
                    Radius = edge.Radius, Angle = Math.Atan2(first, second), Extent = second, Area = width * edge.Length, Length = 2 * edge.Length,
                },
                edge => first * second / 2 * edge.Length));
        }

        /// <summary>
        /// The piece that replaces the named edges of the body: a face each (given the edge and the unit direction from the
        /// body's centre out to it, across the edge), and the volume each takes away. The edges leave the body.
        /// </summary>
        internal static CatiaSolid Replace(CatiaBody body, List<string> edges, Func<CatiaEdge, double[], CatiaFace> face, Func<CatiaEdge, double> removed)
        {
            var piece = new CatiaSolid();
            double[] centre = body.Centre;
            foreach (string name in edges)
            {
                CatiaEdge edge = body.Edge(name);
                double[] outward = CatiaVector.Unit(CatiaVector.Across(CatiaVector.Sub(edge.Centre, centre), edge.Direction));
                piece.Faces.Add(face(edge, outward));
                piece.Volume -= removed(edge);
                piece.Area += piece.Faces[piece.Faces.Count - 1].Area;
                body.Edges.Items.Remove(edge);
            }
            return piece;
        }
    }
}
