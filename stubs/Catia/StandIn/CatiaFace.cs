// Stand-in for a face of a CATIA V5 body, as Selection.Search("Topology.Face,sel") finds it and the SPA
// workbench measures it.
using System;

namespace Catia
{
    /// <summary>
    /// A face of a body: its kind, its centre (mm) and its direction (a plane's normal, a cylinder's or cone's
    /// axis). Record: <c>Face, kind (Plane, Cylinder, Cone, Sphere), centre "x y z", direction "x y z"</c>.
    /// </summary>
    public class CatiaFace : CatiaObject
    {
        private const string KindPrefix = "CatMeasurable";

        public CatiaFace(SPATypeLib.CatMeasurableName kind, double[] centre, double[] direction)
        {
            Kind = kind;
            Centre = centre;
            Direction = direction;
        }

        internal SPATypeLib.CatMeasurableName Kind { get; }

        internal double[] Centre { get; }

        internal double[] Direction { get; }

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
