namespace CallaZo.Shared.Tools.Basic
{
    /// <summary>
    /// Outcome of the pre-SaveAs check of a target path.
    /// </summary>
    public enum SaveTargetDecision
    {
        /// <summary>The target does not exist, or overwriting it was allowed.</summary>
        Allowed,

        /// <summary>The target exists and allow_overwrite was not given.</summary>
        RefusedTargetExists
    }
}
