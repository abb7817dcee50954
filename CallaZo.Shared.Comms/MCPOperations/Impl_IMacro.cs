/*
 * Declares five macro operations, listing, running, creating, reading code and deleting, in the
 * same order as the Macro constants. Each takes a JObject and returns an OperationResult.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IMacro {
        [OperationHandler(OperationCollector.MacroList)]
        OperationResult ListMacros(JObject args);

        [OperationHandler(OperationCollector.MacroRun)]
        OperationResult RunMacro(JObject args);

        [OperationHandler(OperationCollector.MacroCreate)]
        OperationResult CreateMacro(JObject args);

        [OperationHandler(OperationCollector.MacroGetCode)]
        OperationResult GetMacroCode(JObject args);

        [OperationHandler(OperationCollector.MacroDelete)]
        OperationResult DeleteMacro(JObject args);
    }
}
