// Stand-in for CATIA V5's DrawingViewGenerativeBehavior and DrawingViewGenerativeLinks (DRAFTINGITF) of a view:
// the 3D document it shows and how it is defined from it.
using System;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// How a view is generated: the part or product it shows, its type, and its definition kept as text (the
    /// front or isometric axes, the projection, the section profile or the detail circle, and the view it is
    /// derived from). It is also the view's links to that document.
    /// </summary>
    public class CatiaGenerativeBehavior : CatiaObject, DRAFTINGITF.DrawingViewGenerativeBehavior, DRAFTINGITF.DrawingViewGenerativeLinks
    {
        public CatiaGenerativeBehavior(CatiaDrawingView view)
        {
            Parent = view;
            Name = "GenerativeBehavior";
        }

        /// <summary>The part or product shown.</summary>
        internal INFITF.AnyObject Shown { get; set; }

        INFITF.AnyObject DRAFTINGITF.DrawingViewGenerativeBehavior.Document
        {
            get => Shown;
            set => Shown = value;
        }

        /// <summary>The document of the part or product shown; null when none is.</summary>
        internal CatiaDocument Model => (Shown as CatiaObject)?.Document;

        internal DRAFTINGITF.CatDrawingViewType ViewType { get; private set; }

        internal string Definition { get; private set; }

        public void DefineFrontView(double h1, double h2, double h3, double v1, double v2, double v3)
        {
            Define(DRAFTINGITF.CatDrawingViewType.catFrontView, ModelFile.Numbers(new[] { h1, h2, h3, v1, v2, v3 }));
        }

        public void DefineIsometricView(double h1, double h2, double h3, double v1, double v2, double v3)
        {
            Define(DRAFTINGITF.CatDrawingViewType.catIsometricView, ModelFile.Numbers(new[] { h1, h2, h3, v1, v2, v3 }));
        }

        public void DefineProjectionView(DRAFTINGITF.DrawingViewGenerativeBehavior reference, DRAFTINGITF.CatProjViewType type)
        {
            Define(DRAFTINGITF.CatDrawingViewType.catProjectionView, type + From(reference));
        }

        /// <summary>A section along the profile (x, y pairs in the reference view's mm).</summary>
        public void DefineSectionView(object[] profile, ref string sectionType, ref string profileType, short side, DRAFTINGITF.DrawingViewGenerativeBehavior reference)
        {
            double[] points = profile.Select(Convert.ToDouble).ToArray();
            if (points.Length < 4 || points.Length % 2 != 0)
            {
                throw new ArgumentException("A section profile needs two or more points, as x, y pairs.");
            }
            Define(sectionType == "SectionCut" ? DRAFTINGITF.CatDrawingViewType.catSectionCutView : DRAFTINGITF.CatDrawingViewType.catSectionView,
                $"{sectionType} {profileType} {side} {ModelFile.Numbers(points)}{From(reference)}");
        }

        public void DefineCircularDetailView(double x, double y, double radius, DRAFTINGITF.DrawingViewGenerativeBehavior reference)
        {
            Define(DRAFTINGITF.CatDrawingViewType.catDetailView, ModelFile.Numbers(new[] { x, y, radius }) + From(reference));
        }

        /// <summary>Generates the view; fails when it is not defined or shows no document.</summary>
        public void Update()
        {
            string view = ((CatiaObject)Parent).Name;
            if (Definition == null)
            {
                throw new InvalidOperationException($"View '{view}' is not defined.");
            }
            if (Model == null)
            {
                throw new InvalidOperationException($"View '{view}' shows no 3D document.");
            }
        }

        /// <summary>Links the target view to the document this view shows, unless it shows one already.</summary>
        public void CopyLinksTo(DRAFTINGITF.DrawingViewGenerativeLinks target)
        {
            var other = (CatiaGenerativeBehavior)target;
            other.Shown = other.Shown ?? Shown;
        }

        internal void Load(DRAFTINGITF.CatDrawingViewType type, CatiaDocument model, string definition)
        {
            ViewType = type;
            Definition = definition.Length > 0 ? definition : null;
            Shown = model is CatiaPartDocument part ? part.Model : (INFITF.AnyObject)(model as CatiaProductDocument)?.Root;
        }

        private void Define(DRAFTINGITF.CatDrawingViewType type, string definition)
        {
            ViewType = type;
            Definition = definition;
        }

        private static string From(DRAFTINGITF.DrawingViewGenerativeBehavior reference) => " of " + ((CatiaObject)reference.Parent).Name;
    }
}
