// Stand-in for CATIA V5's SPATypeLib.SPAWorkbench automation interface: only the members CallaZo calls.
namespace SPATypeLib
{
    public interface SPAWorkbench : INFITF.Workbench
    {
        Measurable GetMeasurable(INFITF.Reference measuredItem);
        Inertias Inertias { get; }
        Clashes Clashes { get; }
    }
}
