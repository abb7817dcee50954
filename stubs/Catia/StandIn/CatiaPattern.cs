// Stand-in for CATIA V5's rectangular and circular patterns (PARTITF.RectPattern, CircPattern) of a feature.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// Copies of what a feature of the same body added: a rectangular pattern steps along two lines (mm), a circular
    /// one turns about a line (degrees); the feature itself is the first instance.
    /// </summary>
    public class CatiaPattern : CatiaShape
    {
        public CatiaPattern(string typeName) : base(typeName)
        {
            Dimension("Step1");
            Dimension("Step2");
            Dimension("AngularStep", "Angle");
        }

        internal static CatiaPattern Rectangular(MECMOD.Shape shape, int count1, int count2, double step1, double step2,
            INFITF.Reference direction1, INFITF.Reference direction2, bool reverse1, bool reverse2)
        {
            var pattern = new CatiaPattern("RectPattern");
            pattern.Settings["Feature"] = shape.Name;
            pattern.Settings["Counts"] = count1 + " " + count2;
            pattern.Settings["Directions"] = CatiaPart.NameOf(direction1) + "," + CatiaPart.NameOf(direction2);
            pattern.Dimensions["Step1"].Value = reverse1 ? -step1 : step1;
            pattern.Dimensions["Step2"].Value = reverse2 ? -step2 : step2;
            return pattern;
        }

        internal static CatiaPattern Circular(MECMOD.Shape shape, int count, double step, INFITF.Reference axis, bool reverse)
        {
            var pattern = new CatiaPattern("CircPattern");
            pattern.Settings["Feature"] = shape.Name;
            pattern.Settings["Counts"] = count.ToString(CultureInfo.InvariantCulture);
            pattern.Settings["Axis"] = CatiaPart.NameOf(axis);
            pattern.Dimensions["AngularStep"].Value = reverse ? -step : step;
            return pattern;
        }

        internal override void Build(CatiaBody body)
        {
            CatiaShape feature = body.ShapeSet.Items.FirstOrDefault(s => s.Name == Setting("Feature"));
            if (feature == null || !body.Pieces.TryGetValue(feature, out CatiaSolid seed))
            {
                throw new InvalidOperationException($"'{Setting("Feature")}' is not built in '{body.Name}' before '{Name}'.");
            }
            int[] counts = Setting("Counts").Split(' ').Select(c => int.Parse(c, CultureInfo.InvariantCulture)).ToArray();
            var moves = new List<Tuple<Func<double[], double[]>, Func<double[], double[]>>>();
            if (TypeName == "RectPattern")
            {
                List<double[]> directions = Names("Directions").Select(n => Part.Axis(n)[1]).ToList();
                for (int i = 0; i < counts[0]; i++)
                {
                    for (int j = 0; j < counts[1]; j++)
                    {
                        double[] shift = CatiaVector.Add(CatiaVector.Scale(directions[0], i * Dimensions["Step1"].Value), CatiaVector.Scale(directions[1], j * Dimensions["Step2"].Value));
                        moves.Add(Tuple.Create<Func<double[], double[]>, Func<double[], double[]>>(p => CatiaVector.Add(p, shift), v => v));
                    }
                }
            }
            else
            {
                double[][] axis = Part.Axis(Setting("Axis"));
                // This stub places the copies on one ring only, counts[0] of them, each turned a
                // further angular step about the axis. A CATIA circular pattern can also repeat
                // its instances on further rings (crowns) out from the axis, and nothing here
                // builds those.
                for (int k = 0; k < counts[0]; k++)
                {
                    double angle = k * Dimensions["AngularStep"].Value * Math.PI / 180;
                    moves.Add(Tuple.Create<Func<double[], double[]>, Func<double[], double[]>>(p => CatiaVector.Turn(p, axis[0], axis[1], angle), v => CatiaVector.Turn(v, axis[1], angle)));
                }
            }
            body.Add(this, CatiaSolid.Copies(seed, moves.Skip(1)));
        }
    }
}
