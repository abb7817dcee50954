// Stand-in for CATIA V5's Shaft and Groove (PARTITF.Revolution): a sketch's profile turned about an axis.
using System;

namespace Catia
{
    /// <summary>
    /// A shaft adds the profile turned about its axis from minus the second angle to the first (degrees); a groove
    /// takes it away.
    /// </summary>
    public class CatiaRevolution : CatiaShape, PARTITF.Revolution
    {
        public CatiaRevolution(string typeName) : base(typeName)
        {
            Dimension("FirstAngle", "Angle").Value = 360;
            Dimension("SecondAngle", "Angle");
        }

        public CatiaRevolution(string typeName, MECMOD.Sketch sketch) : this(typeName)
        {
            CatiaProfile.Of((CatiaSketch)sketch, true);
            Settings["Sketch"] = sketch.Name;
        }

        public KnowledgewareTypeLib.Angle FirstAngle => Dimensions["FirstAngle"];

        public KnowledgewareTypeLib.Angle SecondAngle => Dimensions["SecondAngle"];

        public INFITF.Reference RevoluteAxis
        {
            set => Settings["Axis"] = CatiaPart.NameOf(value);
        }

        internal override void Build(CatiaBody body)
        {
            CatiaProfile profile = CatiaProfile.Of(Part.Sketch(Setting("Sketch")), true);
            double[][] axis = Part.Axis(Setting("Axis") ?? throw new InvalidOperationException($"'{Name}' has no axis."));
            CatiaSolid piece = profile.Revolve(axis[0], axis[1], -Dimensions["SecondAngle"].Value * Math.PI / 180, Dimensions["FirstAngle"].Value * Math.PI / 180);
            if (TypeName == "Groove")
            {
                piece.Volume = -piece.Volume;
                piece.Points.Clear();
            }
            body.Add(this, piece);
        }
    }
}
