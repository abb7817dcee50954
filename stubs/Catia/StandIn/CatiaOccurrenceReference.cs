// Stand-in for CATIA V5's Reference (INFITF.Reference) to a face of a component, as an assembly's selection
// finds it.
namespace Catia
{
    /// <summary>
    /// A face or edge of a component instance, named by the instance's path in the assembly: <c>Product1/Part1.1/!Face.1</c>.
    /// </summary>
    public class CatiaOccurrenceReference : CatiaReference
    {
        public CatiaOccurrenceReference(CatiaProduct occurrence, CatiaTopology face) : base(face)
        {
            Occurrence = occurrence;
            Name = occurrence.Path + "/!" + face.Name;
        }

        /// <summary>The instance whose position places the face in the assembly.</summary>
        internal CatiaProduct Occurrence { get; }
    }
}
