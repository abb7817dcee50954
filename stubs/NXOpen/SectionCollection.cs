// Stand-in for Siemens NX's NXOpen.SectionCollection: makes sections.
namespace NXOpen
{
    public class SectionCollection
    {
        private readonly Part _part;

        internal SectionCollection(Part part)
        {
            _part = part;
        }

        public Section CreateSection(double chainingTolerance, double distanceTolerance, double angleTolerance)
        {
            return new Section(_part)
            {
                ChainingTolerance = chainingTolerance,
                DistanceTolerance = distanceTolerance,
                AngleTolerance = angleTolerance
            };
        }
    }
}
