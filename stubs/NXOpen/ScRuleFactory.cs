// Stand-in for Siemens NX's NXOpen.ScRuleFactory: makes the rules that sections and collectors take.
using System.Linq;
using NXOpen.Features;

namespace NXOpen
{
    public class ScRuleFactory
    {
        public SelectionIntentRule CreateRuleFaceDumb(Face[] faces)
        {
            return new SelectionIntentRule(faces);
        }

        public SelectionIntentRule CreateRuleEdgeDumb(Edge[] edges)
        {
            return new SelectionIntentRule(edges);
        }

        public SelectionIntentRule CreateRuleBodyDumb(Body[] bodies)
        {
            return new SelectionIntentRule(bodies);
        }

        public SelectionIntentRule CreateRuleCurveDumbFromPoints(Point[] points)
        {
            return new SelectionIntentRule(points);
        }

        /// <summary>The curves of the features: of a sketch, those that are not reference geometry.</summary>
        public SelectionIntentRule CreateRuleCurveFeature(Feature[] features)
        {
            return new SelectionIntentRule(features.OfType<SketchFeature>()
                .SelectMany(f => f.Sketch.Geometry.OfType<Curve>().Where(c => !c.IsReference)));
        }
    }
}
