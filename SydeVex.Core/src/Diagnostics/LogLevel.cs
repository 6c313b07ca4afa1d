namespace SydeVex.Core.Diagnostics
{
    /// <summary>Уровень записи в лог, по возрастанию важности.</summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
