// Stand-in for Siemens NX's NXOpen.GeometricUtilities.SimpleDraft: the draft (taper) of an extrude, in degrees.
namespace NXOpen.GeometricUtilities
{
    public class SimpleDraft
    {
        internal SimpleDraft(Part part)
        {
            FrontDraftAngle = part.Expressions.Loose();
            BackDraftAngle = part.Expressions.Loose();
        }

        public enum SimpleDraftType
        {
            NoDraft,
            SimpleFromStart
        }

        public SimpleDraftType DraftOption { get; set; }

        public Expression FrontDraftAngle { get; }

        public Expression BackDraftAngle { get; }
    }
}
