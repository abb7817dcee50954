// Stand-in for CATIA V5's Limit (PARTITF.Limit) of a prism or hole: how far it goes.
namespace Catia
{
    /// <summary>
    /// A limit of a feature, kept in the feature: its mode and its length.
    /// </summary>
    public class CatiaLimit : CatiaObject, PARTITF.Limit
    {
        private readonly string _key;

        public CatiaLimit(CatiaShape shape, string key)
        {
            Parent = shape;
            Name = key;
            _key = key;
        }

        private CatiaShape Shape => (CatiaShape)Parent;

        /// <summary>
        /// Only settable here; CATIA's LimitMode can also be read.
        /// </summary>
        public PARTITF.CatLimitMode LimitMode
        {
            set => Shape.Settings[_key + "Mode"] = value.ToString();
        }

        public KnowledgewareTypeLib.Length Dimension => Shape.Dimensions[_key];
    }
}
