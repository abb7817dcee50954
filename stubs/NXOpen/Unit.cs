// Stand-in for Siemens NX's NXOpen.Unit: a unit of measure, known by its name.
namespace NXOpen
{
    public class Unit : NXObject
    {
        internal Unit(string name)
        {
            Name = name;
        }
    }
}
