/*
 * Declares the list, get and set operations for parameters, each a separate name with its own
 * JObject-in, OperationResult-out method.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IParameters {
        [OperationHandler(OperationCollector.ParametersList)]
        OperationResult ListParameters(JObject args);

        [OperationHandler(OperationCollector.ParametersGet)]
        OperationResult GetParameter(JObject args);

        [OperationHandler(OperationCollector.ParametersSet)]
        OperationResult SetParameter(JObject args);
    }
}
