// Stand-in for Siemens NX's NXOpen.View: keeps its orientation and whether it was fitted; the view image
// (UFDisp.CreateImage) is drawn from them.
namespace NXOpen
{
    public class View : NXObject
    {
        public enum Canned
        {
            Top,
            Front,
            Right,
            Back,
            Bottom,
            Left,
            Isometric
        }

        public enum ScaleAdjustment
        {
            Fit
        }

        internal Canned Orientation { get; private set; } = Canned.Isometric;

        internal bool Fitted { get; private set; }

        public void Orient(Canned orientation, ScaleAdjustment adjustment)
        {
            Orientation = orientation;
            Fitted = adjustment == ScaleAdjustment.Fit;
        }

        public void Fit()
        {
            Fitted = true;
        }

        /// <summary>Nothing is cached between images here: each one is drawn from the model as it stands.</summary>
        public void UpdateDisplay()
        {
        }

        /// <summary>As UpdateDisplay: each image is drawn from the model as it stands.</summary>
        public void Regenerate()
        {
        }
    }
}
