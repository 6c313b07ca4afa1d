namespace SydeVex.Core
{
    using System;

    /// <summary>
    /// <see cref="IClock"/> поверх системных часов (UTC). Состояния нет, поэтому хватает
    /// одного общего <see cref="Instance"/>.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// The constructor is private, so this shared instance is the only one.
        /// </summary>
        public static readonly SystemClock Instance = new SystemClock();

        private SystemClock()
        {
        }

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
