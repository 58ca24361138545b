using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Blob;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace Briraria.Delo.Meetings.Services.Archive
{
    /// <summary>
    /// Класс для создания временного архива
    /// </summary>
    public class ZipArchiveBuilder : IDisposable
    {
        /// <summary>
        /// The constructor is private, so every builder comes from Create and always has its temp
        /// directory.
        /// </summary>
        private ZipArchiveBuilder(FileDeleteHelperService fileDeleteHelperService) =>
            _fileDeleteHelperService = fileDeleteHelperService;

        /// <summary> Создаёт новый архив </summary>
        public static ZipArchiveBuilder Create(FileDeleteHelperService fileDeleteHelperService)
        {
            var builder = new ZipArchiveBuilder(fileDeleteHelperService);
            builder.CreateTempDir();
            return builder;
        }

        /// <summary> Создаём временую директорию </summary>
        private void CreateTempDir()
        {
            // A random name under the temp path keeps concurrent builders apart.
            var path = Path.GetRandomFileName();
            _tempDir = Path.Combine(Path.GetTempPath(), path);
            Directory.CreateDirectory(_tempDir);
            var contentDirPath = Path.Combine(_tempDir, "content");
            if (!Directory.Exists(contentDirPath))
            {
                Directory.CreateDirectory(contentDirPath);
            }
            // The "content" subfolder is the archive root. Only its contents are zipped, not the
            // folder itself.
            _contentDir = contentDirPath;
        }

        private readonly FileDeleteHelperService _fileDeleteHelperService;

        private bool _disposed;

        private string _tempDir;

        private string _contentDir;

        /// <summary> Освобождаем ресурсы </summary>
        public void Dispose()
        {
            // Dispose may be called more than once. Only the first call deletes anything.
            if (_disposed)
            {
                return;
            }

            // This removes the whole temp tree with every written file. The archive from Compress
            // is in the temp root, outside this tree, so it outlives disposal.
            _fileDeleteHelperService.DeleteDirectory(_tempDir);
            _disposed = true;
        }

        /// <summary> Сжимаем файлы в архив </summary>
        /// <param name="encoding">кодировка файлов в архиве</param>
        public Stream Compress(Encoding encoding = null)
        {
            // The encoding applies to entry names in the archive, not to file contents.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            // генерируем имя архива
            var archiveName = $"ZipResult-{Guid.NewGuid()}.zip";
            var tempFolder = Path.GetTempPath();
            var archivePath = Path.Combine(tempFolder, archiveName);

            // создаём архив
            CreateArchive(_contentDir, archivePath, encoding);

            // открываем поток с содержимым архива
            return new TempFileStreamWrapper(archivePath, FileMode.Open, FileAccess.Read, _fileDeleteHelperService);
        }

        /// <summary> Создаёт архив со всем содержимым папки </summary>
        /// <param name="directory">Папка с файлами</param>
        /// <param name="zipName">Имя zip архива</param>
        /// <param name="encoding">кадировка файлов в архиве</param>
        private static void CreateArchive(String directory, String zipName, Encoding encoding) {
            // CreateFromDirectory throws if the destination already exists.
            if (File.Exists(zipName)) {
                File.Delete(zipName);
            }

            try {
                ZipFile.CreateFromDirectory(directory, zipName, CompressionLevel.Optimal, false, encoding);
            } catch (Exception) {
                // A partial archive is removed before the error is rethrown.
                if (File.Exists(zipName)) {
                    File.Delete(zipName);
                }

                throw;
            }
        }

        /// <summary> Пишет файл по локальному пути архива </summary>
        /// <param name="localPath">Локальный путь файла из корня архива</param>
        /// <param name="stream">Поток</param>
        public void Write(string localPath, Stream stream)
        {
            // The path is checked before anything touches the disk.
            ValidateLocalPath(localPath);

            // FileMode.Create truncates, so writing the same path twice keeps only the second
            // content.
            using var fileStream = GetFileStream(localPath);
            stream.CopyTo(fileStream);
        }

        /// <summary> Пишет файл по локальному пути архива </summary>
        /// <param name="localPath">Локальный путь файла из корня архива</param>
        /// <param name="bytes">Массив байт</param>
        public void Write(string localPath, byte[] bytes)
        {
            ValidateLocalPath(localPath);

            using var fileStream = GetFileStream(localPath);
            fileStream.Write(bytes);
        }

        /// <summary> Пишет файл по локальному пути архива </summary>
        /// <param name="localPath">Локальный путь файла из корня архива</param>
        /// <param name="text">Строка</param>
        public void Write(string localPath, string text) =>
            Write(localPath, Encoding.UTF8.GetBytes(text));

        /// <summary> Пишет файл по локальному пути архива </summary>
        /// <param name="localPath">Локальный путь файла из корня архива</param>
        /// <param name="stream">Поток</param>
        public async Task WriteAsync(string localPath, Stream stream)
        {
            ValidateLocalPath(localPath);

            await using var fileStream = GetFileStream(localPath);
            await stream.CopyToAsync(fileStream);
        }

        /// <summary> Пишет файл по локальному пути архива </summary>
        /// <param name="localPath">Локальный путь файла из корня архива</param>
        /// <param name="bytes">Массив байт</param>
        public async Task WriteAsync(string localPath, byte[] bytes)
        {
            ValidateLocalPath(localPath);

            await using var fileStream = GetFileStream(localPath);
            await fileStream.WriteAsync(bytes);
        }

        /// <summary> Пишет файл по локальному пути архива </summary>
        /// <param name="localPath">Локальный путь файла из корня архива</param>
        /// <param name="text">Строка</param>
        public async Task WriteAsync(string localPath, string text) =>
            await WriteAsync(localPath, Encoding.UTF8.GetBytes(text));

        /// <summary> Создаёт папки в архиве по путу </summary>
        /// <param name="localPath">Путь в архиве</param>
        public void CreateDirectory(string localPath)
        {
            ValidateLocalPath(localPath);

            // Only the directory part is created. "docs/a.txt" creates "docs"; "docs/x" also
            // creates only "docs".
            var directory = Path.GetDirectoryName(Path.Combine(_contentDir, localPath));
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary> Получаем объект потока файла </summary>
        /// <param name="localPath">Локальный путь</param>
        private FileStream GetFileStream(string localPath)
        {
            CreateDirectory(localPath);
            return new FileStream(Path.Combine(_contentDir, localPath), FileMode.Create, FileAccess.Write);
        }

        /// <summary> Проверяем переданный локальный путь </summary>
        /// <param name="localPath">Локальный путь</param>
        private void ValidateLocalPath(string localPath)
        {
            // A rooted path would make Path.Combine drop the content directory and write outside
            // the archive root.
            if (Path.IsPathRooted(localPath))
            {
                throw new ArgumentException("Локальный путь является глобальным");
            }

            // Writing after Dispose would recreate files in a deleted tree.
            if (_disposed)
            {
                throw new Exception("Ресурсы архива уже были освобождены");
            }
        }
    }
}
