/*
 * Adds awaitable counterparts of the stream, byte and text writes of IZipArchiveWriter.
 */
namespace Briraria.Delo.Meetings.Services.Archive;

public interface IZipArchiveWriterAsync : IZipArchiveWriter
{
    Task WriteAsync(string localPath, Stream stream);

    Task WriteAsync(string localPath, byte[] bytes);

    Task WriteAsync(string localPath, string text);
}
