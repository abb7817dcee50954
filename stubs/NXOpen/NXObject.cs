// Stand-in for Siemens NX's NXOpen.NXObject: a tagged object with a name.
namespace NXOpen
{
    public class NXObject : TaggedObject
    {
        public string Name { get; internal set; } = string.Empty;

        public void SetName(string name)
        {
            Name = name;
        }
    }
}
