// Stand-in for Siemens NX's NXOpen.UI: NX's message boxes and selection.
namespace NXOpen
{
    public class UI
    {
        private static readonly UI Instance = new UI();

        public static UI GetUI()
        {
            return Instance;
        }

        public NXMessageBox NXMessageBox { get; } = new NXMessageBox();

        public Selection SelectionManager { get; } = new Selection();
    }
}
