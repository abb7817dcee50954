// Stand-in for Siemens NX's NXOpen.ScCollectorCollection: makes collectors.
namespace NXOpen
{
    public class ScCollectorCollection
    {
        public ScCollector CreateCollector()
        {
            return new ScCollector();
        }
    }
}
