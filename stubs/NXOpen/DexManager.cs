// Stand-in for Siemens NX's NXOpen.DexManager: creates the data-exchange translators.
namespace NXOpen
{
    public class DexManager
    {
        public StepCreator CreateStepCreator()
        {
            return new StepCreator();
        }

        public IgesCreator CreateIgesCreator()
        {
            return new IgesCreator();
        }

        public AcisExporter CreateAcisExporter()
        {
            return new AcisExporter();
        }

        public STLCreator CreateStlCreator()
        {
            return new STLCreator();
        }
    }
}
