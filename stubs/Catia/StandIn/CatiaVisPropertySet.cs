// Stand-in for CATIA V5's VisPropertySet (INFITF.VisPropertySet): colour and opacity of the selected objects.
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The visual properties of what is selected.
    /// </summary>
    public class CatiaVisPropertySet : CatiaObject, INFITF.VisPropertySet
    {
        private readonly CatiaSelection _selection;

        public CatiaVisPropertySet(CatiaSelection selection)
        {
            Parent = selection;
            _selection = selection;
        }

        public void SetRealColor(int red, int green, int blue, int inheritance)
        {
            _selection.Selected.ToList().ForEach(o => o.Color = new[] { red, green, blue });
        }

        public void SetRealOpacity(int opacity, int inheritance)
        {
            _selection.Selected.ToList().ForEach(o => o.Opacity = opacity);
        }
    }
}
