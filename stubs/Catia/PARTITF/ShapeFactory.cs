// Stand-in for CATIA V5's PARTITF.ShapeFactory automation interface: only the members CallaZo calls.
namespace PARTITF
{
    public interface ShapeFactory : MECMOD.Factory
    {
        Prism AddNewPad(MECMOD.Sketch sketch, double height);
        Prism AddNewPocket(MECMOD.Sketch sketch, double height);
        Revolution AddNewShaft(MECMOD.Sketch sketch);
        Revolution AddNewGroove(MECMOD.Sketch sketch);
        Sweep AddNewRib(MECMOD.Sketch profile, MECMOD.Sketch centerCurve);
        Sweep AddNewSlot(MECMOD.Sketch profile, MECMOD.Sketch centerCurve);
        Loft AddNewLoft();
        Loft AddNewRemovedLoft();
        Shell AddNewShell(INFITF.Reference faceToRemove, double internalThickness, double externalThickness);
        Hole AddNewHoleFromSketch(MECMOD.Sketch sketch, double depth);
        Thread AddNewThreadWithRef(INFITF.Reference lateralFace, INFITF.Reference limitFace);
        ConstRadEdgeFillet AddNewSolidEdgeFilletWithConstantRadius(INFITF.Reference edge, CatFilletEdgePropagation propagation, double radius);
        Chamfer AddNewChamfer(INFITF.Reference edge, CatChamferPropagation propagation, CatChamferMode mode, CatChamferOrientation orientation, double length1, double lengthOrAngle);
        Draft AddNewDraft(INFITF.Reference face, INFITF.Reference neutral, CatDraftNeutralPropagationMode propagation, INFITF.Reference parting, double dirX, double dirY, double dirZ, CatDraftMode mode, double angle, CatDraftMultiselectionMode multiselection);
        MECMOD.Shape AddNewRectPattern(MECMOD.Shape shape, int count1, int count2, double step1, double step2, int position1, int position2, INFITF.Reference direction1, INFITF.Reference direction2, bool reverse1, bool reverse2, double rotation);
        MECMOD.Shape AddNewCircPattern(MECMOD.Shape shape, int radialCount, int angularCount, double radialStep, double angularStep, int radialPosition, int angularPosition, INFITF.Reference center, INFITF.Reference axis, bool reverse, double rotation, bool radialAligned);
        Mirror AddNewMirror(INFITF.Reference plane);
        MECMOD.Shape AddNewSymmetry2(INFITF.Reference plane);
        MECMOD.Shape AddNewRotate2(INFITF.Reference axis, double angle);
        MECMOD.Shape AddNewAssemble(MECMOD.Body body);
        MECMOD.Shape AddNewIntersect(MECMOD.Body body);
    }
}
