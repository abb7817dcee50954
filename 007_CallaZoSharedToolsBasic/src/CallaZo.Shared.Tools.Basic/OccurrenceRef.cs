namespace CallaZo.Shared.Tools.Basic
{
    /// <summary>
    /// Универсальный носитель пары «имя экземпляра + локальный путь до его восстановленного базового файла (.f3z / part)».
    /// v1.1.0. Используется как транспорт для reorder_occurrences без привязки к конкретному адаптеру.
    /// </summary>
    public sealed class OccurrenceRef
    {
        public string OccurrenceName { get; set; }
        public string LocalPath { get; set; }

        public OccurrenceRef()
        {
        }
    }

    /// <summary>
    /// v1.3.2: чистая дедупликация и детерминированная сортировка переданных в reorder_occurrences
    /// INTENT-структур. Без COM, disk, IO — отсюда независимо тестируется.
    /// </summary>
    public static class OccurrenceRefBuilder
    {
        /// <summary>
        /// Hard cap на количество переставляемых INTENT-структур за один вызов reorder_occurrences.
        /// </summary>
        public const int MaxOccurrences = 5000;

        /// <summary>
        /// Очищает сырой список <paramref name="raw"/>:
        /// 1) нормализует пути (trim, обратные слэши в прямые);
        /// 2) отбрасывает записи с пустым именем или путём;
        /// 3) устраняет дубликаты по ключу (имя экземпляра, путь);
        /// 4) сортирует детерминированно — по пути, затем по имени — через ordinal-сравнение.
        /// Если после очистки осталось более <see cref="MaxOccurrences"/> записей, хвост отбрасывается
        /// и количество отброшенных возвращается в <paramref name="droppedForCap"/>.
        /// </summary>
        public static System.Collections.Generic.List<OccurrenceRef> Build(
            System.Collections.Generic.IEnumerable<OccurrenceRef> raw,
            out int droppedForCap)
        {
            droppedForCap = 0;
            var result = new System.Collections.Generic.List<OccurrenceRef>();
            if (raw == null)
            {
                return result;
            }

            var seen = new System.Collections.Generic.HashSet<System.Tuple<string, string>>();

            foreach (var item in raw)
            {
                if (item == null)
                {
                    continue;
                }
                var name = Trim(item.OccurrenceName);
                var path = NormalizePath(item.LocalPath);
                if (name.Length == 0 || path.Length == 0)
                {
                    continue;
                }
                var key = System.Tuple.Create(name, path);
                if (!seen.Add(key))
                {
                    continue;
                }
                result.Add(new OccurrenceRef { OccurrenceName = name, LocalPath = path });
            }

            result.Sort(CompareByPathThenName);

            if (result.Count > MaxOccurrences)
            {
                droppedForCap = result.Count - MaxOccurrences;
                result.RemoveRange(MaxOccurrences, droppedForCap);
            }

            return result;
        }

        private static int CompareByPathThenName(OccurrenceRef left, OccurrenceRef right)
        {
            var pathCmp = string.CompareOrdinal(left.LocalPath, right.LocalPath);
            if (pathCmp != 0)
            {
                return pathCmp;
            }
            return string.CompareOrdinal(left.OccurrenceName, right.OccurrenceName);
        }

        private static string Trim(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }

        private static string NormalizePath(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return value.Replace('\\', '/').Trim();
        }
    }
}
