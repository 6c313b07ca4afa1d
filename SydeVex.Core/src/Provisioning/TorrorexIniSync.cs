namespace SydeVex.Core.Provisioning
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Правила TORROREX.ini: по одному имени сервера в строке. Приложение дописывает нужные имена и
    /// убирает только те, что добавило само; строки пользователя остаются как есть и где есть.
    /// </summary>
    public static class TorrorexIniSync
    {
        /// <summary>
        /// Имена без пробелов по краям; пустые и не похожие на имя хоста или адрес отброшены, чтобы имя
        /// не могло разорвать строку или добавить новую; повторы (без учёта регистра) отброшены.
        /// </summary>
        public static IReadOnlyList<string> ValidNames(IEnumerable<string> names)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var valid = new List<string>();
            foreach (string name in names)
            {
                string trimmed = name?.Trim();
                if (!string.IsNullOrEmpty(trimmed) && trimmed.All(IsNameChar) && seen.Add(trimmed))
                {
                    valid.Add(trimmed);
                }
            }

            return valid;
        }

        /// <summary>
        /// Удаляет строки с ранее добавленными именами, которые больше не нужны, и дописывает нужные
        /// имена, которых в файле нет. Своими считаются дописанные сейчас и прежние свои, что остались
        /// в файле; имя, которое пользователь записал сам, своим не становится.
        /// </summary>
        public static TorrorexIniSyncResult Reconcile(IReadOnlyList<string> lines, IReadOnlyList<string> desired,
            IReadOnlyList<string> previousOwned)
        {
            var wanted = new HashSet<string>(desired, StringComparer.OrdinalIgnoreCase);
            var ownedBefore = new HashSet<string>(previousOwned, StringComparer.OrdinalIgnoreCase);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string line in lines)
            {
                string name = line.Trim();
                if (ownedBefore.Contains(name) && !wanted.Contains(name))
                {
                    continue;
                }

                result.Add(line);
                present.Add(name);
            }

            List<string> owned = previousOwned.Where(present.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A desired name is appended once, and only where no line holds it yet, so it is never
            // one of the previously owned names kept above.
            foreach (string name in desired)
            {
                if (present.Add(name))
                {
                    result.Add(name);
                    owned.Add(name);
                }
            }

            return new TorrorexIniSyncResult(!result.SequenceEqual(lines, StringComparer.Ordinal), result, owned);
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_';
        }
    }

    /// <summary>Итог <see cref="TorrorexIniSync.Reconcile"/>.</summary>
    public sealed class TorrorexIniSyncResult
    {
        public TorrorexIniSyncResult(bool changed, IReadOnlyList<string> lines, IReadOnlyList<string> ownedNames)
        {
            Changed = changed;
            Lines = lines;
            OwnedNames = ownedNames;
        }

        /// <summary>Строки отличаются от исходных.</summary>
        public bool Changed { get; }

        public IReadOnlyList<string> Lines { get; }

        /// <summary>Имена в файле, которые приложение добавило само и может потом убрать.</summary>
        public IReadOnlyList<string> OwnedNames { get; }
    }
}
