// Stand-in for CATIA V5's offset plane (HybridShapeTypeLib.HybridShapePlaneOffset).
using System.Globalization;

namespace Catia
{
    /// <summary>
    /// A plane offset from another. Record: <c>PlaneOffset, name, plane offset from, offset (mm), reversed ("1")</c>.
    /// </summary>
    public class CatiaHybridShapePlaneOffset : CatiaObject, HybridShapeTypeLib.HybridShapePlaneOffset
    {
        public CatiaHybridShapePlaneOffset(string plane, double offset, bool orientation)
        {
            Name = "Plane";
            Plane = plane;
            Offset = offset;
            Orientation = orientation;
        }

        internal string Plane { get; }

        internal double Offset { get; }

        internal bool Orientation { get; }

        internal string[] Record() =>
            new[] { "PlaneOffset", Name, Plane, Offset.ToString("R", CultureInfo.InvariantCulture), Orientation ? "1" : string.Empty };

        internal static CatiaHybridShapePlaneOffset Load(string[] record) =>
            new CatiaHybridShapePlaneOffset(record[2], double.Parse(record[3], CultureInfo.InvariantCulture), record[4] == "1") { Name = record[1] };
    }
}
