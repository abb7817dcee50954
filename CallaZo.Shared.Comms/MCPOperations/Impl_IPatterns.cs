/*
 * Declares rectangular, circular and mirror patterning. CreateMirrorFeature carries the
 * PatternMirror name, so mirroring sits in the pattern group.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IPatterns {
        [OperationHandler(OperationCollector.PatternRectangular)]
        OperationResult CreateRectangularPattern(JObject args);

        [OperationHandler(OperationCollector.PatternCircular)]
        OperationResult CreateCircularPattern(JObject args);

        [OperationHandler(OperationCollector.PatternMirror)]
        OperationResult CreateMirrorFeature(JObject args);
    }
}
