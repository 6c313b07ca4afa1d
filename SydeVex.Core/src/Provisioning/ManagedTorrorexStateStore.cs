namespace SydeVex.Core.Provisioning
{
    using System;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// Хранит <see cref="ManagedTorrorexState"/> в JSON в папке данных пользователя,
    /// <c>&lt;LocalApplicationData&gt;\ELTENO\Access</c>, рядом с tokens.dat.
    /// </summary>
    public sealed class ManagedTorrorexStateStore
    {
        private readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELTENO", "Access", "torrorex-state.json");

        /// <summary>Пустое состояние, пока файла нет; повреждённый файл — исключение.</summary>
        public ManagedTorrorexState Load()
        {
            if (!File.Exists(_path))
            {
                return new ManagedTorrorexState();
            }

            return JsonConvert.DeserializeObject<ManagedTorrorexState>(File.ReadAllText(_path))
                ?? throw new InvalidDataException("Файл состояния TORROREX.ini пуст: " + _path);
        }

        public void Save(ManagedTorrorexState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(state, Formatting.Indented));
        }
    }
}
