// Stand-in for Siemens NX's NXOpen.Annotations.Dimension: the dimension shown for a sketch dimension; a reference
// dimension is driven (it reports the geometry rather than drives it).
namespace NXOpen.Annotations
{
    public class Dimension : DisplayableObject
    {
        public bool ReferenceDimensionFlag { get; set; }
    }
}
