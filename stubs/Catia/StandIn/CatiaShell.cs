// Stand-in for CATIA V5's Shell (PARTITF.Shell): a solid hollowed to a wall thickness, some faces removed.
using System.Linq;
using Kind = SPATypeLib.CatMeasurableName;

namespace Catia
{
    /// <summary>
    /// Hollows its body: the faces to remove leave it, every other face gets an inner face its internal thickness in
    /// (mm), and the solid keeps the volume of its walls.
    /// </summary>
    public class CatiaShell : CatiaShape, PARTITF.Shell
    {
        public CatiaShell() : base("Shell")
        {
            Dimension("InternalThickness");
            Dimension("ExternalThickness");
        }

        public CatiaShell(INFITF.Reference faceToRemove, double internalThickness, double externalThickness) : this()
        {
            if (faceToRemove != null)
            {
                AddName("Removed", faceToRemove);
            }
            Dimensions["InternalThickness"].Value = internalThickness;
            Dimensions["ExternalThickness"].Value = externalThickness;
        }

        public void AddFaceToRemove(INFITF.Reference face) => AddName("Removed", face);

        internal override void Build(CatiaBody body)
        {
            double thickness = Dimensions["InternalThickness"].Value + Dimensions["ExternalThickness"].Value;
            Names("Removed").Select(body.Face).ToList().ForEach(f => body.Faces.Items.Remove(f));
            var piece = new CatiaSolid();
            foreach (CatiaFace face in body.Faces.Items)
            {
                CatiaFace inner = face.Kind == Kind.CatMeasurablePlane
                    ? new CatiaFace(Kind.CatMeasurablePlane, CatiaVector.Along(face.Centre, face.Direction, -thickness), CatiaVector.Scale(face.Direction, -1))
                    : new CatiaFace(face.Kind, face.Centre, face.Direction) { Radius = face.Radius - thickness, Angle = face.Angle, Extent = face.Extent };
                inner.Area = face.Area;
                inner.Length = face.Length;
                piece.Faces.Add(inner);
            }
            piece.Area = piece.Faces.Sum(f => f.Area);
            piece.Volume = piece.Area * thickness - body.Volume;
            body.Add(this, piece);
        }
    }
}
