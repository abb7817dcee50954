// Stand-in for CATIA V5's Assemble and Intersect features: another body's solid joined to or intersected with a
// body's.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// An assemble adds a copy of the other body's solid; an intersect keeps the other body's faces and its points
    /// inside the box of this body's, and the smaller of the two volumes.
    /// </summary>
    public class CatiaBoolean : CatiaShape
    {
        public CatiaBoolean(string typeName) : base(typeName)
        {
        }

        public CatiaBoolean(string typeName, MECMOD.Body body) : this(typeName)
        {
            Settings["Body"] = body.Name;
        }

        internal override void Build(CatiaBody body)
        {
            var other = Part.Find(Setting("Body")) as CatiaBody ?? throw new InvalidOperationException($"'{Setting("Body")}' is not a body.");
            other.Build(Part.Pass);
            CatiaSolid piece = other.Copy();
            if (TypeName == "Intersect")
            {
                double[] min = Enumerable.Range(0, 3).Select(k => body.Points.Min(p => p[k])).ToArray();
                double[] max = Enumerable.Range(0, 3).Select(k => body.Points.Max(p => p[k])).ToArray();
                piece.Points.RemoveAll(p => Enumerable.Range(0, 3).Any(k => p[k] < min[k] - 1e-6 || p[k] > max[k] + 1e-6));
                piece.Volume = Math.Min(body.Volume, other.Volume) - body.Volume;
                // Area is zeroed rather than measured, whereas CATIA works out the real faces of
                // the common solid.
                piece.Area = 0;
            }
            body.Add(this, piece);
        }
    }
}
