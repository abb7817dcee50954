namespace CallaZo.Shared.Tools.Basic
{
    /// <summary>
    /// Иммутабельный результат оценки пары (source, target) перед SaveAs.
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

        /// <summary>Решение.</summary>
        public SaveTargetDecision Decision { get; private set; }

        /// <summary>Целевой путь существует как файл.</summary>
        public bool TargetExists { get; private set; }

        /// <summary>
        /// Целевой путь совпадает с source.
        /// </summary>
        public bool IsInPlace { get; private set; }

        /// <summary>
        /// Директория целевого пути отсутствует. Информационный флаг: "сохранение создаст директорию".
        /// </summary>
        public bool DirectoryMissing { get; private set; }

        /// <summary>
        /// Директория целевого пути; пустая строка, если не задана.
        /// </summary>
        public string TargetDirectory { get; private set; }

        /// <summary>
        /// Удобный флаг: можно ли продолжать выполнение SaveAs без дополнительного подтверждения хоста.
        /// </summary>
        public bool IsAllowed
        {
            get { return Decision == SaveTargetDecision.Allowed; }
        }
    }
}
