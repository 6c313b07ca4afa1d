namespace SydeVex.Core.Diagnostics
{
    /// <summary>Лог, который всё отбрасывает: замена, когда хост свой лог не передал.</summary>
    public sealed class NullLogSink : ILogSink
    {
        public static readonly NullLogSink Instance = new NullLogSink();

        private NullLogSink()
        {
        }

        public void Write(LogLevel level, string message)
        {
        }
    }
}
