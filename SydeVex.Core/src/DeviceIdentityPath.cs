namespace SydeVex.Core
{
    using System;
    using System.IO;

    /// <summary>
    /// Где живёт файл идентификатора: в локальных данных приложения Windows.
    /// Путь собирается отсюда один раз и передаётся плагину снаружи, чтобы логика
    /// идентификатора жила в тестах, а не в хосте.
    /// </summary>
    public static class DeviceIdentityPath
    {
        public static string ForLocalApplicationData(string localApplicationData)
        {
            if (string.IsNullOrWhiteSpace(localApplicationData))
            {
                throw new ArgumentException("Каталог локальных данных не задан.", nameof(localApplicationData));
            }

            // The resulting path is <localApplicationData>\ELTENO\Identity\device.id. Changing
            // any segment gives every install a new device ID.
            return Path.Combine(localApplicationData, "ELTENO", "Identity", "device.id");
        }
    }
}
