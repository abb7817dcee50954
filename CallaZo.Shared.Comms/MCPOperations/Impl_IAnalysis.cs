/*
 * Declares five analysis operations, each taking its arguments as one JObject and returning an
 * OperationResult. The OperationHandler attribute on each method records the matching
 * api_analysis_* constant from OperationCollector as metadata on that method.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IAnalysis {
        [OperationHandler(OperationCollector.AnalysisMassProperties)]
        OperationResult GetMassProperties(JObject args);

        [OperationHandler(OperationCollector.AnalysisBoundingBox)]
        OperationResult GetBoundingBox(JObject args);

        [OperationHandler(OperationCollector.AnalysisMeasureDistance)]
        OperationResult MeasureDistance(JObject args);

        [OperationHandler(OperationCollector.AnalysisCheckInterference)]
        OperationResult CheckInterference(JObject args);

        [OperationHandler(OperationCollector.AnalysisDraftAngle)]
        OperationResult AnalyzeDraftAngle(JObject args);
    }
}
