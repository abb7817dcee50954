// Stand-in for CATIA V5's Body (MECMOD.Body): the shapes (features) built in it, its sketches, and the solid its
// features give it: faces, edges and points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A body of a part. Its solid is rebuilt from the faces read with it and its active features, in order.
    /// </summary>
    public class CatiaBody : CatiaObject, MECMOD.Body
    {
        private int _built = -1;

        public CatiaBody()
        {
            ShapeSet = new CatiaShapes(this);
            SketchSet = new CatiaSketches(this);
            Faces = new CatiaCollection<CatiaFace>(this);
            Edges = new CatiaCollection<CatiaEdge>(this);
        }

        /// <summary>The faces it was read with (<c>Face</c> records), which no feature made.</summary>
        internal List<CatiaFace> BaseFaces { get; } = new List<CatiaFace>();

        internal CatiaCollection<CatiaFace> Faces { get; }

        internal CatiaCollection<CatiaEdge> Edges { get; }

        /// <summary>The points its features hold (mm): the corners and curve points of their sections as placed.</summary>
        internal List<double[]> Points { get; private set; } = new List<double[]>();

        internal double Volume { get; private set; }

        internal double Area { get; private set; }

        /// <summary>What each feature added, for patterns to copy.</summary>
        internal Dictionary<CatiaShape, CatiaSolid> Pieces { get; } = new Dictionary<CatiaShape, CatiaSolid>();

        internal CatiaShapes ShapeSet { get; }

        public MECMOD.Shapes Shapes => ShapeSet;

        internal CatiaSketches SketchSet { get; }

        public MECMOD.Sketches Sketches => SketchSet;

        internal CatiaPart Part => (CatiaPart)((CatiaObject)Parent).Parent;

        /// <summary>
        /// Rebuilds its solid, once in rebuild <paramref name="pass"/>; a feature that cannot be built adds nothing and
        /// keeps the reason.
        /// </summary>
        internal void Build(int pass)
        {
            if (_built == pass)
            {
                return;
            }
            _built = pass;
            Faces.Items.Clear();
            Edges.Items.Clear();
            Points = BaseFaces.Select(f => f.Centre).ToList();
            Pieces.Clear();
            Volume = Area = 0;
            BaseFaces.ForEach(f => Faces.Add(f));
            foreach (CatiaShape shape in ShapeSet.Items)
            {
                shape.Error = null;
                try
                {
                    if (!shape.Inactive)
                    {
                        shape.Build(this);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is KeyNotFoundException)
                {
                    shape.Error = ex.Message;
                }
            }
        }

        /// <summary>Adds what a feature made: its faces and edges (named <c>Face.n</c>, <c>Edge.n</c>, belonging to it), points, volume and area.</summary>
        internal void Add(CatiaShape shape, CatiaSolid piece)
        {
            piece.Faces.ForEach(f => Faces.Add(f, "Face").Parent = shape);
            piece.Edges.ForEach(e => Edges.Add(e, "Edge").Parent = shape);
            Points.AddRange(piece.Points);
            Volume += piece.Volume;
            Area += piece.Area;
            Pieces[shape] = piece;
        }

        /// <summary>Moves the whole solid (a rotation or symmetry of the body).</summary>
        internal void Move(Func<double[], double[]> point, Func<double[], double[]> vector)
        {
            Faces.Items.ForEach(f => f.Move(point, vector));
            Edges.Items.ForEach(e => e.Move(point, vector));
            Points = Points.Select(point).ToList();
        }

        /// <summary>A copy of the whole solid.</summary>
        internal CatiaSolid Copy()
        {
            var solid = new CatiaSolid { Volume = Volume, Area = Area };
            solid.Faces.AddRange(Faces.Items);
            solid.Edges.AddRange(Edges.Items);
            solid.Points.AddRange(Points);
            return solid.Moved(p => p, v => v);
        }

        internal CatiaFace Face(string name) =>
            Faces.Items.FirstOrDefault(f => f.Name == name) ?? throw new InvalidOperationException($"'{Name}' has no face '{name}'.");

        internal CatiaEdge Edge(string name) =>
            Edges.Items.FirstOrDefault(e => e.Name == name) ?? throw new InvalidOperationException($"'{Name}' has no edge '{name}'.");

        /// <summary>The centre of the box of its points.</summary>
        internal double[] Centre => Points.Count == 0 ? new double[3]
            : Enumerable.Range(0, 3).Select(k => (Points.Min(p => p[k]) + Points.Max(p => p[k])) / 2).ToArray();

        internal override IEnumerable<INFITF.AnyObject> Topology(string type) =>
            type == "Topology.Face" ? Faces.Items : type == "Topology.CGMEdge" ? Edges.Items.Cast<INFITF.AnyObject>() : Enumerable.Empty<INFITF.AnyObject>();

        /// <summary>Its solid: volume, area and the centre of its box; nothing to measure when it holds no points.</summary>
        internal override CatiaTopology Measured => Points.Count == 0 ? null
            : new CatiaTopology(SPATypeLib.CatMeasurableName.CatMeasurableVolume, Centre) { Name = Name, Volume = Volume, Area = Area };
    }
}
