// Stand-in for the platform's logic registries and bases (Briraria.Delo.Platform.Storage.Services.*,
// .Middlewares): what a module registers for the host's save and query entries, and the bases of its
// mutation logic, correctors and rights checkers.
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Model.Localization;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Delo.Platform.Storage.Services.Logic.Correctors;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Middlewares
{
    /// <summary>
    /// The order in which the save runs the logic of each entity type; types not named run last.
    /// </summary>
    public abstract class MutationLogicOrderMapPartBase
    {
        public abstract IReadOnlyDictionary<Type, long> EntitiesOrder { get; }
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Logic
{
    public interface IMutationLogicMapPart
    {
        IReadOnlyList<MutationLogicMapPartItem> SupportedTypes { get; }
    }

    /// <summary>
    /// Entity types (main interfaces) and the selector of the logic type for a changed record.
    /// </summary>
    public class MutationLogicMapPartItem
    {
        private readonly Func<object, DataContextHelperService, CancellationToken, Task<Type>> _selector;

        public MutationLogicMapPartItem(Func<object, Type> selector, params IEnumerable<Type> types)
            : this((entity, _, _) => Task.FromResult(selector(entity)), types)
        {
        }

        public MutationLogicMapPartItem(Func<object, DataContextHelperService, CancellationToken, Task<Type>> selector,
            params IEnumerable<Type> types)
        {
            _selector = selector;
            Types = types.ToList();
        }

        public IReadOnlyCollection<Type> Types { get; }

        public Task<Type> SelectLogicTypeAsync(object entity, DataContextHelperService dataContextHelper,
            CancellationToken cancellationToken) => _selector(entity, dataContextHelper, cancellationToken);
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic
{
    /// <summary>
    /// New records of these types take the named key property from the sequence SeqName.
    /// </summary>
    public interface IGenerationLogicTypes
    {
        string SeqName { get; }

        Dictionary<Type, string> SupportedTypes { get; }
    }

    /// <summary>
    /// New records of these types get order numbers.
    /// </summary>
    public interface IWeightLogicTypes
    {
        Dictionary<Type, List<WeightParamsRecord>> SupportedTypes { get; }
    }

    /// <param name="PropertyName">The order number's property.</param>
    /// <param name="GetSiblingsAsync">The records the new one is numbered after.</param>
    /// <param name="IsSameGroup">Whether two new records of one save are numbered together.</param>
    /// <param name="Skip">Whether this record gets no number.</param>
    public record WeightParamsRecord(
        string PropertyName,
        Func<DataContextHelperService, EntityEntry, CancellationToken, Task<IEnumerable<IKeyedEntity>>> GetSiblingsAsync,
        Func<object, object, bool>? IsSameGroup = null,
        Func<DataContext, EntityEntry, bool>? Skip = null);

    /// <summary>
    /// Records of these types must be unique.
    /// </summary>
    public interface IValidationLogicTypes
    {
        Dictionary<Type, ValidationLogicInfo> SupportedTypes { get; }
    }

    /// <param name="KeyName">The key property, to tell the record from the stored ones.</param>
    /// <param name="Query">The stored records of the type.</param>
    /// <param name="UniqueFields">The properties whose values together must be unique.</param>
    /// <param name="MessageFields">The properties whose values the error names.</param>
    /// <param name="IgnoreCase">Values differing in case only are the same.</param>
    /// <param name="Trim">Values differing in outer spaces only are the same.</param>
    public record ValidationLogicInfo(
        string KeyName,
        Func<DataContext, IQueryable<IKeyedEntity>> Query,
        List<string> UniqueFields,
        List<string> MessageFields,
        bool IgnoreCase,
        bool Trim);

    public class ValidationLogicAdditionalInfo;

    /// <summary>
    /// Types whose protocol fields are filled, and how.
    /// </summary>
    public interface IProtocolFieldsGenerationLogicTypes
    {
        Dictionary<Type, ProtocolFieldsGenerationFillMode> SupportedTypes { get; }
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Logic.Correctors
{
    /// <summary>
    /// Sets the kind and key fields of polymorphic references before the save's logic.
    /// </summary>
    public interface IPolymorphicCorrector
    {
        Task FixPolymorphicKindAsync(EntityEntry entry, DataContextHelperService dataContextHelper,
            CancellationToken cancellationToken = default);

        Task FixPolymorphicKeyAsync(EntityEntry entry, CancellationToken cancellationToken = default);
    }

    /// <param name="KeyName">The owner's key property that the file's IsnObject takes.</param>
    /// <param name="RefFileType">The file type of files of such owners.</param>
    /// <param name="KindDoc">The document kind of such files, when the descriptor fixes it.</param>
    public record RefFilePolymorphicCorrectorInfo(string KeyName, long RefFileType, long? KindDoc);

    /// <summary>
    /// The host's corrector of files: a file saved with an owner that a descriptor's Info names gets
    /// the owner's file type and key.
    /// </summary>
    public class RefFilePolymorphicCorrector(IEnumerable<IRefFileLogicDescriptor> descriptors) : IPolymorphicCorrector
    {
        public Task FixPolymorphicKindAsync(EntityEntry entry, DataContextHelperService dataContextHelper,
            CancellationToken cancellationToken = default)
        {
            if (entry.Entity is not IRefFile { Owner: { } owner } refFile || !entry.State.IsAddOrUpdate())
                return Task.CompletedTask;
            foreach (var descriptor in descriptors)
                if (descriptor.Info.TryGetValue(owner.GetDataContextMainInterface(), out var info))
                {
                    refFile.RefFileType = info.RefFileType;
                    refFile.IsnObject = (long?)owner[info.KeyName];
                    refFile.KindDoc = info.KindDoc ?? refFile.KindDoc;
                    refFile.MainOwner = owner;
                }

            return Task.CompletedTask;
        }

        public Task FixPolymorphicKeyAsync(EntityEntry entry, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic
{
    /// <param name="IsBase">The entry the logic was made for, not one it made itself.</param>
    public record LogicEntry(object Entity, EntityState State, bool IsBase, PropertyValues OriginalValues,
        PropertyValues CurrentValues, bool IsCascade);

    /// <summary>
    /// Logic of one changed record: the save runs pre-logic, the rights check and post-logic in
    /// the registered order, and the reverse logic after EF's save.
    /// </summary>
    public abstract class BaseMutationLogic
    {
        protected BaseMutationLogic(IServiceProvider provider, IMiddlewareContext context)
        {
            ServiceProvider = provider;
            Context = context;
            DataContextHelper = provider.GetRequiredService<DataContextHelperService>();
        }

        protected IServiceProvider ServiceProvider { get; }

        protected IMiddlewareContext Context { get; }

        protected DeloContext DeloContext => Context.GetDeloContext();

        protected User User => DeloContext.User;

        protected DataContextHelperService DataContextHelper { get; }

        protected DataContext DataContext => DataContextHelper.DataContext;

        protected UserRightsHelperService UserRightsHelperService => DataContextHelper.UserRightsHelper();

        protected List<LogicEntry> Entries { get; } = [];

        public async Task ApplyLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken)
        {
            await ApplyPreLogicAsync(entityEntry, cancellationToken);
            await CheckRightsAsync(entityEntry, cancellationToken);
            await ApplyPostLogicAsync(entityEntry, cancellationToken);
        }

        protected virtual Task ApplyPreLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        protected virtual Task CheckRightsAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        protected virtual Task ApplyPostLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public virtual Task ApplyLogicReverseAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        /// <summary>
        /// A nested save through the host's save entry, in the given context or this logic's own.
        /// </summary>
        protected Task SaveChangesAsync(IMiddlewareContext? context, CancellationToken cancellationToken) =>
            DataContext.SaveChangesAsync(ServiceProvider, context ?? Context);
    }

    /// <summary>
    /// Refuses every change of the record.
    /// </summary>
    public class DeniedMutationLogic(IServiceProvider provider, IMiddlewareContext context)
        : BaseMutationLogic(provider, context)
    {
        protected override Task CheckRightsAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default) =>
            throw new BusinessLogicException(SystemErrors.CHANGE_DENIED);
    }

    /// <summary>
    /// Logic of a file: RefFile is the file and RefFileState its state in the save.
    /// </summary>
    public class RefFileMutationLogic(IServiceProvider provider, IMiddlewareContext context)
        : BaseMutationLogic(provider, context)
    {
        protected IRefFile RefFile { get; set; } = null!;

        protected EntityState RefFileState { get; set; }

        protected override Task ApplyPreLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
        {
            RefFile = (IRefFile)entityEntry.Entity;
            RefFileState = entityEntry.State;
            Entries.Add(new(entityEntry.Entity, entityEntry.State, true, entityEntry.OriginalValues,
                entityEntry.CurrentValues, false));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Logic of a record of a file: RefFile is its file and RefFileState the file's state.
    /// </summary>
    public abstract class RefFilePartMutationLogic(IServiceProvider provider, IMiddlewareContext context)
        : RefFileMutationLogic(provider, context)
    {
        protected override async Task ApplyPreLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
        {
            RefFile = (await DataContextHelper.GetEntityFromReferenceAsync((IRefFilePart)entityEntry.Entity,
                p => p.RefFile, cancellationToken))!;
            RefFileState = DataContext.Entry(RefFile).State;
        }
    }

    public class RefFileEdsMutationLogic(IServiceProvider provider, IMiddlewareContext context)
        : RefFilePartMutationLogic(provider, context);

    public class RefFileAccessMutationLogic(IServiceProvider provider, IMiddlewareContext context)
        : RefFilePartMutationLogic(provider, context);
}

namespace Briraria.Delo.Platform.Storage.Services.Overrides
{
    /// <summary>
    /// Called by the host when a document is registered from a project.
    /// </summary>
    public interface IDocRcFromPrjRegistration
    {
        Task ProcessAsync(IDocRc docRc, IPrjRc prjRc, IMiddlewareContext context);
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Rights
{
    public interface IQueryRightsCheckerMapPart
    {
        IReadOnlyList<QueryRightsCheckerMapPartItem> SupportedTypes { get; }
    }

    /// <summary>
    /// Entity types (main interfaces) and the factory of the checker that narrows their queries.
    /// </summary>
    public class QueryRightsCheckerMapPartItem(Func<IServiceProvider, User?, BaseQueryRightsChecker> createChecker,
        IEnumerable<Type> types)
    {
        public IReadOnlyCollection<Type> Types { get; } = types.ToList();

        public BaseQueryRightsChecker CreateChecker(IServiceProvider provider, User? user) => createChecker(provider, user);
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers
{
    public abstract class BaseQueryRightsChecker(IServiceProvider serviceProvider, User? user)
    {
        protected DataContext DataContext { get; } = serviceProvider.GetRequiredService<DataContext>();

        protected long? UserId { get; } = user?.Isn;

        /// <summary>
        /// Whether reads made within a save pass unchecked; the stand-in's saves read nothing
        /// through the checkers.
        /// </summary>
        protected virtual bool SkipCheckRightsForMutation => false;

        public void AddRightsCheck<T>(QueryContext<T> context) => AddRightsCheckInner(context);

        protected abstract void AddRightsCheckInner<T>(QueryContext<T> context);

        protected Exception WrongTypeException<T>() =>
            new InvalidOperationException($"{GetType().Name} does not check queries of {typeof(T).Name}");
    }

    /// <summary>
    /// Lets every query through.
    /// </summary>
    public class PermissiveQueryRightsChecker(IServiceProvider serviceProvider, User? user)
        : BaseQueryRightsChecker(serviceProvider, user)
    {
        protected override void AddRightsCheckInner<T>(QueryContext<T> context)
        {
        }
    }

    /// <summary>
    /// Checks reads of files of a module's types.
    /// </summary>
    public interface IRefFileQueryRightsChecker
    {
        bool PassWhenLinked<T>(QueryContext<T> context);

        bool CheckRights<T>(QueryContext<T> context, long refFileType);
    }
}
