// Stand-in for CATIA V5's numeric parameters (KnowledgewareTypeLib.RealParam, Dimension): lengths in mm,
// angles in degrees, plain reals.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Catia
{
    /// <summary>
    /// A length, angle or real parameter; its value is kept in mm, degrees or as is.
    /// </summary>
    public class CatiaRealParameter : CatiaParameter, KnowledgewareTypeLib.Length, KnowledgewareTypeLib.Angle
    {
        private static readonly Regex Literal = new Regex(@"^\s*(?<n>[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?)\s*(?<u>[A-Za-z]*)\s*$");

        /// <summary>Units each kind takes, as factors to its own unit; the first is the unit it reads in.</summary>
        private static readonly Dictionary<string, KeyValuePair<string, double>[]> Units = new Dictionary<string, KeyValuePair<string, double>[]>
        {
            ["Length"] = new[] { Known("mm", 1), Known("cm", 10), Known("m", 1000), Known("in", 25.4) },
            ["Angle"] = new[] { Known("deg", 1), Known("rad", 180 / Math.PI) },
            ["Real"] = new[] { Known(string.Empty, 1) },
        };

        public CatiaRealParameter(string kind)
        {
            if (!Units.ContainsKey(kind))
            {
                throw new ArgumentException($"CATIA has no parameter kind '{kind}'.");
            }
            Kind = kind;
        }

        internal override string Kind { get; }

        /// <summary>A feature's dimension is named by its place in the part, e.g. <c>Part1\PartBody\Pad.1\FirstLimit\Length</c>.</summary>
        public override string Name
        {
            get => Parent is CatiaShape shape ? string.Join(@"\", shape.Part.Name, shape.Body.Name, shape.Name, base.Name) : base.Name;
            set => base.Name = value;
        }

        public double Value { get; set; }

        /// <summary>Its unit: mm, deg or none, as CATIA converts it to SI.</summary>
        public KnowledgewareTypeLib.Unit Unit => new CatiaUnit(Units[Kind][0].Key, Kind == "Length" ? 0.001 : Kind == "Angle" ? Math.PI / 180 : 1);

        /// <summary>The value as CATIA shows it: to three decimal places, in its unit.</summary>
        public override string ValueAsString()
        {
            return Value.ToString("0.###", CultureInfo.InvariantCulture) + Units[Kind][0].Key;
        }

        internal override string Saved => Value.ToString("R", CultureInfo.InvariantCulture) + Units[Kind][0].Key;

        internal override void Assign(string text)
        {
            Match literal = Literal.Match(text ?? string.Empty);
            string unit = literal.Groups["u"].Value;
            foreach (KeyValuePair<string, double> known in Units[Kind])
            {
                if (literal.Success && (unit.Length == 0 || string.Equals(unit, known.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    Value = double.Parse(literal.Groups["n"].Value, CultureInfo.InvariantCulture) * known.Value;
                    return;
                }
            }
            throw new ArgumentException($"'{text}' is not a value of {Kind} parameter '{Name}'.");
        }

        private static KeyValuePair<string, double> Known(string name, double factor) => new KeyValuePair<string, double>(name, factor);
    }
}
