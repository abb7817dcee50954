// Stand-in for CATIA V5's Mirror (PARTITF.Mirror), Symmetry and Rotate features: the solid of a body mirrored,
// reflected or turned.
using System;

namespace Catia
{
    /// <summary>
    /// A mirror adds a copy of its body's solid reflected across its plane; a symmetry reflects the solid itself; a
    /// rotation turns it about its axis by its angle (degrees).
    /// </summary>
    public class CatiaTransformation : CatiaShape, PARTITF.Mirror
    {
        public CatiaTransformation(string typeName) : base(typeName)
        {
            Dimension("Angle", "Angle");
        }

        public CatiaTransformation(string typeName, INFITF.Reference element, double angle = 0) : this(typeName)
        {
            Settings["Element"] = CatiaPart.NameOf(element);
            Dimensions["Angle"].Value = angle;
        }

        internal override void Build(CatiaBody body)
        {
            if (TypeName == "Rotate")
            {
                double[][] axis = Part.Axis(Setting("Element"));
                double angle = Dimensions["Angle"].Value * Math.PI / 180;
                body.Move(p => CatiaVector.Turn(p, axis[0], axis[1], angle), v => CatiaVector.Turn(v, axis[1], angle));
                body.Add(this, new CatiaSolid());
                return;
            }
            double[][] plane = Part.Plane(Setting("Element"));
            Func<double[], double[]> point = p => CatiaVector.Mirror(p, plane[0], plane[1]), vector = v => CatiaVector.Mirror(v, plane[1]);
            if (TypeName == "Mirror")
            {
                body.Add(this, body.Copy().Moved(point, vector));
            }
            else
            {
                body.Move(point, vector);
                body.Add(this, new CatiaSolid());
            }
        }
    }
}
