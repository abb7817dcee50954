// Stand-in for Siemens NX's NXOpen.ViewCollection: a part's views.
namespace NXOpen
{
    public class ViewCollection
    {
        public View WorkView { get; } = new View();
    }
}
