// Stand-in for Siemens NX's NXOpen.Part: a modelled part with its units, expressions, drawing sheets, bodies, points
// and curves, sketches and features.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Drawings;
using NXOpen.Features;

namespace NXOpen
{
    public class Part : BasePart
    {
        /// <summary>Where the points and curves of the model text being read go: the part, or the last sketch or
        /// feature read.</summary>
        private Action<NXObject> _readGeometryInto;

        public enum Units
        {
            Millimeters,
            Inches
        }

        internal Part(string fullPath, Units units)
            : base(fullPath)
        {
            PartUnits = units;
            Expressions = new ExpressionCollection(this);
            UnitCollection = new UnitCollection(this);
            Sketches = new SketchCollection(this);
            Features = new FeatureCollection(this);
        }

        public Units PartUnits { get; private set; }

        public DrawingSheetCollection DrawingSheets { get; } = new DrawingSheetCollection();

        public BodyCollection Bodies { get; } = new BodyCollection();

        public ExpressionCollection Expressions { get; }

        public UnitCollection UnitCollection { get; }

        public PointCollection Points { get; } = new PointCollection();

        public CurveCollection Curves { get; } = new CurveCollection();

        public PlaneCollection Planes { get; } = new PlaneCollection();

        public DirectionCollection Directions { get; } = new DirectionCollection();

        public CoordinateSystemCollection CoordinateSystems { get; } = new CoordinateSystemCollection();

        public SketchCollection Sketches { get; }

        public FeatureCollection Features { get; }

        /// <summary>Deletes a sketch, a sketch's point or curve, or a feature.</summary>
        internal void Delete(TaggedObject taggedObject)
        {
            if (!Sketches.Remove(taggedObject) && !(taggedObject is Feature feature && Features.Features.Remove(feature)))
            {
                throw new InvalidOperationException("NX can't delete that object from part '" + Name + "'.");
            }
            IsModified = true;
        }

        internal override void WriteModel(List<string> lines)
        {
            lines.Add(Line("units", PartUnits.ToString()));
            lines.AddRange(Expressions.Select(e => Line("expression", e.Name, e.RightHandSide)));
            lines.AddRange(DrawingSheets.Sheets.Select(s => Line("sheet", s.Name)));
            foreach (Body body in Bodies.Bodies)
            {
                lines.Add(Line("body", body.Name));
                lines.AddRange(body.Faces.Select(f => Line("face", Format(f.Points.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()))));
            }
            lines.AddRange(Points.Points.Cast<NXObject>().Concat(Curves.Curves).Select(ModelGeometry.Write));
            Sketches.Sketches.ForEach(s => s.WriteModel(lines));
            Features.Features.ForEach(f => f.WriteModel(lines));
            base.WriteModel(lines);
        }

        internal override bool ReadModel(string[] fields, PartLoadStatus status)
        {
            switch (fields[0])
            {
                case "units":
                    PartUnits = (Units)Enum.Parse(typeof(Units), fields[1]);
                    return true;
                case "expression":
                    Expressions.Expressions.Add(new Expression(Expressions, fields[1], fields[2]));
                    return true;
                case "sheet":
                    DrawingSheets.Sheets.Add(new DrawingSheet { Name = fields[1] });
                    return true;
                case "body":
                    Bodies.Bodies.Add(new Body(fields[1]));
                    return true;
                case "face":
                    double[] n = Numbers(fields[1]);
                    Bodies.Bodies.Last().Faces.Add(new Face(Enumerable.Range(0, n.Length / 3).Select(i => new Point3d(n[3 * i], n[3 * i + 1], n[3 * i + 2]))));
                    return true;
                case "point":
                case "line":
                case "arc":
                case "ellipse":
                case "spline":
                    _readGeometryInto(ModelGeometry.Read(fields));
                    return true;
                case "sketch":
                    var sketch = new Sketch(this, fields[1], PointOf(fields[2]), MatrixOf(fields[3]));
                    Sketches.Sketches.Add(sketch);
                    _readGeometryInto = sketch.Geometry.Add;
                    return true;
                case "constraint":
                case "dimension":
                    Sketches.Sketches.Last().ReadConstraint(fields);
                    return true;
                case "text":
                    var text = new Text(this, fields[1]);
                    Features.Features.Add(text);
                    _readGeometryInto = text.Entities.Add;
                    return true;
                default:
                    return base.ReadModel(fields, status);
            }
        }

        internal override void ClearModel()
        {
            Expressions.Expressions.Clear();
            DrawingSheets.Sheets.Clear();
            Bodies.Bodies.Clear();
            Points.Points.Clear();
            Curves.Curves.Clear();
            Sketches.Sketches.Clear();
            Features.Features.Clear();
            _readGeometryInto = ReadFreeGeometry;
            base.ClearModel();
        }

        private void ReadFreeGeometry(NXObject geometry)
        {
            if (geometry is Point point)
            {
                Points.Points.Add(point);
            }
            else
            {
                Curves.Add((Curve)geometry);
            }
        }
    }
}
