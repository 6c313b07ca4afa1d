namespace SydeVex.Core.Provisioning
{
    using System;
    using System.Collections.Generic;

    /// <summary>Какие имена приложение добавило в какой TORROREX.ini (путь без учёта регистра).</summary>
    public sealed class ManagedTorrorexState
    {
        public Dictionary<string, ManagedTorrorexFile> Files { get; } =
            new Dictionary<string, ManagedTorrorexFile>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Имена, добавленные приложением в один файл.</summary>
    public sealed class ManagedTorrorexFile
    {
        public IReadOnlyList<string> OwnedNames { get; set; } = new List<string>();
    }
}
