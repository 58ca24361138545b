namespace Briraria.Delo.Meetings.Services.Archive;

/// <summary>
/// Both methods return a stream positioned at zero; the caller disposes it.
/// </summary>
public interface IZipArchiveCreator
{
    /// <param name="zipName">Имя нового архива с расширением zip</param>
    /// <param name="callback">Метод, в котором должно быть вызвано IZipArchive.Write</param>
    /// <returns>Результирующий archive.zip</returns>
    Task<MemoryStream> CreateZipAsync(string zipName, Func<IZipArchiveWriterAsync, Task> callback);

    /// <summary>
    /// Synchronous twin of CreateZipAsync; callback writes happen before compression.
    /// </summary>
    MemoryStream CreateZip(string zipName, Action<IZipArchiveWriter> callback);
}
