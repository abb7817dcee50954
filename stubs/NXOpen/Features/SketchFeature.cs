// Stand-in for Siemens NX's NXOpen.Features.SketchFeature: the feature of a sketch in the part's history; features
// made from the sketch's curves are its children.
namespace NXOpen.Features
{
    public class SketchFeature : Feature
    {
        internal SketchFeature(Part part, Sketch sketch)
            : base(part, "Sketch")
        {
            Sketch = sketch;
        }

        internal Sketch Sketch { get; }
    }
}
