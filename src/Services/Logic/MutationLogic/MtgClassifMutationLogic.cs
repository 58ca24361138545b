/*
 * Checks rights for changes to meeting classifier entities. The override works out the entity's
 * main data-context interface and looks up the technical right for it, then passes that right to
 * ClassifHelper.ClassifCheckRights with the middleware context. No asynchronous work is done, so
 * the override returns a completed task.
 */
using Briraria.Delo.Meetings.Helpers.Rights;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Delo.Meetings.Services.Logic.MutationLogic;

public class MtgClassifMutationLogic : BaseMutationLogic
{
    public MtgClassifMutationLogic(IServiceProvider provider, IMiddlewareContext context) : base(provider, context)
    {
    }

    /// <summary>
    /// Maps each supported classifier interface to the right that guards it. The mutation map
    /// registers this class using these keys, so an entry added here also routes that type to this
    /// logic.
    /// </summary>
    public static readonly Dictionary<Type, TechRightBase> SupportedTypes = new()
    {
        { typeof(IMtgDecisionType), TechRightMtg.MtgDecisionType },
    };

    protected override Task CheckRightsAsync(EntityEntry entityEntry,
        CancellationToken cancellationToken = default)
    {
        var itype = entityEntry.Entity.GetDataContextMainInterface();
        // The dictionary indexer throws KeyNotFoundException if the entity's interface is not a
        // key, for example any interface other than IMtgDecisionType.
        ClassifHelper.ClassifCheckRights(Context, SupportedTypes[itype]);
        return Task.CompletedTask;
    }
}
