// Stand-in for Siemens NX's NXOpen.UI: only the members CallaZo calls.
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
    }
}
