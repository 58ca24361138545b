/*
 * Writes files and folders by path relative to an archive's root, taking streams, bytes or text.
 */
namespace Briraria.Delo.Meetings.Services.Archive;

public interface IZipArchiveWriter
{
    void Write(string localPath, Stream stream);

    void Write(string localPath, byte[] bytes);

    void Write(string localPath, string text);
        
    void CreateDirectory(string localPath);
}
