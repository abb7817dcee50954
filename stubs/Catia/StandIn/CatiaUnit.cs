// Stand-in for CATIA V5's Unit (KnowledgewareTypeLib.Unit) of a parameter.
namespace Catia
{
    /// <summary>
    /// The unit a parameter's value is in, and its factor to the SI (MKS) unit.
    /// </summary>
    public class CatiaUnit : CatiaObject, KnowledgewareTypeLib.Unit
    {
        private readonly double _toMks;

        public CatiaUnit(string name, double toMks)
        {
            Name = name;
            _toMks = toMks;
        }

        public double ConvertToMKS(double value) => value * _toMks;
    }
}
