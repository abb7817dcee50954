// Stand-in for the object-type settings of Siemens NX's STEP and IGES translators.
namespace NXOpen
{
    public class ObjectTypeSelector
    {
        public bool Solids { get; set; }

        public bool Surfaces { get; set; }
    }
}
