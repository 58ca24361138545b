// Stand-in for the platform's storage core (Briraria.Platform.Storage): keyed entities, business
// errors, middleware and query contexts, and the host's query entry that applies the registered
// rights checkers and refuses types that none checks.
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Rights;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;
using Briraria.Platform.Storage.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage
{
    /// <summary>
    /// A stored record whose properties can be read and written by name.
    /// </summary>
    public interface IKeyedEntity
    {
        object? this[string name] { get; set; }
    }

    /// <summary>
    /// Base of the entity classes: the indexer reaches the public properties by reflection.
    /// </summary>
    public abstract class KeyedEntity : IKeyedEntity
    {
        public object? this[string name]
        {
            get => GetType().GetProperty(name)!.GetValue(this);
            set => GetType().GetProperty(name)!.SetValue(this, value);
        }
    }
}

namespace Briraria.Platform.Storage.Exceptions
{
    public class BusinessLogicException(string message) : Exception(message);
}

namespace Briraria.Platform.Storage.Extensions
{
    public static class StorageExtensions
    {
        /// <summary>
        /// Attaches an error code, read back from <see cref="Exception.Data"/> under "Code".
        /// </summary>
        public static void SetCode(this Exception exception, string code) => exception.Data["Code"] = code;

        /// <summary>
        /// The stand-in has no paging, so the change applies to the whole query.
        /// </summary>
        public static IQueryable<T> ModifyQueryInsidePaging<T>(this IQueryable<T> query,
            Func<IQueryable<T>, IQueryable<T>> modify) => modify(query);
    }
}

namespace Briraria.Platform.Storage.Middleware
{
    public interface IMiddlewareContext
    {
        CancellationToken CancellationToken { get; }

        DeloContext? DeloContext { get; set; }
    }

    public class MiddlewareContext : IMiddlewareContext
    {
        public CancellationToken CancellationToken { get; init; }

        public DeloContext? DeloContext { get; set; }
    }

    /// <summary>
    /// A read of T: its query, and where it was reached from.
    /// </summary>
    public class QueryContext<T> : MiddlewareContext
    {
        public QueryContext()
        {
        }

        public QueryContext(IMiddlewareContext context)
        {
            CancellationToken = context.CancellationToken;
            DeloContext = context.DeloContext;
        }

        public IQueryable<T> Source { get; set; } = null!;

        /// <summary>
        /// The entity type whose field this query reads, when it is a nested (linked) query.
        /// </summary>
        public Type? LinkedFrom { get; init; }

        /// <summary>
        /// For file queries: the file type's name, as a descriptor's Map names it.
        /// </summary>
        public string? RefFileTypeName { get; init; }

        public bool IsLinked<TParent>() => LinkedFrom == typeof(TParent);
    }

    /// <summary>
    /// The host's query entry: the rights checker registered for T narrows the query first.
    /// </summary>
    public static class QueryEntry
    {
        public static async Task<T?> SingleOrDefaultAsync<T>(this IQueryable<T> query, IServiceProvider provider,
            QueryContext<T> context) =>
            await ApplyRights(query, provider, context).SingleOrDefaultAsync(context.CancellationToken);

        public static async Task<List<T>> ToListAsync<T>(this IQueryable<T> query, IServiceProvider provider,
            QueryContext<T> context) =>
            await ApplyRights(query, provider, context).ToListAsync(context.CancellationToken);

        private static IQueryable<T> ApplyRights<T>(IQueryable<T> query, IServiceProvider provider, QueryContext<T> context)
        {
            context.Source = query;
            if (typeof(T) == typeof(IRefFile))
            {
                var checkers = provider.GetServices<IRefFileQueryRightsChecker>().ToList();
                if (checkers.Any(c => c.PassWhenLinked(context)))
                    return context.Source;

                var refFileType = provider.GetServices<IRefFileLogicDescriptor>()
                    .SelectMany(d => d.Map).Single(m => m.Key == context.RefFileTypeName).Value;
                context.Source = (IQueryable<T>)((IQueryable<IRefFile>)query).Where(f => f.RefFileType == refFileType);
                if (!checkers.Any(c => c.CheckRights(context, refFileType)))
                    throw new BusinessLogicException($"Нет прав на чтение файлов типа {context.RefFileTypeName}");
                return context.Source;
            }

            var item = provider.GetServices<IQueryRightsCheckerMapPart>()
                .SelectMany(p => p.SupportedTypes).FirstOrDefault(i => i.Types.Contains(typeof(T)))
                ?? throw new BusinessLogicException($"Нет проверки прав на чтение {typeof(T).Name}");
            item.CreateChecker(provider, context.DeloContext?.User).AddRightsCheck(context);
            return context.Source;
        }
    }
}
