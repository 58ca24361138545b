// Stand-in for the platform's blob storage: handles, blob info, the business blob API base, the
// stream accessor, MIME mapping and the host's blob download entry. Contents live in delo_blob.
using System.Linq.Expressions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Blob.Web.Services;
using Briraria.Platform.Storage.Middleware;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Blob
{
    public abstract class Handle;

    /// <summary>
    /// Points at the delo_blob row with this key.
    /// </summary>
    public class BlobHandle(long isnBlob) : Handle
    {
        public long IsnBlob { get; } = isnBlob;
    }

    public class BlobInfo
    {
        /// <summary>
        /// The stand-in reads blobs through the Uri alone.
        /// </summary>
        public BlobInfo(Handle handle)
        {
        }

        public DbUri? Uri { get; init; }

        public string? FileName { get; init; }

        public string? ContentType { get; init; }
    }

    /// <summary>
    /// What a client sends to download a blob: the key values of the entity that holds it.
    /// </summary>
    public class BlobLoadClientHandle
    {
        public object PKValues { get; init; } = null!;
    }

    public interface IBusinessBlobApi
    {
        Task<BlobInfo> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext);
    }

    public interface IHandleStreamAccessor
    {
        Task<Stream> GetStreamAsync(BlobHandle handle, IMiddlewareContext context);
    }

    public class HandleStreamAccessor(DataContext dataContext) : IHandleStreamAccessor
    {
        public async Task<Stream> GetStreamAsync(BlobHandle handle, IMiddlewareContext context) =>
            new MemoryStream((await dataContext.DeloBlobs.Where(b => b.IsnBlob == handle.IsnBlob)
                .Select(b => b.Contents).SingleAsync(context.CancellationToken))!);
    }

    /// <summary>
    /// The host's blob download entry: the registered API names the blob, its Uri gives the bytes.
    /// </summary>
    public static class BlobDownload
    {
        public static async Task<(BlobInfo Info, byte[]? Contents)> DownloadBlobAsync(this IServiceProvider provider,
            BlobLoadClientHandle clientHandle, IMiddlewareContext context)
        {
            var info = await provider.GetRequiredService<IBusinessBlobApi>().GetBlobInfoAsync(clientHandle, context);
            return (info, await provider.GetRequiredService<DataContext>().ReadBlobAsync(info.Uri!, context.CancellationToken));
        }
    }
}

namespace Briraria.Platform.Storage.Blob.BlobUris
{
    /// <summary>
    /// A blob stored in a column of a table row.
    /// </summary>
    public class DbUri
    {
        public string TableName { get; init; } = null!;

        public string ColumnName { get; init; } = null!;

        public string[] PKColumns { get; init; } = null!;

        public object[] PKValues { get; init; } = null!;

        public bool CreateNewOnSave { get; init; }
    }
}

namespace Briraria.Platform.Storage.Blob.Web.Services
{
    public interface IMimeMappingService
    {
        string GetContentType(string fileName);
    }

    public class MimeMappingService : IMimeMappingService
    {
        private readonly FileExtensionContentTypeProvider _provider = new();

        public string GetContentType(string fileName) =>
            _provider.TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream";
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Blob.BusinessBlobApis
{
    /// <summary>
    /// A blob API over entities of type T. The handle expression names the entity's blob; the
    /// stand-in reads blobs only through the Uri of the blob info.
    /// </summary>
    public abstract class DeloBusinessBlobApiBase<T>(IMimeMappingService mimeMappingService,
        Expression<Func<T, Handle>> handleExpression) : IBusinessBlobApi
    {
        protected virtual bool IsNullHandle(T entity) => handleExpression.Compile()(entity) == null;

        protected abstract Task<T> GetEntityAsync(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext);

        protected abstract Task<BlobInfo> GetBlobInfoAsync(T entity, IMiddlewareContext middlewareContext);

        protected string ConvertFileExtToMimeType(string fileName) => mimeMappingService.GetContentType(fileName);

        public async Task<BlobInfo> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext) =>
            await GetBlobInfoAsync(await GetEntityAsync(clientHandle, middlewareContext), middlewareContext);
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Blob
{
    /// <summary>
    /// A read stream over a temporary file that deletes the file when disposed.
    /// </summary>
    public class TempFileStreamWrapper : FileStream
    {
        private readonly string _path;
        private readonly FileDeleteHelperService _fileDeleteHelperService;

        public TempFileStreamWrapper(string path, FileMode mode, FileAccess access,
            FileDeleteHelperService fileDeleteHelperService) : base(path, mode, access)
        {
            _path = path;
            _fileDeleteHelperService = fileDeleteHelperService;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _fileDeleteHelperService.DeleteFile(_path);
        }
    }
}
