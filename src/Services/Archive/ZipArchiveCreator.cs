/*
 * Builds a zip archive in memory from files that a callback writes into a temporary folder. Each
 * call creates a randomly named directory under the system temp path, gives the callback a
 * ZipArchiveWriter rooted at its content subfolder, compresses that subfolder into a zip beside it
 * and copies the zip into a MemoryStream. The directory is deleted afterwards, also when an
 * exception is thrown, so only the returned stream outlives the call.
 */
using System.Text;
using Briraria.Delo.Utils;

namespace Briraria.Delo.Meetings.Services.Archive;

public class ZipArchiveCreator : IZipArchiveCreator
{
    /// <summary>
    /// The callback's task must finish all its writes before it completes, because compression
    /// starts right after it; files written later are not in the archive.
    /// </summary>
    public async Task<MemoryStream> CreateZipAsync(string zipName, Func<IZipArchiveWriterAsync, Task> callback)
    {
        return await UseTempDirAsync(async tempDir =>
        {
            var contentDir = Path.Combine(tempDir, "content");
            // The zip sits beside the content folder, not inside it, so it is not compressed into
            // itself.
            var zipPath = Path.Combine(tempDir, zipName);

            var zip = new ZipArchiveWriter(contentDir);
            zip.Init();

            await callback(zip);

            return await CompressDirAsync(contentDir, zipPath);
        });
    }

    public MemoryStream CreateZip(string zipName, Action<IZipArchiveWriter> callback)
    {
        return UseTempDir(tempDir =>
        {
            var contentDir = Path.Combine(tempDir, "content");
            var zipPath = Path.Combine(tempDir, zipName);

            var zip = new ZipArchiveWriter(contentDir);
            zip.Init();

            callback(zip);

            return CompressDir(contentDir, zipPath);
        });
    }

    private static async Task<MemoryStream> CompressDirAsync(string tempDir, string finalZip)
    {
        ZipHelper.CompressDir(tempDir, finalZip, Encoding.UTF8.CodePage);

        var stream = new MemoryStream();
        await using (var fileStream = File.OpenRead(finalZip))
        {
            await fileStream.CopyToAsync(stream);
            // Rewound because CopyToAsync leaves the position at the end; the caller then reads
            // the archive from its first byte.
            stream.Position = 0;

            return stream;
        }
    }
        
    private static MemoryStream CompressDir(string tempDir, string finalZip)
    {
        ZipHelper.CompressDir(tempDir, finalZip, Encoding.UTF8.CodePage);

        var stream = new MemoryStream();
        using (var fileStream = File.OpenRead(finalZip)) 
        {
            fileStream.CopyTo(stream);
            stream.Position = 0;
            return stream;
        }
    }

    /// <summary>
    /// Runs func with a new randomly named directory under the system temp path, and deletes that
    /// directory with everything in it once func finishes or throws.
    /// </summary>
    private static async Task<T> UseTempDirAsync<T>(Func<string, Task<T>> func)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            Directory.CreateDirectory(tempDir);
            return await func(tempDir);
        }
        finally
        {
            // The check covers a failed CreateDirectory, where there is nothing to delete.
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, recursive: true);
            }
        }
    }

    private static T UseTempDir<T>(Func<string, T> func)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            Directory.CreateDirectory(tempDir);
            return func(tempDir);
        }
        finally
        {
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, recursive: true);
            }
        }
    }
}

/// <summary>
/// Writes files under one content directory, taking paths relative to it; the text overloads store
/// the string's UTF-8 bytes.
/// </summary>
internal class ZipArchiveWriter : IZipArchiveWriterAsync
{
    private readonly string _contentDir;
        
    internal ZipArchiveWriter(string contentDir)
    {
        _contentDir = contentDir;
    }

    public void Init()
    {
        if (!Directory.Exists(_contentDir))
        {
            Directory.CreateDirectory(_contentDir);
        }
    }

    public async Task WriteAsync(string localPath, Stream stream)
    {
        await using var fileStream = GetFileStream(localPath);
        await stream.CopyToAsync(fileStream);
    }

    public async Task WriteAsync(string localPath, byte[] bytes)
    {
        await using var fileStream = GetFileStream(localPath);
        await fileStream.WriteAsync(bytes);
    }

    public async Task WriteAsync(string localPath, string text)
    {
        await WriteAsync(localPath, Encoding.UTF8.GetBytes(text));
    }

    public void Write(string localPath, Stream stream)
    {
        using var fileStream = GetFileStream(localPath);
        // Copies from the stream's current position to its end.
        stream.CopyTo(fileStream);
    }

    public void Write(string localPath, byte[] bytes)
    {
        using var fileStream = GetFileStream(localPath);
        fileStream.Write(bytes);
    }

    public void Write(string localPath, string text)
    {
        Write(localPath, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Creates the parent folder of localPath, not localPath itself: for "docs/a.txt" it creates
    /// content/docs.
    /// </summary>
    public void CreateDirectory(string localPath)
    {
        // Path.Combine would drop the content directory for a rooted path, so such paths are
        // refused.
        if (Path.IsPathRooted(localPath))
        {
            throw new ArgumentException("Локальный путь является глобальным");
        }

        var filePath = Path.Combine(_contentDir, localPath);
        var dirName = Path.GetDirectoryName(filePath);
        if (!Directory.Exists(dirName))
        {
            Directory.CreateDirectory(dirName);
        }
    }

    private FileStream GetFileStream(string localPath)
    {
        CreateDirectory(localPath);

        var filePath = Path.Combine(_contentDir, localPath);
        // FileMode.Create truncates an existing file, so writing the same localPath twice keeps
        // only the last content.
        var fileStream = new FileStream(filePath, FileMode.Create);

        return fileStream;
    }
}
