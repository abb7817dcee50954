/*
 * Declares eight assembly operations with one shared shape: arguments arrive as a JObject and the
 * result comes back as an OperationResult. Each method's OperationHandler attribute ties it to one
 * api_assembly_* constant. Renaming a method leaves the operation name it carries unchanged, while
 * editing the constant changes that name.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IAssembly {
        [OperationHandler(OperationCollector.AssemblyAddComponent)]
        OperationResult AddComponentToAssembly(JObject args);

        [OperationHandler(OperationCollector.AssemblyMoveComponent)]
        OperationResult MoveComponent(JObject args);

        [OperationHandler(OperationCollector.AssemblyAddConstraint)]
        OperationResult AddConstraint(JObject args);

        [OperationHandler(OperationCollector.AssemblyListConstraints)]
        OperationResult ListConstraints(JObject args);

        /// <summary>
        /// Suppressing and unsuppressing are separate operations with separate names, so each has
        /// its own method instead of a flag inside args.
        /// </summary>
        [OperationHandler(OperationCollector.AssemblySuppressOccurrence)]
        OperationResult SuppressOccurrence(JObject args);

        [OperationHandler(OperationCollector.AssemblyUnsuppressOccurrence)]
        OperationResult UnsuppressOccurrence(JObject args);

        [OperationHandler(OperationCollector.AssemblyAddIrConstraint)]
        OperationResult AddIrConstraint(JObject args);

        [OperationHandler(OperationCollector.AssemblySetOccurrenceColor)]
        OperationResult AssemblySetOccurrenceColor(JObject args);
    }
}
