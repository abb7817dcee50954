// Stand-in for CATIA V5's Rib and Slot (PARTITF.Sweep): a sketch's profile swept along the curves of another.
namespace Catia
{
    /// <summary>
    /// A rib adds the profile moved along the centre curve (keeping its angle); a slot takes it away.
    /// </summary>
    public class CatiaSweep : CatiaShape, PARTITF.Sweep
    {
        public CatiaSweep(string typeName) : base(typeName)
        {
        }

        public CatiaSweep(string typeName, MECMOD.Sketch profile, MECMOD.Sketch centerCurve) : this(typeName)
        {
            CatiaProfile.Of((CatiaSketch)profile, true);
            CatiaProfile.Of((CatiaSketch)centerCurve, false);
            Settings["Profile"] = profile.Name;
            Settings["Path"] = centerCurve.Name;
        }

        internal override void Build(CatiaBody body)
        {
            CatiaSolid piece = CatiaProfile.Of(Part.Sketch(Setting("Profile")), true).SweepAlong(CatiaProfile.Of(Part.Sketch(Setting("Path")), false).Path());
            if (TypeName == "Slot")
            {
                piece.Volume = -piece.Volume;
                piece.Points.Clear();
            }
            body.Add(this, piece);
        }
    }
}
