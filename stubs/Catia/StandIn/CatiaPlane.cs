// Stand-in for CATIA V5's origin planes of a part (the xy, yz and zx planes of its OriginElements).
namespace Catia
{
    /// <summary>
    /// One of the three planes every part has.
    /// </summary>
    public class CatiaPlane : CatiaObject
    {
        public CatiaPlane(CatiaObject owner, string name, double[] normal)
        {
            Parent = owner;
            Name = name;
            Normal = normal;
        }

        /// <summary>Its unit normal; it passes through the origin.</summary>
        internal double[] Normal { get; }
    }
}
