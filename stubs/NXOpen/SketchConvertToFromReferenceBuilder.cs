// Stand-in for Siemens NX's NXOpen.SketchConvertToFromReferenceBuilder: turns sketch geometry into reference
// (construction) geometry, or back into active geometry.
namespace NXOpen
{
    public class SketchConvertToFromReferenceBuilder : Builder
    {
        private readonly Part _part;

        internal SketchConvertToFromReferenceBuilder(Part part)
        {
            _part = part;
        }

        public enum OutputType
        {
            Reference
        }

        public SelectNXObjectList InputObjects { get; } = new SelectNXObjectList();

        public OutputType OutputState { get; set; }

        internal override NXObject Build()
        {
            foreach (NXObject geometry in InputObjects.Objects)
            {
                ((SmartObject)geometry).IsReference = OutputState == OutputType.Reference;
            }
            _part.IsModified = true;
            return null;
        }
    }
}
