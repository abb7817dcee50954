// Stand-in for CATIA V5's drawing document (DRAFTINGITF.DrawingDocument).
using System.Collections.Generic;

namespace Catia
{
    /// <summary>
    /// A drawing: one sheet, its views and their dimensions. Records: the sheet's.
    /// </summary>
    public class CatiaDrawingDocument : CatiaDocument, DRAFTINGITF.DrawingDocument
    {
        public CatiaDrawingDocument(CatiaApplication application, string partNumber) : base(application, partNumber)
        {
            SheetSet = new CatiaDrawingSheets(this);
        }

        internal override string Type => "Drawing";

        internal override string Extension => ".CATDrawing";

        internal CatiaDrawingSheets SheetSet { get; }

        public DRAFTINGITF.DrawingSheets Sheets => SheetSet;

        internal override IEnumerable<string[]> Records() => SheetSet.Items[0].Records();

        internal override void Load(IList<string[]> records) => SheetSet.Items[0].Load(records);
    }
}
