// Stand-in for Siemens NX's NXOpen.Part: a modelled part with its units, expressions, drawing sheets, bodies, points
// and curves, datum planes, sketches and features.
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
            Sections = new SectionCollection(this);
            Preferences = new NXOpen.Preferences.PartPreferences(this);
            MeasureManager = new MeasureManager(this);
            DisplayedConstraints = new Positioning.DisplayedConstraintCollection(ComponentAssembly.Positioner);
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

        public AxisCollection Axes { get; } = new AxisCollection();

        public DatumCollection Datums { get; } = new DatumCollection();

        public SectionCollection Sections { get; }

        public ScCollectorCollection ScCollectors { get; } = new ScCollectorCollection();

        public ScRuleFactory ScRuleFactory { get; } = new ScRuleFactory();

        public NXOpen.Preferences.PartPreferences Preferences { get; }

        public SketchCollection Sketches { get; }

        public FeatureCollection Features { get; }

        public MeasureManager MeasureManager { get; }

        public Positioning.DisplayedConstraintCollection DisplayedConstraints { get; }

        /// <summary>The part's modelling views: its views.</summary>
        public ViewCollection ModelingViews => Views;

        /// <summary>Deletes a sketch, a sketch's point or curve, a feature (with the faces it made) or a fixed datum plane.</summary>
        internal void Delete(TaggedObject taggedObject)
        {
            if (!Sketches.Remove(taggedObject) && !(taggedObject is Feature feature && Features.Remove(feature))
                && !(taggedObject is DatumPlane plane && plane.Feature == null && Datums.Planes.Remove(plane)))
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
                lines.Add(Line("body", body.Name, body.IsSheet ? "sheet" : "solid", Format(body.Volume, body.Area)));
                lines.AddRange(body.Faces.Select(f => Line("face", Format(f.Points.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()),
                    f.SolidFaceType.ToString(), f.FeatureName, Format(f.AxisOrigin.X, f.AxisOrigin.Y, f.AxisOrigin.Z,
                        f.AxisDirection.X, f.AxisDirection.Y, f.AxisDirection.Z, f.Radius, f.Inner ? 1 : 0))));
            }
            lines.AddRange(Datums.Planes.Where(d => d.Feature == null).Select(d => Line("datum",
                Format(d.Origin.X, d.Origin.Y, d.Origin.Z, d.Normal.X, d.Normal.Y, d.Normal.Z), d.IsBlanked.ToString())));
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
                    double[] figures = fields.Length > 3 ? Numbers(fields[3]) : new[] { double.NaN, double.NaN };
                    Bodies.Bodies.Add(new Body(fields[1]) { IsSheet = fields.Length > 2 && fields[2] == "sheet", Volume = figures[0], Area = figures[1] });
                    return true;
                case "face":
                    Bodies.Bodies.Last().Add(new[] { ReadFace(fields) });
                    return true;
                case "datum":
                    double[] plane = Numbers(fields[1]);
                    Datums.Planes.Add(new DatumPlane(new Point3d(plane[0], plane[1], plane[2]), new Vector3d(plane[3], plane[4], plane[5]))
                    {
                        IsBlanked = bool.Parse(fields[2])
                    });
                    return true;
                case "feature":
                    Features.Read(fields);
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
            Datums.Planes.Clear();
            Points.Points.Clear();
            Curves.Curves.Clear();
            Sketches.Sketches.Clear();
            Features.Features.Clear();
            _readGeometryInto = ReadFreeGeometry;
            base.ClearModel();
        }

        /// <summary>A "face" line: its points, and then its type, the feature that made it and a cylinder's axis point,
        /// direction, radius and 1 when inner.</summary>
        private static Face ReadFace(string[] fields)
        {
            double[] n = Numbers(fields[1]);
            double[] c = fields.Length > 4 ? Numbers(fields[4]) : new double[8];
            return new Face(Enumerable.Range(0, n.Length / 3).Select(i => new Point3d(n[3 * i], n[3 * i + 1], n[3 * i + 2])),
                fields.Length > 2 ? (Face.FaceType)Enum.Parse(typeof(Face.FaceType), fields[2]) : Face.FaceType.Planar)
            {
                FeatureName = fields.Length > 3 ? fields[3] : string.Empty,
                AxisOrigin = new Point3d(c[0], c[1], c[2]),
                AxisDirection = new Point3d(c[3], c[4], c[5]),
                Radius = c[6],
                Inner = c[7] == 1
            };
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
