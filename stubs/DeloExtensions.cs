// Stand-in for the platform's extension methods (Briraria.Delo.Platform.Storage.Extensions):
// records read by key, by reference and by collection, merged with the records being saved.
using System.Linq.Expressions;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Platform.Storage.Extensions
{
    public static class EntityExtensions
    {
        /// <summary>
        /// The interface named after the entity's class: IMtgMeeting for MtgMeeting; the class
        /// itself for the platform's records that have none.
        /// </summary>
        public static Type GetDataContextMainInterface(this object entity) =>
            entity.GetType().GetInterface("I" + entity.GetType().Name) ?? entity.GetType();

        public static bool IsAddOrUpdate(this EntityState state) => state is EntityState.Added or EntityState.Modified;

        public static bool HasAnyChange(this EntityState state) =>
            state is EntityState.Added or EntityState.Modified or EntityState.Deleted;

        public static void EnsureTracked(this DataContext dataContext, object entity)
        {
            if (dataContext.Entry(entity).State == EntityState.Detached)
                dataContext.Attach(entity);
        }

        public static void SetAddedState(this DataContext dataContext, object entity) =>
            dataContext.Entry(entity).State = EntityState.Added;

        public static DeloContext GetDeloContext(this IMiddlewareContext context) => context.DeloContext!;

        public static void SetDeloContext(this IMiddlewareContext context, User? user = null,
            ExtProtOperationType operationType = default) =>
            context.DeloContext = new DeloContext { User = user! };
    }

    public static class DataContextHelperExtensions
    {
        /// <summary>
        /// Records of T whose property isnProperty holds the parent's parentColumnName, and whose
        /// further properties hold the given values (name, value pairs).
        /// </summary>
        public static Task<IEnumerable<T>> GetCollectionAsync<T>(this DataContextHelperService dataContextHelper,
            string isnProperty, string? isnPropertyForFilter, string parentColumnName, IKeyedEntity parent,
            string? parentPropertyName, bool nullable, CancellationToken cancellationToken, CacheUse cacheUse,
            params object?[] filters) where T : class
        {
            var values = new Dictionary<string, object?> { [isnProperty] = parent[parentColumnName] };
            for (var i = 0; i < filters.Length; i += 2)
                values[(string)filters[i]!] = filters[i + 1];
            return GetWhereAsync<T>(dataContextHelper.DataContext, values, cancellationToken);
        }

        public static async Task<IEnumerable<TChild>> GetCollectionAsync<TParent, TChild>(
            this DataContextHelperService dataContextHelper, TParent parent,
            Expression<Func<TParent, IEnumerable<TChild>>> collection, CancellationToken cancellationToken = default,
            bool noTracking = false, CacheUse cacheUse = CacheUse.Default) where TParent : class where TChild : class
        {
            var dataContext = dataContextHelper.DataContext;
            var foreignKey = dataContext.Model.FindEntityType(parent.GetType())!
                .FindNavigation(((MemberExpression)collection.Body).Member.Name)!.ForeignKey;
            var values = foreignKey.Properties.Zip(foreignKey.PrincipalKey.Properties)
                .ToDictionary(p => p.First.Name, p => ((IKeyedEntity)parent)[p.Second.Name]);
            return await GetWhereAsync<TChild>(dataContext, values, cancellationToken);
        }

        public static async Task<TRef?> GetEntityFromReferenceAsync<TEntity, TRef>(
            this DataContextHelperService dataContextHelper, TEntity entity, Expression<Func<TEntity, TRef>> reference,
            CancellationToken cancellationToken = default, CacheUse cacheUse = CacheUse.Default)
            where TEntity : class where TRef : class
        {
            if (reference.Compile()(entity) is { } loaded)
                return loaded;
            var dataContext = dataContextHelper.DataContext;
            var foreignKey = dataContext.Model.FindEntityType(entity.GetType())!
                .FindNavigation(((MemberExpression)reference.Body).Member.Name)!.ForeignKey;
            var key = ((IKeyedEntity)entity)[foreignKey.Properties[0].Name];
            return key == null ? null : (TRef?)await dataContext.FindAsync(foreignKey.PrincipalEntityType.ClrType, [key], cancellationToken);
        }

        public static Task<IEnumerable<T>> GetTableAsync<T>(this DataContextHelperService dataContextHelper,
            CancellationToken cancellationToken = default, CacheUse cacheUse = CacheUse.Default) where T : class =>
            GetWhereAsync<T>(dataContextHelper.DataContext, new Dictionary<string, object?>(), cancellationToken);

        /// <summary>
        /// The files of the document kindDoc whose key is the parent's parentObjKey.
        /// </summary>
        public static Task<IEnumerable<IRefFile>> GetMainRefFileListAsync(this DataContextHelperService dataContextHelper,
            IKeyedEntity parent, string parentObjKey, long kindDoc, CancellationToken cancellationToken = default) =>
            GetRefFileListAsync(dataContextHelper, parent, parentObjKey, kindDoc, cancellationToken);

        public static Task<IEnumerable<IRefFile>> GetRefFileListAsync(this DataContextHelperService dataContextHelper,
            IKeyedEntity parent, string parentObjKey, long kindDoc, CancellationToken cancellationToken = default) =>
            GetWhereAsync<IRefFile>(dataContextHelper.DataContext, new Dictionary<string, object?>
            {
                [nameof(IRefFile.IsnRefDoc)] = parent[parentObjKey],
                [nameof(IRefFile.KindDoc)] = kindDoc
            }, cancellationToken);

        /// <summary>
        /// Stored records with these property values, together with the tracked ones that have them
        /// now; records being deleted are left out.
        /// </summary>
        private static async Task<IEnumerable<T>> GetWhereAsync<T>(DataContext dataContext,
            Dictionary<string, object?> values, CancellationToken cancellationToken) where T : class
        {
            var entity = Expression.Parameter(typeof(T));
            var clrType = dataContext.EntityClrType(typeof(T));
            Expression body = Expression.Constant(true);
            foreach (var (name, value) in values)
            {
                var property = Expression.Property(Expression.Convert(entity, clrType), name);
                var type = Nullable.GetUnderlyingType(property.Type) ?? property.Type;
                body = Expression.AndAlso(body, Expression.Equal(property,
                    Expression.Constant(value == null ? null : Convert.ChangeType(value, type), property.Type)));
            }

            var predicate = Expression.Lambda<Func<T, bool>>(body, entity);
            var stored = await dataContext.AsQueryable<T>().Where(predicate).ToListAsync(cancellationToken);
            var matches = predicate.Compile();
            return stored.Concat(dataContext.ChangeTracker.Entries().Select(e => e.Entity).OfType<T>()).Distinct()
                .Where(e => matches(e) && dataContext.Entry(e).State != EntityState.Deleted).ToList();
        }
    }
}
