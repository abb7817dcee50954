// Stand-in for CATIA V5's Position (INFITF.Position) of a component: 12 numbers, the X, Y and Z axis vectors
// then the origin (mm).
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// Where a component sits in its assembly.
    /// </summary>
    public class CatiaPosition : CatiaObject, INFITF.Position
    {
        public CatiaPosition(CatiaProduct product)
        {
            Parent = product;
        }

        internal double[] Components { get; set; } = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

        public void GetComponents(object[] components)
        {
            Array.Copy(Components.Cast<object>().ToArray(), components, 12);
        }

        public void SetComponents(object[] components)
        {
            double[] values = components.Take(12).Select(Convert.ToDouble).ToArray();
            Document?.Change();
            Components = values;
        }
    }
}
