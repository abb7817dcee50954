// Stand-in for CATIA V5's SelectedElement (INFITF.SelectedElement).
namespace Catia
{
    /// <summary>
    /// One selected object, its reference and its CATIA type.
    /// </summary>
    public class CatiaSelectedElement : CatiaObject, INFITF.SelectedElement
    {
        public CatiaSelectedElement(CatiaSelection selection, INFITF.AnyObject value)
        {
            Parent = selection;
            Value = value;
            Name = value?.Name;
        }

        public INFITF.AnyObject Value { get; }

        public INFITF.Reference Reference => Value as INFITF.Reference ?? new CatiaReference(Value);

        public string Type => (Value as CatiaObject)?.TypeName;
    }
}
