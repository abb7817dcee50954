// Stand-in for CATIA V5's Reference (INFITF.Reference): an object, or a named path, that features and
// constraints refer to.
namespace Catia
{
    /// <summary>
    /// A reference to an object of the model, or to the path it was created from.
    /// </summary>
    public class CatiaReference : CatiaObject, INFITF.Reference
    {
        public CatiaReference(INFITF.AnyObject target)
        {
            Target = target;
            Name = target?.Name;
        }

        public CatiaReference(string path)
        {
            Name = path;
        }

        /// <summary>The object referred to; null for a reference made from a path.</summary>
        internal INFITF.AnyObject Target { get; }

        public string DisplayName => Name;
    }
}
