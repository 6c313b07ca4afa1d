namespace SydeVex.Core.Provisioning
{
    /// <summary>
    /// Проверки существования, которых достаточно для поиска TORROREX.ini; чтение и запись файла
    /// остаются у хоста.
    /// </summary>
    public interface ITorrorexFileSystem
    {
        bool DirectoryExists(string path);

        bool FileExists(string path);
    }
}
