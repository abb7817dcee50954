// Stand-in for CATIA V5's Part (MECMOD.Part): its parameters, bodies, sketches, features and geometrical sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The part of a part document. Records: <c>Part, name</c>, then its parameters', its geometrical sets', one
    /// <c>Body, name</c> per body, its sketches' and its features'. Updating it rebuilds the solids of its bodies.
    /// </summary>
    public class CatiaPart : CatiaObject, MECMOD.Part
    {
        public CatiaPart(CatiaPartDocument document, string name)
        {
            Parent = document;
            Name = name;
            ParameterSet = new CatiaParameters(this);
            BodySet = new CatiaBodies(this);
            BodySet.Add(new CatiaBody()).Name = "PartBody";
            GeometricalSets = new CatiaHybridBodies(this);
            OriginElements = new CatiaOriginElements(this);
            HybridShapeFactory = new CatiaHybridShapeFactory(this);
            ShapeFactory = new CatiaShapeFactory(this);
            InWorkObject = BodySet.Items[0];
        }

        internal CatiaParameters ParameterSet { get; }

        internal CatiaBodies BodySet { get; }

        internal CatiaHybridBodies GeometricalSets { get; }

        /// <summary>The number of the last rebuild: each body is rebuilt once in it.</summary>
        internal int Pass { get; private set; }

        public KnowledgewareTypeLib.Parameters Parameters => ParameterSet;

        public MECMOD.Bodies Bodies => BodySet;

        public MECMOD.Body MainBody => BodySet.Items[0];

        public MECMOD.HybridBodies HybridBodies => GeometricalSets;

        public MECMOD.OriginElements OriginElements { get; }

        public MECMOD.Factory ShapeFactory { get; }

        public MECMOD.Factory HybridShapeFactory { get; }

        public INFITF.AnyObject InWorkObject { get; set; }

        public INFITF.Reference CreateReferenceFromObject(INFITF.AnyObject element) => new CatiaReference(element);

        /// <summary>Rebuilds every body; throws naming the first feature that could not be built.</summary>
        public void Update()
        {
            Rebuild();
            CatiaShape failed = BodySet.Items.SelectMany(b => b.ShapeSet.Items).FirstOrDefault(s => s.Error != null);
            if (failed != null)
            {
                throw new InvalidOperationException($"CATIA could not update '{failed.Name}': {failed.Error}");
            }
        }

        public void UpdateObject(INFITF.AnyObject element) => Update();

        public bool IsInactive(INFITF.AnyObject element) => (element as CatiaShape)?.Inactive == true;

        public void Activate(INFITF.AnyObject element) => SetInactive(element, false);

        public void Inactivate(INFITF.AnyObject element) => SetInactive(element, true);

        private void SetInactive(INFITF.AnyObject element, bool inactive)
        {
            var shape = element as CatiaShape ?? throw new ArgumentException($"CATIA cannot (de)activate '{element?.Name}'.");
            Document?.Change();
            shape.Inactive = inactive;
        }

        internal void Rebuild()
        {
            Pass++;
            BodySet.Items.ForEach(b => b.Build(Pass));
        }

        /// <summary>The name a new feature takes: <paramref name="nameBase"/>.n with the first n no feature of the part has.</summary>
        internal string NextShapeName(string nameBase)
        {
            var names = new HashSet<string>(BodySet.Items.SelectMany(b => b.ShapeSet.Items).Select(s => s.Name));
            return Enumerable.Range(1, names.Count + 1).Select(n => nameBase + "." + n).First(n => !names.Contains(n));
        }

        /// <summary>The name a feature keeps a reference by: <c>sketch/element</c> for sketch geometry, else the object's name.</summary>
        internal static string NameOf(INFITF.Reference reference)
        {
            var target = (reference as CatiaReference)?.Target ?? reference ?? throw new ArgumentException("CATIA needs a reference here.");
            return target is CatiaGeometry2D element ? ((CatiaObject)((CatiaObject)element.Parent).Parent).Name + "/" + element.Name : target.Name;
        }

        /// <summary>The object of the part a feature refers to by <see cref="NameOf"/>.</summary>
        internal CatiaObject Find(string name)
        {
            string[] path = name.Split('/');
            var origin = (CatiaOriginElements)OriginElements;
            IEnumerable<CatiaObject> objects = path.Length == 2 ? Sketch(path[0]).Elements.Items
                : new[] { origin.PlaneXY, origin.PlaneYZ, origin.PlaneZX }.Cast<CatiaObject>()
                    .Concat(GeometricalSets.Items.SelectMany(s => s.ShapeSet.Items)).Concat(BodySet.Items)
                    .Concat(BodySet.Items.SelectMany(b => b.SketchSet.Items));
            return objects.FirstOrDefault(o => o.Name == path[path.Length - 1]) ?? throw new InvalidOperationException($"Part '{Name}' has no '{name}'.");
        }

        internal CatiaSketch Sketch(string name) => FindSketch(name) ?? throw new InvalidOperationException($"Part '{Name}' has no sketch '{name}'.");

        /// <summary>The part's sketch of that name; null when it has none.</summary>
        internal CatiaSketch FindSketch(string name) => BodySet.Items.SelectMany(b => b.SketchSet.Items).FirstOrDefault(s => s.Name == name);

        /// <summary>A point (mm) and the unit direction of the line <paramref name="name"/>: a construction line or a sketch line.</summary>
        internal double[][] Axis(string name)
        {
            switch (Find(name))
            {
                case CatiaHybridShapeLinePtDir line:
                    return new[] { line.Origin, line.Direction };
                case CatiaLine2D segment:
                    var sketch = (CatiaSketch)((CatiaObject)segment.Parent).Parent;
                    double[] start = sketch.Place(segment.Data[0], segment.Data[1]);
                    return new[] { start, CatiaVector.Unit(CatiaVector.Sub(sketch.Place(segment.Data[2], segment.Data[3]), start)) };
                default:
                    throw new InvalidOperationException($"'{name}' is not a line.");
            }
        }

        /// <summary>A point (mm) and the unit normal of the plane <paramref name="name"/>: an origin or offset plane.</summary>
        internal double[][] Plane(string name)
        {
            switch (Find(name))
            {
                case CatiaPlane plane:
                    return new[] { new double[3], plane.Normal };
                case CatiaHybridShapePlaneOffset offset:
                    double[][] from = Plane(offset.Plane);
                    double[] normal = offset.Orientation ? CatiaVector.Scale(from[1], -1) : from[1];
                    return new[] { CatiaVector.Along(from[0], normal, offset.Offset), normal };
                default:
                    throw new InvalidOperationException($"'{name}' is not a plane.");
            }
        }

        internal IEnumerable<string[]> Records()
        {
            return new[] { new[] { "Part", Name } }.Concat(ParameterSet.Records()).Concat(GeometricalSets.Records())
                .Concat(BodySet.Items.Select(b => new[] { "Body", b.Name }))
                .Concat(BodySet.Items.SelectMany(b => b.SketchSet.Records()))
                .Concat(BodySet.Items.SelectMany(b => b.ShapeSet.Items.Select(s => s.Record())));
        }

        /// <summary>Reads the part back from its records (its solids are rebuilt by <see cref="Rebuild"/>).</summary>
        internal void Load(IList<string[]> records)
        {
            Name = records.FirstOrDefault(r => r[0] == "Part")?[1] ?? Name;
            ParameterSet.Load(records);
            GeometricalSets.Load(records);
            foreach (string[] record in records.Where(r => r[0] == "Body" && BodySet.Items.All(b => b.Name != r[1])))
            {
                BodySet.Add(new CatiaBody { Name = record[1] });
            }
            CatiaSketch.Load(this, records);
            foreach (string[] record in records.Where(r => r[0] == "Shape"))
            {
                BodySet.Items.First(b => b.Name == record[1]).ShapeSet.Add(CatiaShape.FromRecord(record));
            }
        }
    }
}
