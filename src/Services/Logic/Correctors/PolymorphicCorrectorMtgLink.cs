/*
 * Keeps the polymorphic owner fields of meeting links in step with their owning entity. The owner
 * must be added, updated or unchanged, and its main interface must appear in MtgLinkKeys. Each
 * link in its MtgLinks collection then gets the owner kind, the owner key and the owner object,
 * but only when the owner or that link has pending changes. FixPolymorphicKeyAsync does nothing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Logic.MutationLogic;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic.Correctors;
using Briraria.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Delo.Meetings.Services.Logic.Correctors
{
    public class PolymorphicCorrectorMtgLink : IPolymorphicCorrector
    {
        public Task FixPolymorphicKindAsync(EntityEntry entry, DataContextHelperService dataContextHelper, CancellationToken cancellationToken = default)
        {
            // Other entry states, such as deleted or detached, and types without a MtgLinkKeys
            // entry are skipped.
            if (!entry.State.IsAddOrUpdate() && entry.State != EntityState.Unchanged || !MtgMeetingMutationLogic.MtgLinkKeys.ContainsKey(entry.Entity.GetDataContextMainInterface()))
            {
                return Task.CompletedTask;
            }

            var entity = (IKeyedEntity)entry.Entity;
            var mainInterface = entity.GetDataContextMainInterface();
            var mtgLinkKeysValue = MtgMeetingMutationLogic.MtgLinkKeys[mainInterface];
            // KeyName names the owner key property. A null key becomes 0.
            var isnOwner = ((long?)entity[mtgLinkKeysValue.KeyName]).GetValueOrDefault();

            // The entity must expose a MtgLinks property that can be cast to
            // IEnumerable<IMtgLink>.
            foreach (var link in (IEnumerable<IMtgLink>)entity["MtgLinks"])
            {
                // Checking both states means an unchanged owner still stamps a link that was just
                // added or edited.
                if (dataContextHelper.DataContext.Entry(entity).State.HasAnyChange() || dataContextHelper.DataContext.Entry(link).State.HasAnyChange())
                {
                    link.OwnerKind = mtgLinkKeysValue.OwnerKind;
                    // For a new owner whose key is still null, IsnOwner becomes 0 and Owner
                    // carries the reference instead.
                    link.IsnOwner = isnOwner;
                    link.Owner = entity;
                }
            }

            return Task.CompletedTask;
        }

        public Task FixPolymorphicKeyAsync(EntityEntry entry, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
