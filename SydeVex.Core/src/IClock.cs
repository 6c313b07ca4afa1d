namespace SydeVex.Core
{
    using System;

    /// <summary>Источник текущего времени (UTC), подменяемый в тестах.</summary>
    public interface IClock
    {
        DateTimeOffset UtcNow { get; }
    }
}
