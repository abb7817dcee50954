// Stand-in for CATIA V5's Bodies collection of a part (MECMOD.Bodies).
namespace Catia
{
    /// <summary>
    /// The bodies of a part; the first is the main body, <c>PartBody</c>.
    /// </summary>
    public class CatiaBodies : CatiaCollection<CatiaBody>, MECMOD.Bodies
    {
        public CatiaBodies(CatiaPart part) : base(part)
        {
        }

        public MECMOD.Body Item(ref object index) => Find(index);

        public MECMOD.Body Add() => Add(new CatiaBody(), "Body");
    }
}
