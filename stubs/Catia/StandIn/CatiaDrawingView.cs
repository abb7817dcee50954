// Stand-in for CATIA V5's DrawingView (DRAFTINGITF.DrawingView): where a view sits on its sheet, its scale, its
// reference view and its dimensions.
using System;

namespace Catia
{
    /// <summary>
    /// A view of a sheet. Record: <c>View, name, type, "x y scale" (sheet mm), model file, reference view,
    /// definition</c>.
    /// </summary>
    public class CatiaDrawingView : CatiaObject, DRAFTINGITF.DrawingView
    {
        public CatiaDrawingView()
        {
            Behavior = new CatiaGenerativeBehavior(this);
            DimensionSet = new CatiaDrawingDimensions(this);
        }

        public double x { get; set; }

        public double y { get; set; }

        public double Scale { get; set; } = 1;

        public DRAFTINGITF.CatDrawingViewType ViewType => Behavior.ViewType;

        internal CatiaDrawingDimensions DimensionSet { get; }

        public DRAFTINGITF.DrawingDimensions Dimensions => DimensionSet;

        internal CatiaGenerativeBehavior Behavior { get; }

        public DRAFTINGITF.DrawingViewGenerativeBehavior GenerativeBehavior => Behavior;

        public DRAFTINGITF.DrawingViewGenerativeLinks GenerativeLinks => Behavior;

        public DRAFTINGITF.DrawingView ReferenceView { get; set; }

        /// <summary>
        /// Lines the view up with its reference view: straight above or below it when it lies more above or below
        /// than beside it, else straight beside it.
        /// </summary>
        public void AlignedWithReferenceView()
        {
            DRAFTINGITF.DrawingView reference = ReferenceView ?? throw new InvalidOperationException($"View '{Name}' has no reference view to align with.");
            // Moves the view once, unlike CATIA, which keeps it aligned when the reference view
            // later moves.
            if (Math.Abs(y - reference.y) >= Math.Abs(x - reference.x))
            {
                x = reference.x;
            }
            else
            {
                y = reference.y;
            }
        }

        public void Activate() => ((CatiaDrawingSheet)((CatiaObject)Parent).Parent).ActiveView = this;

        internal string[] Record()
        {
            return new[]
            {
                "View", Name, ViewType.ToString(), ModelFile.Numbers(new[] { x, y, Scale }), Behavior.Model?.FullName ?? string.Empty,
                ReferenceView?.Name ?? string.Empty, Behavior.Definition ?? string.Empty,
            };
        }

        internal static CatiaDrawingView FromRecord(string[] record, CatiaApplication application)
        {
            double[] place = ModelFile.ParseNumbers(record[3]);
            var view = new CatiaDrawingView { Name = record[1], x = place[0], y = place[1], Scale = place[2] };
            CatiaDocument model = record[4].Length > 0 ? application.AllDocuments.Load(record[4]) : null;
            view.Behavior.Load((DRAFTINGITF.CatDrawingViewType)Enum.Parse(typeof(DRAFTINGITF.CatDrawingViewType), record[2]), model, record[6]);
            return view;
        }
    }
}
