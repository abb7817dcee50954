namespace CallaZo.Shared.Tools.Basic
{
    /// <summary>
    /// How a document name or path matched the open documents.
    /// </summary>
    public enum DocumentMatchOutcome
    {
        /// <summary>Exactly one document matched.</summary>
        Resolved,

        /// <summary>Several documents matched the same rule: the caller must never pick one.</summary>
        Ambiguous,

        /// <summary>No document matched.</summary>
        NotFound
    }
}
