// Stand-in for CATIA V5's Draft (PARTITF.Draft): faces tilted by an angle about a neutral element.
using System;
using System.Linq;
using Kind = SPATypeLib.CatMeasurableName;

namespace Catia
{
    /// <summary>
    /// Drafts faces of its body by its angle (degrees) along its pull direction: each face gives way to a drafted one
    /// (a plane whose normal leans towards the pull direction, a cone for a cylinder).
    /// </summary>
    public class CatiaDraft : CatiaShape, PARTITF.Draft
    {
        public CatiaDraft() : base("Draft")
        {
            Dimension("Angle", "Angle");
        }

        public CatiaDraft(INFITF.Reference face, INFITF.Reference neutral, double[] pull, double angle) : this()
        {
            AddName("Faces", face);
            Settings["Neutral"] = CatiaPart.NameOf(neutral);
            Settings["Pull"] = ModelFile.Numbers(pull);
            Dimensions["Angle"].Value = angle;
        }

        public PARTITF.DraftDomains DraftDomains => new CatiaDraftDomains(this);

        internal void AddFace(INFITF.Reference face) => AddName("Faces", face);

        internal override void Build(CatiaBody body)
        {
            // The neutral element is looked up but not used here, whereas CATIA pivots the drafted
            // faces about it.
            body.Face(Setting("Neutral"));
            double[] pull = CatiaVector.Unit(ModelFile.ParseNumbers(Setting("Pull")));
            double angle = Dimensions["Angle"].Value * Math.PI / 180;
            var piece = new CatiaSolid();
            foreach (CatiaFace face in Names("Faces").Select(body.Face).ToList())
            {
                var drafted = face.Kind == Kind.CatMeasurablePlane
                    ? new CatiaFace(Kind.CatMeasurablePlane, face.Centre, CatiaVector.Add(CatiaVector.Scale(face.Direction, Math.Cos(angle)), CatiaVector.Scale(pull, Math.Sin(angle))))
                    : new CatiaFace(Kind.CatMeasurableCone, face.Centre, face.Direction) { Radius = face.Radius, Angle = angle, Extent = face.Extent };
                drafted.Area = face.Area;
                drafted.Length = face.Length;
                piece.Faces.Add(drafted);
                body.Faces.Items.Remove(face);
            }
            body.Add(this, piece);
        }
    }
}
