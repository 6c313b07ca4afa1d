namespace SydeVex.Core.Provisioning
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Находит TORROREX.ini каждой версии Revit Server на машине:
    /// <c>&lt;ProgramData&gt;\Autodesk\Revit Server &lt;год&gt;\Config\TORROREX.ini</c>.
    /// Версия считается установленной, если её файл уже есть или установлен Revit того же года.
    /// </summary>
    public sealed class TorrorexIniLocator
    {
        private const int FirstYear = 2015;
        private static readonly Regex YearPattern = new Regex(@"Revit Server (\d{4})[\\/]", RegexOptions.IgnoreCase);

        private readonly ITorrorexFileSystem _fileSystem;

        public TorrorexIniLocator(ITorrorexFileSystem fileSystem)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        /// <summary>
        /// Перебирает годы с 2015 по следующий. Место с отсутствующим файлом тоже возвращается:
        /// файл не создаётся, вызывающий сообщает о нём, когда туда нужно что-то записать.
        /// </summary>
        public IReadOnlyList<TorrorexIniLocation> FindLocations(string programData, string programFiles)
        {
            var locations = new List<TorrorexIniLocation>();
            int lastYear = DateTime.Now.Year + 1;
            for (int year = FirstYear; year <= lastYear; year++)
            {
                string path = Path.Combine(programData, "Autodesk", "Revit Server " + year, "Config", "TORROREX.ini");
                if (_fileSystem.FileExists(path)
                    || _fileSystem.DirectoryExists(Path.Combine(programFiles, "Autodesk", "Revit " + year)))
                {
                    locations.Add(new TorrorexIniLocation(path, year));
                }
            }

            return locations;
        }

        /// <summary>Год из пути вида <c>...\Revit Server 2024\...</c>.</summary>
        public static bool TryGetYear(string path, out int year)
        {
            Match match = YearPattern.Match(path ?? string.Empty);
            year = match.Success ? int.Parse(match.Groups[1].Value) : 0;
            return match.Success;
        }
    }

    /// <summary>Путь к TORROREX.ini и год версии Revit Server.</summary>
    public sealed class TorrorexIniLocation
    {
        public TorrorexIniLocation(string path, int year)
        {
            Path = path;
            Year = year;
        }

        public string Path { get; }

        public int Year { get; }
    }
}
