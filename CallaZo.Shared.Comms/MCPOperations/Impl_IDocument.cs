/*
 * Declares the document-level operations: querying, opening, activating, closing, creating and
 * saving documents, plus undo, redo and history. Every method takes a JObject of arguments and
 * returns an OperationResult. Its OperationHandler attribute fixes which OperationCollector name
 * the method carries. Most names come from the Document group, with one exception.
 */
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Comms.Attributes;

namespace CallaZo.Shared.Comms.MCPOperations {
    public interface Impl_IDocument {
        [OperationHandler(OperationCollector.DocumentInfo)]
        OperationResult GetDocumentInfo(JObject args);

        /// <summary>
        /// This method carries AssemblyListComponents, a name from the assembly group, yet it is
        /// declared on the document interface. The api_assembly_ prefix of a name therefore does
        /// not show which interface implements it.
        /// </summary>
        [OperationHandler(OperationCollector.AssemblyListComponents)]
        OperationResult ListAssemblyComponents(JObject args);

        [OperationHandler(OperationCollector.DocumentListOpen)]
        OperationResult ListOpenDocuments(JObject args);

        [OperationHandler(OperationCollector.DocumentActivate)]
        OperationResult ActivateDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentOpen)]
        OperationResult OpenDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentClose)]
        OperationResult CloseDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentNewPart)]
        OperationResult NewPartDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentNewAssembly)]
        OperationResult NewAssemblyDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentSaveAs)]
        OperationResult SaveDocumentAs(JObject args);

        [OperationHandler(OperationCollector.DocumentUndo)]
        OperationResult UndoDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentRedo)]
        OperationResult RedoDocument(JObject args);

        [OperationHandler(OperationCollector.DocumentGetHistory)]
        OperationResult GetDocumentHistory(JObject args);
    }
}
