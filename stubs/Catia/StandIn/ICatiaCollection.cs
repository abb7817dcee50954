// Stand-in for CATIA V5: what deleting through the selection removes objects from.
namespace Catia
{
    /// <summary>
    /// A collection of the stand-in that objects can be removed from.
    /// </summary>
    public interface ICatiaCollection
    {
        /// <summary>Removes <paramref name="item"/>; false when it is not in the collection.</summary>
        bool Remove(CatiaObject item);
    }
}
