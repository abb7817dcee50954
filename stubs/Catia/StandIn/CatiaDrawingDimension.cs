// Stand-in for CATIA V5's DrawingDimension (DRAFTINGITF): a dimension generated in a view.
namespace Catia
{
    /// <summary>
    /// A dimension: named after the model parameter it shows, with that parameter's value.
    /// </summary>
    public class CatiaDrawingDimension : CatiaObject
    {
        public CatiaDrawingDimension(string name, string value)
        {
            Name = name;
            Value = value;
        }

        internal string Value { get; }
    }
}
