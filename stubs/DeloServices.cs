// Stand-in for the platform's Delo services (Briraria.Delo.Platform.Storage.Services): the data
// context helper, user rights, file rights, the request context and the platform's registration.
using System.Diagnostics.CodeAnalysis;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Delo.Platform.Storage.Services.Logic.Correctors;
using Briraria.Delo.Platform.Storage.Services.Security;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Services
{
    public enum CacheUse
    {
        Default,
        Allow,
        CacheFirst,
        CacheWithRefresh
    }

    /// <summary>
    /// The request's Delo state: its user, and the logic states that logic shares within a save.
    /// </summary>
    public class DeloContext
    {
        private readonly Dictionary<(string Name, object Entity), LogicState> _logicStates = new();

        public User User { get; init; } = null!;

        public object? ViewContext { get; init; }

        public LogicState GetLogicState(string name, object entity) =>
            _logicStates.GetValueOrDefault((name, entity), LogicState.Initialized);

        public void SetLogicState(string name, object entity, LogicState state) => _logicStates[(name, entity)] = state;
    }

    /// <summary>
    /// The request's access to the data context; the host sets its User when the request starts.
    /// Services made by GetServiceAsync live as long as the request.
    /// </summary>
    public class DataContextHelperService(IServiceProvider serviceProvider, DataContext dataContext)
    {
        private readonly Dictionary<(Type, object), object> _services = new();

        public IServiceProvider ServiceProvider { get; } = serviceProvider;

        public DataContext DataContext { get; } = dataContext;

        public User User { get; set; } = null!;

        public UserRightsHelperService UserRightsHelper() => new(DataContext, User);

        public async Task<TService> GetServiceAsync<TService, TKey>(TKey key,
            Func<DataContextHelperService, Task<TService>> factory) where TKey : notnull
        {
            if (!_services.TryGetValue((typeof(TService), key), out var service))
                _services[(typeof(TService), key)] = service = (await factory(this))!;
            return (TService)service;
        }

        public async Task<T?> GetEntityByPrimaryKeyAsync<T>(object? key, CancellationToken cancellationToken = default)
            where T : class =>
            key == null ? null : (T?)await DataContext.FindAsync(DataContext.EntityClrType(typeof(T)), [key], cancellationToken);

        /// <summary>
        /// The host's file-rights entry: the first descriptor that serves the file's type.
        /// </summary>
        public async Task<RefFileSecurityServiceBase?> GetRefFileSecurityServiceAsync(IRefFile refFile,
            CancellationToken cancellationToken = default)
        {
            foreach (var descriptor in ServiceProvider.GetServices<IRefFileLogicDescriptor>())
                if (await descriptor.CreateSecurityServiceAsync(this, refFile, cancellationToken) is { } service)
                    return service;
            return null;
        }
    }

    public class UserRightsHelperService(DataContext dataContext, User user)
    {
        /// <summary>
        /// The user holds the right on a department whose code is a prefix of due.
        /// </summary>
        public async Task<bool> HasDeloRightForAsync(AbsoluteRightDelo right, string due,
            CancellationToken cancellationToken = default)
        {
            var dues = await dataContext.UserDeps.Where(d => d.IsnLclassif == user.Isn && d.FuncNum == (long)right)
                .Select(d => d.Due).ToListAsync(cancellationToken);
            return dues.Any(due.StartsWith);
        }
    }

    public class FileDeleteHelperService
    {
        public void DeleteDirectory(string path) => Directory.Delete(path, true);

        public void DeleteFile(string path) => File.Delete(path);
    }

    /// <summary>
    /// What a module tells the platform about its file types.
    /// </summary>
    public interface IRefFileLogicDescriptor
    {
        Dictionary<string, long> Map { get; }

        Dictionary<Type, RefFilePolymorphicCorrectorInfo> Info { get; }

        Task<RefFileSecurityServiceBase?> CreateSecurityServiceAsync(DataContextHelperService dataContextHelper,
            IRefFile refFile, CancellationToken cancellationToken = default);
    }

    public static class PlatformServiceCollectionExtensions
    {
        /// <summary>
        /// The platform's services over a SQLite file. Foreign keys stay unenforced, as links point
        /// at owners of several tables through one column.
        /// </summary>
        public static IServiceCollection AddDeloPlatform<TContext>(this IServiceCollection services, string databasePath)
            where TContext : DataContext
        {
            services.AddDbContext<TContext>(o => o.UseSqlite($"Data Source={databasePath};Foreign Keys=False"));
            services.AddScoped<DataContext>(sp => sp.GetRequiredService<TContext>());
            services.AddScoped<IDataContext>(sp => sp.GetRequiredService<TContext>());
            services.AddScoped<DataContextHelperService>();
            services.AddScoped<IHandleStreamAccessor, HandleStreamAccessor>();
            services.AddSingleton<FileDeleteHelperService>();
            services.AddSingleton<IMimeMappingService, MimeMappingService>();
            services.AddSingleton<IPolymorphicCorrector, RefFilePolymorphicCorrector>();
            return services;
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Caching.Model
{
    /// <summary>
    /// The signed-in user: key, classifier row and the numbers of the tech rights it holds.
    /// </summary>
    public class User
    {
        public long Isn { get; init; }

        public UserCl UserCl { get; init; } = null!;

        public HashSet<int> TechRights { get; init; } = [];
    }

    public class UserCl
    {
        public string DueDep { get; init; } = null!;
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Security
{
    /// <summary>
    /// File rights of the records of one owner: each public check asks the module's Inner one.
    /// </summary>
    public abstract class RefFileSecurityServiceBase
    {
        /// <summary>
        /// The stand-in's public checks need nothing from the helper.
        /// </summary>
        protected RefFileSecurityServiceBase(DataContextHelperService dataContextHelper)
        {
        }

        public Task<bool> CanAddFileAsync([DisallowNull] string category, CancellationToken cancellationToken = default) =>
            CanAddFileInnerAsync(category, cancellationToken);

        public Task<bool> CanReadFileAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanReadFileInnerAsync(refFile, cancellationToken);

        public Task<bool> CanDeleteFileAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanDeleteFileInnerAsync(refFile, cancellationToken);

        public Task<bool> CanCopyFileAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanCopyFileInnerAsync(refFile, cancellationToken);

        public Task<bool> CanEditFileContentAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanEditFileContentInnerAsync(refFile, cancellationToken);

        public Task<bool> CanEditFileDescriptionAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanEditFileDescriptionInnerAsync(refFile, cancellationToken);

        public Task<bool> CanEditFileLockFlagAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanEditFileLockFlagInnerAsync(refFile, cancellationToken);

        public Task<bool> CanSignFileAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanSignFileInnerAsync(refFile, cancellationToken);

        public Task<bool> CanCheckSignFileAsync(IRefFile refFile, CancellationToken cancellationToken = default) =>
            CanCheckSignFileInnerAsync(refFile, cancellationToken);

        protected abstract Task<bool> CanAddFileInnerAsync([DisallowNull] string category, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanReadFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanDeleteFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanCopyFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanEditFileContentInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanEditFileDescriptionInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanEditFileLockFlagInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanSignFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
        protected abstract Task<bool> CanCheckSignFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default);
    }
}
