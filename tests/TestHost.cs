/*
 * Builds a service container over a temporary SQLite file and hands out sessions, each a service
 * scope signed in as one user. Tests use Seed and Grant to store records directly, then open a
 * session and save through the host's save entry, asserting on the outcome with RefusedAsync or
 * FailureAsync. Disposing the host removes the database file.
 */
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// The host as the example builds it, over a database file of its own.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// The GUID in "N" format keeps each host on its own file, so test classes running in parallel
    /// never share a database.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mtg-test-{Guid.NewGuid():N}.db");

    public TestHost()
    {
        // IMtgContext is forwarded to MtgDataContext, so within one scope both names resolve to
        // the same object.
        Services = new ServiceCollection()
            .AddDeloPlatform<MtgDataContext>(_path)
            .AddScoped<IMtgContext>(sp => sp.GetRequiredService<MtgDataContext>())
            .AddMtgServices()
            .BuildServiceProvider();
        // The schema is created once, through a scope that is discarded straight away.
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<MtgDataContext>().Database.EnsureCreated();
    }

    public ServiceProvider Services { get; }

    /// <summary>
    /// A request of this user.
    /// </summary>
    public Session Open(User user) => new(Services.CreateScope(), user);

    /// <summary>
    /// Stores records as they are, without the module's logic.
    /// </summary>
    public void Seed(params object[] entities)
    {
        // Seeding saves with plain SaveChanges as user 0, so stored records skip the host's save
        // entry and its checks.
        using var session = Open(Users.Of(0, "0."));
        session.Db.AddRange(entities);
        session.Db.SaveChanges();
    }

    /// <summary>
    /// Gives the user the right on the department and all below it.
    /// </summary>
    public void Grant(User user, AbsoluteRightDelo right, string due) =>
        Seed(new UserDep { IsnLclassif = user.Isn, FuncNum = (long)right, Due = due });

    public void Dispose()
    {
        // The provider is disposed first so that contexts release their connections; ClearAllPools
        // then closes the pooled connections, which would otherwise keep the file open and make
        // the delete fail.
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}

/// <summary>
/// Db, Helper and Context all come from the one scope, so a save sees the same change tracker and
/// the same user. Disposing the session disposes the scope.
/// </summary>
public sealed class Session(IServiceScope scope, User user) : IDisposable
{
    public IServiceProvider Provider { get; } = scope.ServiceProvider;

    public MtgDataContext Db { get; } = scope.ServiceProvider.GetRequiredService<MtgDataContext>();

    /// <summary>
    /// The user is set on the helper as soon as the session is built, before any save can read it.
    /// </summary>
    public DataContextHelperService Helper { get; } = SignIn(scope.ServiceProvider, user);

    public IMiddlewareContext Context { get; } = MiddlewareHelper.CreateMutationContext(
        scope.ServiceProvider.GetRequiredService<MtgDataContext>(), user, false, null, null, default, default);

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>
    /// The host's save entry.
    /// </summary>
    public Task SaveAsync() => Db.SaveChangesAsync(Provider, Context);

    /// <summary>
    /// ThrowsAsync demands exactly BusinessLogicException, not a subtype, and the exception's
    /// Data["Code"] must equal the key.
    /// </summary>
    public async Task<BusinessLogicException> RefusedAsync(string key)
    {
        var exception = await Assert.ThrowsAsync<BusinessLogicException>(SaveAsync);
        Assert.Equal(key, exception.Data["Code"]);
        return exception;
    }

    /// <summary>
    /// Unlike RefusedAsync, this accepts any exception type and returns only its message.
    /// </summary>
    public async Task<string> FailureAsync() => (await Assert.ThrowsAnyAsync<Exception>(SaveAsync)).Message;

    /// <summary>
    /// With no context given, the query runs under this session's middleware context.
    /// </summary>
    public Task<List<T>> ReadAsync<T>(QueryContext<T> context = null) where T : class =>
        Db.AsQueryable<T>().ToListAsync(Provider, context ?? new QueryContext<T>(Context));

    public void Dispose() => scope.Dispose();

    private static DataContextHelperService SignIn(IServiceProvider provider, User user)
    {
        var helper = provider.GetRequiredService<DataContextHelperService>();
        helper.User = user;
        return helper;
    }
}

public static class Users
{
    /// <summary>
    /// TechRights is empty when no rights are passed.
    /// </summary>
    public static User Of(long isn, string dueDep, params int[] techRights) =>
        new() { Isn = isn, UserCl = new UserCl { DueDep = dueDep }, TechRights = [.. techRights] };
}

/// <summary>
/// Meetings as they are stored.
/// </summary>
public static class Meetings
{
    public static MtgMeeting New(string dueDep = "0.1.", MtgMeetingType type = default) =>
        new() { MeetingNum = "1", Name = "Заседание", MeetingStatus = (MtgMeetingStatus)1, DueDep = dueDep, MeetingType = type };

    /// <summary>
    /// A meeting with a responsible and a chairman of the given departments.
    /// </summary>
    public static MtgMeeting With(string responsibleDue, string chairmanDue, MtgMeetingType type = default)
    {
        // The meeting's department is the responsible's. EF Core's AddRange follows navigation
        // collections, so seeding the meeting also stores both participants.
        var meeting = New(responsibleDue, type);
        meeting.MtgParticipants.Add(new MtgParticipant { DueDl = responsibleDue, RoleType = MtgParticipantRoleType.Responsible });
        meeting.MtgParticipants.Add(new MtgParticipant { DueDl = chairmanDue, RoleType = MtgParticipantRoleType.Chairman });
        return meeting;
    }
}
