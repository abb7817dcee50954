// Stand-in for CATIA V5's Shape (MECMOD.Shape): a feature of a body, kept as its settings and dimensions and rebuilt
// into the faces, edges and points it adds to its body.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A feature. Record: <c>Shape, body, type, name, deactivated ("1"), then key=value per setting and dimension</c>
    /// (lengths in mm, angles in degrees; other objects by name).
    /// </summary>
    public abstract class CatiaShape : CatiaObject, MECMOD.Shape
    {
        /// <summary>An empty feature of each type a record names.</summary>
        private static readonly Dictionary<string, Func<CatiaShape>> Kinds = new Dictionary<string, Func<CatiaShape>>
        {
            ["Pad"] = () => new CatiaPrism("Pad"),
            ["Pocket"] = () => new CatiaPrism("Pocket"),
            ["Shaft"] = () => new CatiaRevolution("Shaft"),
            ["Groove"] = () => new CatiaRevolution("Groove"),
            ["Rib"] = () => new CatiaSweep("Rib"),
            ["Slot"] = () => new CatiaSweep("Slot"),
            ["Loft"] = () => new CatiaLoft("Loft"),
            ["RemovedLoft"] = () => new CatiaLoft("RemovedLoft"),
            ["Shell"] = () => new CatiaShell(),
            ["Hole"] = () => new CatiaHole(),
            ["Thread"] = () => new CatiaThread(),
            ["ConstRadEdgeFillet"] = () => new CatiaEdgeFillet(),
            ["Chamfer"] = () => new CatiaChamfer(),
            ["Draft"] = () => new CatiaDraft(),
            ["RectPattern"] = () => new CatiaPattern("RectPattern"),
            ["CircPattern"] = () => new CatiaPattern("CircPattern"),
            ["Mirror"] = () => new CatiaTransformation("Mirror"),
            ["Symmetry"] = () => new CatiaTransformation("Symmetry"),
            ["Rotate"] = () => new CatiaTransformation("Rotate"),
            ["Assemble"] = () => new CatiaBoolean("Assemble"),
            ["Intersect"] = () => new CatiaBoolean("Intersect"),
        };

        private readonly string _typeName;

        protected CatiaShape(string typeName, string nameBase = null)
        {
            _typeName = typeName;
            NameBase = nameBase ?? typeName;
        }

        public override string TypeName => _typeName;

        /// <summary>What its name is made from: <c>Pad</c> for <c>Pad.1</c>.</summary>
        internal string NameBase { get; }

        internal Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        internal Dictionary<string, CatiaRealParameter> Dimensions { get; } = new Dictionary<string, CatiaRealParameter>();

        internal bool Inactive { get; set; }

        /// <summary>Why the last rebuild could not build it; null when it could.</summary>
        internal string Error { get; set; }

        internal CatiaBody Body => (CatiaBody)((CatiaObject)Parent).Parent;

        internal CatiaPart Part => Body.Part;

        /// <summary>The sketch a sketch-based feature is built on (a sweep's profile); null when the part has none of that name.</summary>
        public MECMOD.Sketch Sketch => Part.FindSketch(Setting("Sketch") ?? Setting("Profile"));

        /// <summary>Builds what it adds to <paramref name="body"/> (its own body), in order after the features before it.</summary>
        internal abstract void Build(CatiaBody body);

        /// <summary>Its dimension <paramref name="key"/> (a Length, Angle or Real parameter), made the first time.</summary>
        protected CatiaRealParameter Dimension(string key, string kind = "Length")
        {
            if (!Dimensions.TryGetValue(key, out CatiaRealParameter dimension))
            {
                Dimensions[key] = dimension = new CatiaRealParameter(kind) { Name = key.EndsWith("Limit") ? key + @"\Length" : key, Parent = this };
            }
            return dimension;
        }

        protected string Setting(string key) => Settings.TryGetValue(key, out string value) ? value : null;

        /// <summary>The names a setting lists; empty when it is not set.</summary>
        protected List<string> Names(string key) => (Setting(key) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        protected void AddName(string key, INFITF.Reference reference) => Settings[key] = string.Join(",", Names(key).Concat(new[] { CatiaPart.NameOf(reference) }));

        protected T Mode<T>(string key, T defaultValue) where T : struct => Setting(key) == null ? defaultValue : (T)Enum.Parse(typeof(T), Setting(key));

        /// <summary>The faces and edges it made that its body still has.</summary>
        internal override IEnumerable<INFITF.AnyObject> Topology(string type) => Body.Topology(type).Where(t => ((CatiaObject)t).Parent == this);

        internal string[] Record()
        {
            return new[] { "Shape", Body.Name, TypeName, Name, Inactive ? "1" : string.Empty }
                .Concat(Settings.Select(s => s.Key + "=" + s.Value))
                .Concat(Dimensions.Select(d => d.Key + "=" + d.Value.Value.ToString("R", CultureInfo.InvariantCulture))).ToArray();
        }

        internal static CatiaShape FromRecord(string[] record)
        {
            CatiaShape shape = Kinds[record[2]]();
            shape.Name = record[3];
            shape.Inactive = record[4] == "1";
            foreach (string field in record.Skip(5))
            {
                string key = field.Substring(0, field.IndexOf('=')), value = field.Substring(key.Length + 1);
                if (shape.Dimensions.TryGetValue(key, out CatiaRealParameter dimension))
                {
                    dimension.Value = double.Parse(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    shape.Settings[key] = value;
                }
            }
            return shape;
        }
    }
}
