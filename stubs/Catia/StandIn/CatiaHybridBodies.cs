// Stand-in for CATIA V5's HybridBodies collection of a part (MECMOD.HybridBodies): its geometrical sets.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The geometrical sets of a part. Records: <c>HybridBody, name</c>, then its elements' records (offset planes,
    /// points and lines).
    /// </summary>
    public class CatiaHybridBodies : CatiaCollection<CatiaHybridBody>, MECMOD.HybridBodies
    {
        public CatiaHybridBodies(CatiaPart part) : base(part)
        {
        }

        public MECMOD.HybridBody Item(ref object index) => Find(index);

        public MECMOD.HybridBody Add() => Add(new CatiaHybridBody(), "Geometrical Set");

        internal IEnumerable<string[]> Records() =>
            Items.SelectMany(set => new[] { new[] { "HybridBody", set.Name } }.Concat(set.ShapeSet.Records()));

        /// <summary>The sets the records hold, each with the elements whose records follow it.</summary>
        internal void Load(IEnumerable<string[]> records)
        {
            CatiaHybridBody set = null;
            foreach (string[] record in records)
            {
                if (record[0] == "HybridBody")
                {
                    set = Add(new CatiaHybridBody { Name = record[1] });
                }
                else if (record[0] == "PlaneOffset")
                {
                    set?.ShapeSet.Add(CatiaHybridShapePlaneOffset.Load(record));
                }
                else if (record[0] == "PointCoord")
                {
                    set?.ShapeSet.Add(new CatiaHybridShapePointCoord(ModelFile.ParseNumbers(record[2])) { Name = record[1] });
                }
                else if (record[0] == "LinePtDir")
                {
                    var point = (CatiaHybridShapePointCoord)set?.ShapeSet.Items.First(i => i.Name == record[2]);
                    set?.ShapeSet.Add(new CatiaHybridShapeLinePtDir(point, ModelFile.ParseNumbers(record[3]),
                        double.Parse(record[4], CultureInfo.InvariantCulture), double.Parse(record[5], CultureInfo.InvariantCulture)) { Name = record[1] });
                }
            }
        }
    }
}
