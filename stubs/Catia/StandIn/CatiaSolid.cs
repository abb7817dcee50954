// Stand-in for CATIA V5: the geometry a feature adds to the solid of its body.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// Faces, edges and points (mm), and the volume (mm³, negative for material taken away) and area (mm²) they
    /// bring.
    /// </summary>
    internal sealed class CatiaSolid
    {
        internal List<CatiaFace> Faces { get; } = new List<CatiaFace>();

        internal List<CatiaEdge> Edges { get; } = new List<CatiaEdge>();

        internal List<double[]> Points { get; } = new List<double[]>();

        internal double Volume { get; set; }

        internal double Area { get; set; }

        /// <summary>A copy of it moved: points by <paramref name="point"/>, directions by <paramref name="vector"/>.</summary>
        internal CatiaSolid Moved(Func<double[], double[]> point, Func<double[], double[]> vector)
        {
            var copy = new CatiaSolid { Volume = Volume, Area = Area };
            copy.Faces.AddRange(Faces.Select(f => f.Moved<CatiaFace>(point, vector)));
            copy.Edges.AddRange(Edges.Select(e => e.Moved<CatiaEdge>(point, vector)));
            copy.Points.AddRange(Points.Select(point));
            return copy;
        }

        /// <summary>The copies of it each move makes, as one piece.</summary>
        internal static CatiaSolid Copies(CatiaSolid original, IEnumerable<Tuple<Func<double[], double[]>, Func<double[], double[]>>> moves)
        {
            var copies = new CatiaSolid();
            foreach (var move in moves)
            {
                CatiaSolid copy = original.Moved(move.Item1, move.Item2);
                copies.Faces.AddRange(copy.Faces);
                copies.Edges.AddRange(copy.Edges);
                copies.Points.AddRange(copy.Points);
                copies.Volume += copy.Volume;
                copies.Area += copy.Area;
            }
            return copies;
        }
    }
}
