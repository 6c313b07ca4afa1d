namespace SydeVex.Core
{
    using System;

    /// <summary>
    /// Идентичность клиента, передаваемая на сервер. Устройство — основной ключ учёта
    /// (два профиля Windows на одной машине выглядят одинаково), машина — человекочитаемый ярлык.
    /// </summary>
    public sealed class ClientIdentity
    {
        public const string DeviceHeader = "X-Torrorex-Device";
        public const string MachineHeader = "X-Torrorex-Machine";
        public const int MaxMachineNameLength = 150;

        public ClientIdentity(string deviceId, string machineName)
        {
            // Формат D — ровно «нормальный» UUID со всеми дефисами, в нижнем регистре.
            if (!Guid.TryParseExact(deviceId, "D", out Guid parsedId) || parsedId == Guid.Empty)
            {
                throw new ArgumentException("Идентификатор устройства должен быть непустым GUID формата D.",
                    nameof(deviceId));
            }

            if (string.IsNullOrWhiteSpace(machineName))
            {
                throw new ArgumentException("Имя компьютера не задано.", nameof(machineName));
            }

            // The length is checked after trimming, so surrounding spaces do not count toward the
            // 150 limit.
            string trimmed = machineName.Trim();
            if (trimmed.Length > MaxMachineNameLength)
            {
                throw new ArgumentException("Имя компьютера слишком длинное.", nameof(machineName));
            }

            // Re-formatting the parsed GUID keeps the stored form canonical whatever case the
            // caller passed in.
            DeviceId = parsedId.ToString("D");
            MachineName = trimmed;
        }

        /// <summary>Стабильный для установки идентификатор (GUID в нижнем регистре, формат D).</summary>
        public string DeviceId { get; }

        public string MachineName { get; }

        /// <summary>Создаёт идентичность со случайным идентификатором устройства.</summary>
        public static ClientIdentity Anonymous(string machineName)
        {
            // The ID is new on every call. It is not stable across runs, unlike the value from
            // DeviceId.LoadOrCreate.
            return new ClientIdentity(Guid.NewGuid().ToString("D"), machineName);
        }
    }
}
