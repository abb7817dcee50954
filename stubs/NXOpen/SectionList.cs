// Stand-in for Siemens NX's NXOpen.SectionList: the sections of a loft, in order.
namespace NXOpen
{
    public class SectionList
    {
        internal Section[] Contents { get; private set; } = new Section[0];

        public void SetContents(Section[] sections)
        {
            Contents = sections;
        }
    }
}
