/*
 * Serves an opinion's signature as a downloadable blob. The base class receives SignContents as
 * the selector for the blob handle. GetEntityAsync loads the opinion by the key in the client
 * handle. GetBlobInfoAsync turns the opinion's Sign value into a database blob URI, a file name
 * and a MIME type. IsNullHandle and the guard in GetBlobInfoAsync both treat an opinion without
 * Sign as having no signature.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Services.Blob.BusinessBlobApis;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.Web.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Delo.Meetings.Helpers;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Meetings.Services.Blob.BusinessBlobApis
{
    public class MtgOpinionBusinessBlobApi : DeloBusinessBlobApiBase<IMtgOpinion>
    {
        private readonly IDataContext _dataContext;
        private readonly IMtgContext _mtgContext;
        private readonly IServiceProvider _serviceProvider;

        public MtgOpinionBusinessBlobApi(IMtgContext mtgContext, IDataContext dataContext,
            IMimeMappingService mimeMappingService, IServiceProvider serviceProvider) :
            base(mimeMappingService, mtgOpinion => mtgOpinion.SignContents)
        {
            _dataContext = dataContext;
            _mtgContext = mtgContext;
            _serviceProvider = serviceProvider;
        }

        protected override bool IsNullHandle(IMtgOpinion mtgOpinion) => !mtgOpinion.Sign.HasValue;

        protected override async Task<IMtgOpinion> GetEntityAsync(
            BlobLoadClientHandle clientHandle,
            IMiddlewareContext middlewareContext)
        {
            // PKValues must be an object array whose first element is a boxed long; any other
            // shape throws an InvalidCastException. The opinion is read without tracking.
            var isnMtgOpinion = (long)((object[])clientHandle.PKValues)[0];
            return await _mtgContext.MtgOpinions
                .Where(p => p.IsnMtgOpinion == isnMtgOpinion)
                .AsNoTracking()
                .SingleOrDefaultAsync(_serviceProvider, new QueryContext<IMtgOpinion>(middlewareContext));
        }

        protected override async Task<BlobInfo> GetBlobInfoAsync(
            IMtgOpinion mtgOpinion,
            IMiddlewareContext middlewareContext)
        {
            // This is reached only if the base class asks for the info of an opinion without a
            // signature, and it then reports a business error.
            if (!mtgOpinion.Sign.HasValue)
            {
                throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MtgOpinionNoSign");
            }

            // Only the extension column is queried. If no blob row matches Sign, extension is null
            // and the file name becomes plain "sign".
            var extension = await _dataContext.DeloBlobs
                .Where(p => p.IsnBlob == mtgOpinion.Sign)
                .Select(p => p.Extension)
                .AsNoTracking()
                .SingleOrDefaultAsync(middlewareContext.CancellationToken);

            // For example, a stored extension of .p7s gives sign.p7s, and ContentType is mapped
            // from that name.
            var fileName = $"sign{extension}";

            // The URI addresses the contents column of delo_blob, keyed by isn_blob equal to Sign,
            // with CreateNewOnSave set.
            return new BlobInfo(handle: mtgOpinion.SignContents)
            {
                Uri = new DbUri
                {
                    TableName = "delo_blob", 
                    ColumnName = "contents", 
                    PKColumns = new[] {"isn_blob"}, 
                    PKValues = new object[] { mtgOpinion.Sign }, 
                    CreateNewOnSave = true
                },
                FileName = fileName,
                ContentType = ConvertFileExtToMimeType(fileName)
            };
        }
    }
}
