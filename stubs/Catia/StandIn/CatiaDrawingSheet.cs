// Stand-in for CATIA V5's DrawingSheet (DRAFTINGITF.DrawingSheet): its views, the active one, and the
// dimensions generated from the 3D model.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A sheet in first-angle projection (ISO). Records: its views' (<see cref="CatiaDrawingView"/>), then
    /// <c>Dimension, view name, dimension name, value</c> per dimension.
    /// </summary>
    public class CatiaDrawingSheet : CatiaObject, DRAFTINGITF.DrawingSheet
    {
        public CatiaDrawingSheet()
        {
            ViewSet = new CatiaDrawingViews(this);
        }

        internal CatiaDrawingViews ViewSet { get; }

        public DRAFTINGITF.DrawingViews Views => ViewSet;

        public DRAFTINGITF.CatSheetProjectionMethod ProjectionMethod => DRAFTINGITF.CatSheetProjectionMethod.catFirstAngle;

        /// <summary>The view last activated; null until one is.</summary>
        internal CatiaDrawingView ActiveView { get; set; }

        /// <summary>
        /// Dimensions the active view's model: one per length or angle parameter of its part or product that no
        /// view of the sheet shows yet.
        /// </summary>
        public void GenerateDimensions()
        {
            CatiaDrawingView view = ActiveView ?? throw new InvalidOperationException($"No view of '{Name}' is active.");
            CatiaDocument model = view.Behavior.Model ?? throw new InvalidOperationException($"View '{view.Name}' shows no 3D document.");
            CatiaParameters parameters = (model as CatiaPartDocument)?.Model.ParameterSet ?? ((CatiaProductDocument)model).Root.ParameterSet;
            var shown = new HashSet<string>(ViewSet.Items.SelectMany(v => v.DimensionSet.Items).Select(d => d.Name));
            List<CatiaParameter> missing = parameters.Listed.Where(p => (p.Kind == "Length" || p.Kind == "Angle") && !shown.Contains(p.Name)).ToList();
            Document.Change();
            missing.ForEach(p => view.DimensionSet.Add(new CatiaDrawingDimension(p.Name, p.ValueAsString())));
        }

        internal IEnumerable<string[]> Records()
        {
            return ViewSet.Items.Select(v => v.Record())
                .Concat(ViewSet.Items.SelectMany(v => v.DimensionSet.Items.Select(d => new[] { "Dimension", v.Name, d.Name, d.Value })));
        }

        internal void Load(IList<string[]> records)
        {
            ViewSet.Items.Clear();
            ActiveView = null;
            List<string[]> views = records.Where(r => r[0] == "View").ToList();
            views.ForEach(r => ViewSet.Add(CatiaDrawingView.FromRecord(r, Document.Application)));
            for (int i = 0; i < views.Count; i++)
            {
                ViewSet.Items[i].ReferenceView = ViewSet.Items.FirstOrDefault(v => v.Name == views[i][5]);
            }
            foreach (string[] record in records.Where(r => r[0] == "Dimension"))
            {
                ViewSet.Items.First(v => v.Name == record[1]).DimensionSet.Add(new CatiaDrawingDimension(record[2], record[3]));
            }
        }
    }
}
