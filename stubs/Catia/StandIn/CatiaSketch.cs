// Stand-in for CATIA V5's Sketch (MECMOD.Sketch): its plane, its axis, its points and curves and their constraints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A sketch of a body. Records: <c>Sketch, body, name, plane, axis data</c>, then its points', its curves' and its
    /// constraints' records.
    /// </summary>
    public class CatiaSketch : CatiaObject, MECMOD.Sketch
    {
        /// <summary>The element each record kind makes from its numbers.</summary>
        private static readonly Dictionary<string, Func<double[], CatiaGeometry2D>> Kinds = new Dictionary<string, Func<double[], CatiaGeometry2D>>
        {
            ["Point2D"] = data => new CatiaPoint2D(data),
            ["ControlPoint2D"] = data => new CatiaPoint2D(data, true),
            ["Line2D"] = data => new CatiaLine2D(data),
            ["Circle2D"] = data => new CatiaCircle2D(data),
            ["Ellipse2D"] = data => new CatiaEllipse2D(data),
            ["Spline2D"] = data => new CatiaSpline2D(),
        };

        public CatiaSketch(INFITF.Reference support)
        {
            Support = support;
            Elements = new CatiaGeometricElements(this);
            ConstraintSet = new CatiaSketchConstraints(this);
        }

        /// <summary>The plane it was created on.</summary>
        internal INFITF.Reference Support { get; }

        /// <summary>
        /// Its axis: origin (mm) and the unit H and V directions; the sketch point (u, v) lies at
        /// origin + u H + v V.
        /// </summary>
        internal double[] AxisData { get; private set; } = { 0, 0, 0, 1, 0, 0, 0, 1, 0 };

        internal CatiaGeometricElements Elements { get; }

        /// <summary>The sketch point (<paramref name="u"/>, <paramref name="v"/>) in space (mm).</summary>
        internal double[] Place(double u, double v) => Enumerable.Range(0, 3).Select(k => AxisData[k] + u * AxisData[3 + k] + v * AxisData[6 + k]).ToArray();

        /// <summary>The unit normal of its plane: H x V.</summary>
        internal double[] Normal => CatiaVector.Unit(CatiaVector.Cross(AxisData.Skip(3).Take(3).ToArray(), AxisData.Skip(6).Take(3).ToArray()));

        internal CatiaSketchConstraints ConstraintSet { get; }

        public MECMOD.GeometricElements GeometricElements => Elements;

        public MECMOD.Constraints Constraints => ConstraintSet;

        /// <summary>Opens the sketch for edition: a change of the model.</summary>
        public MECMOD.Factory2D OpenEdition()
        {
            Document?.Change();
            return new CatiaFactory2D(this);
        }

        public void CloseEdition()
        {
        }

        /// <summary>Places the axis (part of setting the sketch up, so not an undo step of its own).</summary>
        public void SetAbsoluteAxisData(object[] axisData)
        {
            if (axisData == null || axisData.Length != 9)
            {
                throw new ArgumentException("A sketch's axis data holds 9 numbers.");
            }
            AxisData = axisData.Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();
        }

        internal IEnumerable<string[]> Records(string bodyName)
        {
            return new[] { new[] { "Sketch", bodyName, Name, Support?.Name ?? string.Empty, Numbers(AxisData) } }
                .Concat(Elements.Items.OrderBy(e => e is CatiaPoint2D ? 0 : 1).Select(e => e.Record()))
                .Concat(ConstraintSet.Items.Select(c => c.Record()));
        }

        /// <summary>The sketches the records hold, each with the records that follow it, put in their bodies.</summary>
        internal static void Load(CatiaPart part, IEnumerable<string[]> records)
        {
            CatiaSketch sketch = null;
            foreach (string[] record in records)
            {
                if (record[0] == "Sketch")
                {
                    CatiaBody body = part.BodySet.Items.FirstOrDefault(b => b.Name == record[1]) ?? part.BodySet.Add(new CatiaBody { Name = record[1] });
                    sketch = body.SketchSet.Add(new CatiaSketch(new CatiaReference(record[3])) { Name = record[2], AxisData = Numbers(record[4]) });
                }
                else if (sketch != null)
                {
                    sketch.Load(record);
                }
            }
        }

        private void Load(string[] record)
        {
            if (Kinds.TryGetValue(record[0], out var create))
            {
                CatiaGeometry2D element = create(Numbers(record[3]));
                element.Name = record[1];
                element.Construction = record[2] == "1";
                element.Link(record.Skip(4).Select(Point).ToList());
                Elements.Add(element);
            }
            else if (record[0] == "SketchConstraint")
            {
                var type = (MECMOD.CatConstraintType)Enum.Parse(typeof(MECMOD.CatConstraintType), record[2]);
                var constraint = new CatiaSketchConstraint(type, record.Skip(5).Select(n => new CatiaReference(Elements.Find(n))))
                {
                    Name = record[1],
                    Mode = (MECMOD.CatConstraintMode)Enum.Parse(typeof(MECMOD.CatConstraintMode), record[3]),
                };
                constraint.Value?.Assign(record[4]);
                ConstraintSet.Add(constraint);
            }
        }

        private CatiaPoint2D Point(string name) => Elements.Items.OfType<CatiaPoint2D>().FirstOrDefault(p => p.Name == name);

        internal static string Numbers(IEnumerable<double> numbers) =>
            string.Join(" ", numbers.Select(n => n.ToString("R", CultureInfo.InvariantCulture)));

        internal static double[] Numbers(string text) =>
            text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    }
}
