// Stand-in for a face of a CATIA V5 body (MECMOD.Face), as Selection.Search("Topology.Face,sel") finds it and the
// SPA workbench measures it.
using System;

namespace Catia
{
    /// <summary>
    /// A face of a body. The faces a feature makes belong to it (their parent); the faces of a body read from a file
    /// are kept as records: <c>Face, kind (Plane, Cylinder, Cone, Sphere), centre "x y z", direction "x y z"</c>.
    /// </summary>
    public class CatiaFace : CatiaTopology, MECMOD.Face
    {
        private const string KindPrefix = "CatMeasurable";

        public CatiaFace(SPATypeLib.CatMeasurableName kind, double[] centre, double[] direction) : base(kind, centre, direction)
        {
        }

        internal string[] Record()
        {
            return new[] { "Face", Kind.ToString().Substring(KindPrefix.Length), ModelFile.Numbers(Centre), ModelFile.Numbers(Direction) };
        }

        internal static CatiaFace FromRecord(string[] record)
        {
            var kind = (SPATypeLib.CatMeasurableName)Enum.Parse(typeof(SPATypeLib.CatMeasurableName), KindPrefix + record[1], true);
            return new CatiaFace(kind, ModelFile.ParseNumbers(record[2]), ModelFile.ParseNumbers(record[3]));
        }
    }
}
