namespace SydeVex.Core.Diagnostics
{
    /// <summary>Куда библиотека пишет свой лог; хост передаёт собственную реализацию.</summary>
    public interface ILogSink
    {
        void Write(LogLevel level, string message);
    }
}
