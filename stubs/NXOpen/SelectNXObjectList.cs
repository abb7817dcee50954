// Stand-in for Siemens NX's NXOpen.SelectNXObjectList: a list of selected objects.
namespace NXOpen
{
    public class SelectNXObjectList
    {
        internal NXObject[] Objects { get; private set; } = new NXObject[0];

        public void SetArray(NXObject[] objects)
        {
            Objects = objects ?? new NXObject[0];
        }
    }
}
