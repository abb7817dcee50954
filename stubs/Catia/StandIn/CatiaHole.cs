// Stand-in for CATIA V5's Hole (PARTITF.Hole): a hole drilled at a sketch's point, against the sketch's normal.
using System;
using System.Globalization;
using System.Linq;
using Kind = SPATypeLib.CatMeasurableName;

namespace Catia
{
    /// <summary>
    /// A hole at the first point of its sketch, going into the material (against the sketch's normal, along it when
    /// reversed) as deep as its bottom limit: a cylindrical face, a bottom face (flat or a 118° drill point), and at the
    /// top a counterbore's cylinder or a countersink's cone. A threaded hole with a standard thread table is described
    /// as <c>M diameter x pitch</c>.
    /// </summary>
    public class CatiaHole : CatiaShape, PARTITF.Hole
    {
        /// <summary>Half the angle of a drill point (radians).</summary>
        private const double DrillPointHalfAngle = 59 * Math.PI / 180;

        public CatiaHole() : base("Hole")
        {
            Dimension("Diameter").Value = 10;
            Dimension("BottomLimit");
            Dimension("ThreadDiameter");
            Dimension("ThreadPitch");
            Dimension("ThreadDepth");
        }

        public CatiaHole(MECMOD.Sketch sketch, double depth) : this()
        {
            Settings["Sketch"] = sketch.Name;
            Origin((CatiaSketch)sketch);
            Dimensions["BottomLimit"].Value = depth;
        }

        public KnowledgewareTypeLib.Length Diameter => Dimensions["Diameter"];

        public PARTITF.Limit BottomLimit => new CatiaLimit(this, "BottomLimit");

        /// <summary>
        /// In this stub BottomType can only be set, whereas CATIA's Hole can also read it back;
        /// Build reads the stored setting and takes a V (drill point) bottom when none was set.
        /// </summary>
        public PARTITF.CatHoleBottomType BottomType
        {
            set => Settings["BottomType"] = value.ToString();
        }

        public PARTITF.CatHoleType Type
        {
            get => Mode("Type", PARTITF.CatHoleType.catSimpleHole);
            set => Settings["Type"] = value.ToString();
        }

        public PARTITF.CatHoleThreadingMode ThreadingMode
        {
            get => Mode("ThreadingMode", PARTITF.CatHoleThreadingMode.catSmoothHoleThreading);
            set => Settings["ThreadingMode"] = value.ToString();
        }

        public void CreateStandardThreadDesignTable(PARTITF.CatHoleThreadStandard standard) => Settings["ThreadStandard"] = standard.ToString();

        public KnowledgewareTypeLib.Length ThreadDiameter => Dimensions["ThreadDiameter"];

        public KnowledgewareTypeLib.Length ThreadPitch => Dimensions["ThreadPitch"];

        public KnowledgewareTypeLib.Length ThreadDepth => Dimensions["ThreadDepth"];

        public PARTITF.CatHoleThreadSide ThreadSide
        {
            set => Settings["ThreadSide"] = value.ToString();
        }

        public KnowledgewareTypeLib.StrParam HoleThreadDescription => new CatiaStrParameter
        {
            Name = "HoleThreadDescription",
            Parent = this,
            Value = ThreadingMode == PARTITF.CatHoleThreadingMode.catThreadedHoleThreading && Setting("ThreadStandard") != null
                ? string.Format(CultureInfo.InvariantCulture, "M{0:0.###}x{1:0.###}", ThreadDiameter.Value, ThreadPitch.Value) : string.Empty,
        };

        public void Reverse()
        {
            Document?.Change();
            Settings["Reversed"] = Setting("Reversed") == "1" ? string.Empty : "1";
        }

        /// <summary>The hole's origin on its sketch (mm).</summary>
        public void GetOrigin(object[] origin) => Array.Copy(Origin(Part.Sketch(Setting("Sketch"))).Cast<object>().ToArray(), origin, 3);

