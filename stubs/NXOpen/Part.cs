// Stand-in for Siemens NX's NXOpen.Part: a modelled part with its units, expressions, drawing sheets and bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Drawings;

namespace NXOpen
{
    public class Part : BasePart
    {
        public enum Units
        {
            Millimeters
        }

        internal Part(string fullPath, Units units)
            : base(fullPath)
        {
            UnitSystem = units;
            Expressions = new ExpressionCollection(this);
        }

        internal Units UnitSystem { get; private set; }

        public DrawingSheetCollection DrawingSheets { get; } = new DrawingSheetCollection();

        public BodyCollection Bodies { get; } = new BodyCollection();

        public ExpressionCollection Expressions { get; }

        internal override void WriteModel(List<string> lines)
        {
            lines.Add(Line("units", UnitSystem.ToString()));
            lines.AddRange(Expressions.Select(e => Line("expression", e.Name, e.RightHandSide)));
            lines.AddRange(DrawingSheets.Sheets.Select(s => Line("sheet", s.Name)));
            foreach (Body body in Bodies.Bodies)
            {
                lines.Add(Line("body", body.Name));
                lines.AddRange(body.Faces.Select(f => Line("face", Format(f.Points.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()))));
            }
            base.WriteModel(lines);
        }

        internal override bool ReadModel(string[] fields, PartLoadStatus status)
        {
            switch (fields[0])
            {
                case "units":
                    UnitSystem = (Units)Enum.Parse(typeof(Units), fields[1]);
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
                default:
                    return base.ReadModel(fields, status);
            }
        }

        internal override void ClearModel()
        {
            Expressions.Expressions.Clear();
            DrawingSheets.Sheets.Clear();
            Bodies.Bodies.Clear();
            base.ClearModel();
        }
    }
}
