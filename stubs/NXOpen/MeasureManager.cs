// Stand-in for Siemens NX's NXOpen.MeasureManager: a part's measurements of bodies and faces.
namespace NXOpen
{
    public class MeasureManager
    {
        private readonly Part _part;

        internal MeasureManager(Part part)
        {
            _part = part;
        }

        /// <summary>The mass properties of the bodies, in square and cubic millimetres, kilograms and millimetres.</summary>
        public MeasureBodies NewMassProperties(Unit[] massUnits, double accuracy, IBody[] objects)
        {
            return new MeasureBodies(objects, _part.PartUnits == Part.Units.Inches ? 25.4 : 1.0);
        }

        /// <summary>The area and perimeter of the faces, in square millimetres and millimetres.</summary>
        public MeasureFaces NewFaceProperties(Unit areaUnit, Unit lengthUnit, double accuracy, IParameterizedSurface[] objects)
        {
            return new MeasureFaces(objects, _part.PartUnits == Part.Units.Inches ? 25.4 : 1.0);
        }
    }
}
