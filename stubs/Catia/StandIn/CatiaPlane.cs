// Stand-in for CATIA V5's origin planes of a part (the xy, yz and zx planes of its OriginElements).
namespace Catia
{
    /// <summary>
    /// One of the three planes every part has.
    /// </summary>
    public class CatiaPlane : CatiaObject
    {
        public CatiaPlane(CatiaObject owner, string name)
        {
            Parent = owner;
            Name = name;
        }
    }
}
