// Stand-in for CATIA V5's Part (MECMOD.Part): its parameters, bodies, sketches and geometrical sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// The part of a part document. Records: <c>Part, name</c>, then its parameters', its geometrical sets' and its
    /// sketches'.
    /// </summary>
    public class CatiaPart : CatiaObject, MECMOD.Part
    {
        private readonly HashSet<INFITF.AnyObject> _inactive = new HashSet<INFITF.AnyObject>();

        public CatiaPart(CatiaPartDocument document, string name)
        {
            Parent = document;
            Name = name;
            ParameterSet = new CatiaParameters(this);
            BodySet = new CatiaBodies(this);
            BodySet.Add(new CatiaBody()).Name = "PartBody";
            GeometricalSets = new CatiaHybridBodies(this);
            OriginElements = new CatiaOriginElements(this);
            HybridShapeFactory = new CatiaHybridShapeFactory(this);
            InWorkObject = BodySet.Items[0];
        }

        internal CatiaParameters ParameterSet { get; }

        internal CatiaBodies BodySet { get; }

        internal CatiaHybridBodies GeometricalSets { get; }

        public KnowledgewareTypeLib.Parameters Parameters => ParameterSet;

        public MECMOD.Bodies Bodies => BodySet;

        public MECMOD.Body MainBody => BodySet.Items[0];

        public MECMOD.HybridBodies HybridBodies => GeometricalSets;

        public MECMOD.OriginElements OriginElements { get; }

        public MECMOD.Factory ShapeFactory => throw new NotSupportedException("The CATIA stand-in has no shape factory.");

        public MECMOD.Factory HybridShapeFactory { get; }

        public INFITF.AnyObject InWorkObject { get; set; }

        public INFITF.Reference CreateReferenceFromObject(INFITF.AnyObject element) => new CatiaReference(element);

        /// <summary>Nothing to rebuild: the stand-in computes no geometry.</summary>
        public void Update()
        {
        }

        public void UpdateObject(INFITF.AnyObject element)
        {
        }

        public bool IsInactive(INFITF.AnyObject element) => _inactive.Contains(element);

        internal IEnumerable<string[]> Records()
        {
            return new[] { new[] { "Part", Name } }.Concat(ParameterSet.Records()).Concat(GeometricalSets.Records())
                .Concat(BodySet.Items.SelectMany(b => b.SketchSet.Records()));
        }

        internal void Load(IList<string[]> records)
        {
            Name = records.FirstOrDefault(r => r[0] == "Part")?[1] ?? Name;
            ParameterSet.Load(records);
            GeometricalSets.Load(records);
            CatiaSketch.Load(this, records);
        }
    }
}