        public void GetDirection(object[] direction) => Array.Copy(Direction(Part.Sketch(Setting("Sketch"))).Cast<object>().ToArray(), direction, 3);

        internal override void Build(CatiaBody body)
        {
            CatiaSketch sketch = Part.Sketch(Setting("Sketch"));
            double[] origin = Origin(sketch), axis = Direction(sketch);
            double depth = Dimensions["BottomLimit"].Value, radius = Dimensions["Diameter"].Value / 2;
            double[] bottom = CatiaVector.Along(origin, axis, depth);
            var piece = new CatiaSolid { Volume = -Math.PI * radius * radius * depth };
            piece.Faces.Add(new CatiaFace(Kind.CatMeasurableCylinder, CatiaVector.Along(origin, axis, depth / 2), axis)
            {
                Radius = radius, Extent = depth, Area = 2 * Math.PI * radius * depth, Length = 4 * Math.PI * radius,
            });
            piece.Faces.Add(Mode("BottomType", PARTITF.CatHoleBottomType.catVHoleBottom) == PARTITF.CatHoleBottomType.catFlatHoleBottom
                ? new CatiaFace(Kind.CatMeasurablePlane, bottom, CatiaVector.Scale(axis, -1)) { Area = Math.PI * radius * radius, Length = 2 * Math.PI * radius }
                : new CatiaFace(Kind.CatMeasurableCone, CatiaVector.Along(bottom, axis, radius / Math.Tan(DrillPointHalfAngle) / 2), axis)
                {
                    Radius = radius / 2, Angle = DrillPointHalfAngle, Extent = radius / Math.Tan(DrillPointHalfAngle),
                    Area = Math.PI * radius * radius / Math.Sin(DrillPointHalfAngle), Length = 2 * Math.PI * radius,
                });
            // The stub fixes the counterbore at twice the hole's diameter and as deep as its
            // radius (diameter 10: radius 10, depth 5), whereas CATIA sizes it from the hole's own
            // head diameter and head depth.
            if (Type == PARTITF.CatHoleType.catCounterboredHole)
            {
                piece.Faces.Add(new CatiaFace(Kind.CatMeasurableCylinder, CatiaVector.Along(origin, axis, radius / 2), axis)
                {
                    Radius = 2 * radius, Extent = radius, Area = 4 * Math.PI * radius * radius, Length = 8 * Math.PI * radius,
                });
            }
            else if (Type == PARTITF.CatHoleType.catCountersunkHole)
            {
                // The countersink is likewise fixed here at 45° and half the radius deep, where
                // CATIA takes the hole's head angle and depth.
                piece.Faces.Add(new CatiaFace(Kind.CatMeasurableCone, CatiaVector.Along(origin, axis, radius / 4), axis)
                {
                    Radius = 1.25 * radius, Angle = Math.PI / 4, Extent = radius / 2, Area = 1.25 * Math.PI * radius * radius * Math.Sqrt(2),
                    Length = 6 * Math.PI * radius,
                });
            }
            piece.Edges.Add(new CatiaEdge(Kind.CatMeasurableCircle, origin, axis) { Radius = radius, Length = 2 * Math.PI * radius });
            piece.Edges.Add(new CatiaEdge(Kind.CatMeasurableCircle, bottom, axis) { Radius = radius, Length = 2 * Math.PI * radius });
            piece.Area = piece.Faces.Sum(f => f.Area);
            body.Add(this, piece);
        }

        /// <summary>The first point of the sketch, in space; throws when it has none.</summary>
        private static double[] Origin(CatiaSketch sketch)
        {
            CatiaPoint2D point = sketch.Elements.Items.OfType<CatiaPoint2D>().FirstOrDefault(p => !p.ControlPoint)
                ?? throw new InvalidOperationException($"Sketch '{sketch.Name}' has no point to place a hole on.");
            return sketch.Place(point.Data[0], point.Data[1]);
        }

        private double[] Direction(CatiaSketch sketch) => CatiaVector.Scale(sketch.Normal, Setting("Reversed") == "1" ? 1 : -1);
    }
}
