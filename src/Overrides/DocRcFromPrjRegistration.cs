/*
 * Re-points meeting links from a project card to the document card registered from it.
 * ProcessAsync loads the project's links. For each link whose meeting the current user may read,
 * it tracks the link, remaps its file reference to a document file with the same description, and
 * then sets the document key and kind. All changes are saved once at the end, in a single mutation
 * context built from the caller's user and view.
 */
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Overrides;
using Briraria.Platform.Storage.Middleware;
using System.Linq;
using System.Threading.Tasks;

namespace Briraria.Delo.Meetings.Overrides
{
    internal class DocRcFromPrjRegistration : IDocRcFromPrjRegistration
    {
        private readonly DataContextHelperService _dataContextHelper;

        public DocRcFromPrjRegistration(DataContextHelperService dataContextHelper) =>
            _dataContextHelper = dataContextHelper;

        /// <summary>
        /// Moves the project's meeting links (document kind 7) onto the registered document.
        /// </summary>
        public async Task ProcessAsync(IDocRc docRc, IPrjRc prjRc, IMiddlewareContext context)
        {
            var links = await _dataContextHelper.GetMtgLinkListAsync(prjRc, nameof(IPrjRc.IsnPrj), 7,
                context.CancellationToken);
            var dataContext = _dataContextHelper.DataContext;

            // With no links, nothing is tracked and SaveChangesAsync is skipped.
            if (links.Any())
            {
                foreach (var link in links)
                {
                    var mtgMeeting =
                        await _dataContextHelper.GetMtgMeetingFromLinkAsync(link, context.CancellationToken);
                    // A link whose meeting the user cannot read keeps its project values, and the
                    // loop moves on to the next link.
                    if (await _dataContextHelper.MtgMeetingSecurity(mtgMeeting).CanReadAsync(context.CancellationToken))
                    {
                        // The link is tracked before its fields change, so that SaveChangesAsync
                        // sees the new values.
                        dataContext.EnsureTracked(link);
                        if (link.IsnRefFile != null)
                        {
                            // The document's file list is reloaded for every link that has a file.
                            // If two files share a description, the first one wins. If none
                            // matches, IsnRefFile keeps pointing at the project's file.
                            var newFiles = await _dataContextHelper.GetRefFileListAsync(docRc,
                                nameof(IDocRc.IsnDoc), docRc.KindDoc.Value, context.CancellationToken);
                            var oldFile = await _dataContextHelper.GetEntityFromReferenceAsync<IMtgLink, IRefFile>(link, p => p.RefFile, context.CancellationToken);
                            var refFile =
                                newFiles.FirstOrDefault(p => p.Description == oldFile.Description);
                            if (refFile != null)
                            {
                                link.IsnRefFile = refFile.IsnRefFile;
                            }
                        }

                        link.IsnRefDoc = docRc.IsnDoc;
                        link.KindDoc = docRc.KindDoc;
                    }
                }

                // The save runs once any links exist, even if none was readable.
                await dataContext.SaveChangesAsync(_dataContextHelper.ServiceProvider,
                    MiddlewareHelper.CreateMutationContext(dataContext,
                        context.GetDeloContext().User, false, context.GetDeloContext().ViewContext,
                        null, default, context.CancellationToken));
            }
        }
    }
}
