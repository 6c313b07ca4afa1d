/*
 * Keeps one device ID per install in a single file and returns it. A readable, non-empty GUID
 * found in the file is reused; otherwise a new one is generated and written back. LoadOrCreate
 * throws only for a blank path, because TryRead and TryWrite turn every I/O failure into a logged
 * warning, so the caller always gets a GUID string. If the write fails, the returned ID exists
 * only in memory and the next call generates a different one.
 */
namespace SydeVex.Core
{
    using System;
    using System.IO;
    using SydeVex.Core.Diagnostics;

    /// <summary>
    /// Стабильный идентификатор установки: один файл на машину, один идентификатор навсегда.
    /// Если файл нечитаемый — создаётся новый. Ошибки ввода-вывода не роняют вызывающего:
    /// идентификатор нужен ради учёта, он не должен ронять плагин на диске только для чтения.
    /// </summary>
    public static class DeviceId
    {
        public static string LoadOrCreate(string filePath, ILogSink log = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Путь к файлу идентификатора не задан.", nameof(filePath));
            }

            // Null here stands for a missing, corrupt, empty-GUID or unreadable file alike, and
            // every one of these leads to a new ID.
            string existing = TryRead(filePath, log);
            if (existing != null)
            {
                log?.Write(LogLevel.Debug, "Идентификатор устройства прочитан: " + existing);
                return existing;
            }

            // This write overwrites a corrupt file. If the write fails, the failure is ignored and
            // the new value is still returned.
            string created = Guid.NewGuid().ToString("D");
            TryWrite(filePath, created, log);
            log?.Write(LogLevel.Info, "Создан идентификатор устройства: " + created);
            return created;
        }

        private static string TryRead(string filePath, ILogSink log)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                // Trim removes a trailing newline or spaces. Re-formatting with D gives the
                // lowercase hyphenated form even when the file held uppercase hex.
                if (Guid.TryParseExact(File.ReadAllText(filePath).Trim(), "D", out Guid parsed)
                    && parsed != Guid.Empty)
                {
                    return parsed.ToString("D");
                }

                log?.Write(LogLevel.Warn, "Файл идентификатора устройства повреждён, будет создан новый: " + filePath);
                return null;
            }
            catch (Exception ex)
            {
                // Только тип ошибки: полное сообщение может нести пути и учётки.
                log?.Write(LogLevel.Warn, "Не удалось прочитать идентификатор устройства: "
                    + ex.GetType().Name + ". Будет создан новый.");
                return null;
            }
        }

        private static void TryWrite(string filePath, string value, ILogSink log)
        {
            try
            {
                // GetDirectoryName gives null or empty for a bare file name, so no folder is
                // created and the file is written relative to the current directory.
                string dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(filePath, value);
            }
            catch (Exception ex)
            {
                log?.Write(LogLevel.Warn, "Не удалось сохранить идентификатор устройства: "
                    + ex.GetType().Name + ". Он будет новым при следующем запуске.");
            }
        }
    }
}
