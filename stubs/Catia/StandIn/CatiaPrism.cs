// Stand-in for CATIA V5's Pad and Pocket (PARTITF.Prism): a sketch's profile extruded along its normal.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A pad adds the profile extruded along the sketch's normal; a pocket takes it away, extruded the other way.
    /// The first limit goes that way, the second the opposite way (as far as the first when symmetric); a limit up to
    /// the next or last face stops at the nearest or furthest face of the body square to the direction.
    /// </summary>
    public class CatiaPrism : CatiaShape, PARTITF.Prism
    {
        public CatiaPrism(string typeName) : base(typeName)
        {
            Dimension("FirstLimit");
            Dimension("SecondLimit");
        }

        public CatiaPrism(string typeName, MECMOD.Sketch sketch, double height) : this(typeName)
        {
            CatiaProfile.Of((CatiaSketch)sketch, true);
            Settings["Sketch"] = sketch.Name;
            Dimensions["FirstLimit"].Value = height;
        }

        public PARTITF.Limit FirstLimit => new CatiaLimit(this, "FirstLimit");

        public PARTITF.Limit SecondLimit => new CatiaLimit(this, "SecondLimit");

        public PARTITF.CatPrismOrientation DirectionOrientation
        {
            set => Settings["Reversed"] = value == PARTITF.CatPrismOrientation.catInverseOrientation ? "1" : string.Empty;
        }

        public bool IsSymmetric
        {
            set => Settings["Symmetric"] = value ? "1" : string.Empty;
        }

        internal override void Build(CatiaBody body)
        {
            CatiaProfile profile = CatiaProfile.Of(Part.Sketch(Setting("Sketch")), true);
            bool cut = TypeName == "Pocket";
            double[] direction = CatiaVector.Scale(profile.Normal, cut ^ Setting("Reversed") == "1" ? -1 : 1);
            double first = Limit(body, profile, direction, "FirstLimit");
            double second = Setting("Symmetric") == "1" ? first : Limit(body, profile, CatiaVector.Scale(direction, -1), "SecondLimit");
            CatiaSolid piece = profile.Extrude(direction, -second, first);
            if (cut)
            {
                piece.Volume = -piece.Volume;
                piece.Points.Clear();
            }
            body.Add(this, piece);
        }

        /// <summary>How far a limit goes from the sketch plane along <paramref name="direction"/> (mm).</summary>
        private double Limit(CatiaBody body, CatiaProfile profile, double[] direction, string key)
        {
            var mode = Mode(key + "Mode", PARTITF.CatLimitMode.catOffsetLimit);
            if (mode == PARTITF.CatLimitMode.catOffsetLimit)
            {
                return Dimensions[key].Value;
            }
            var distances = body.Faces.Items.Where(f => f.Kind == SPATypeLib.CatMeasurableName.CatMeasurablePlane && Math.Abs(CatiaVector.Dot(f.Direction, direction)) > 1 - 1e-9)
                .Select(f => CatiaVector.Dot(CatiaVector.Sub(f.Centre, profile.Centre), direction)).Where(d => d > 1e-6).ToList();
            if (distances.Count == 0)
            {
                throw new InvalidOperationException($"No face of '{body.Name}' to limit '{Name}' up to.");
            }
            return mode == PARTITF.CatLimitMode.catUpToNextLimit ? distances.Min() : distances.Max();
        }
    }
}
