// Stand-in for CATIA V5's HybridBodies collection of a part (MECMOD.HybridBodies): its geometrical sets.
namespace Catia
{
    /// <summary>
    /// The geometrical sets of a part.
    /// </summary>
    public class CatiaHybridBodies : CatiaCollection<CatiaHybridBody>, MECMOD.HybridBodies
    {
        public CatiaHybridBodies(CatiaPart part) : base(part)
        {
        }

        public MECMOD.HybridBody Item(ref object index) => Find(index);

        public MECMOD.HybridBody Add() => Add(new CatiaHybridBody(), "Geometrical Set");
    }
}
