// Stand-in for Siemens NX's NXOpen.DrawingSheetCollection: a part's drawing sheets.
using System.Collections.Generic;
using NXOpen.Drawings;

namespace NXOpen
{
    public class DrawingSheetCollection
    {
        internal readonly List<DrawingSheet> Sheets = new List<DrawingSheet>();

        public DrawingSheet[] ToArray()
        {
            return Sheets.ToArray();
        }
    }
}
