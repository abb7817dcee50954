namespace CallaZo.Shared.Tools.Basic
{
    /// <summary>
    /// Immutable result of checking a (source, target) pair before SaveAs.
    /// </summary>
    public class SaveTargetEvaluation
    {
        internal SaveTargetEvaluation(
            SaveTargetDecision decision,
            bool targetExists,
            bool isInPlace,
            bool directoryMissing,
            string targetDirectory)
        {
            Decision = decision;
            TargetExists = targetExists;
            IsInPlace = isInPlace;
            DirectoryMissing = directoryMissing;
            TargetDirectory = targetDirectory ?? string.Empty;
        }

        /// <summary>The decision.</summary>
        public SaveTargetDecision Decision { get; private set; }

        /// <summary>The target path exists as a file.</summary>
        public bool TargetExists { get; private set; }

        /// <summary>
        /// The target path is the source path.
        /// </summary>
        public bool IsInPlace { get; private set; }

        /// <summary>
        /// The target path's folder does not exist. Informational: "saving will create the folder".
        /// </summary>
        public bool DirectoryMissing { get; private set; }

        /// <summary>
        /// The target path's folder; empty when none is given.
        /// </summary>
        public string TargetDirectory { get; private set; }

        /// <summary>
        /// Convenience flag: whether SaveAs may go on without further confirmation from the host.
        /// </summary>
        public bool IsAllowed
        {
            get { return Decision == SaveTargetDecision.Allowed; }
        }
    }
}
