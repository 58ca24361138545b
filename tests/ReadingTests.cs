/*
 * Checks read narrowing through the host's query entry. Meetings and each kind of meeting record
 * are expected to show only meetings with a participant in the user's departments. Queries linked
 * from another entity and classifier reads are not narrowed, and meeting files depend on the file
 * type name. The opinion signature is downloaded from the blob its Sign key points to. The
 * constructor seeds two meetings, each with one record of every kind, and _visible keeps the first
 * meeting's records by type name for the assertions.
 */
using System.Text;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// Reads through the host's query entry, and the opinion signature download.
/// </summary>
public class ReadingTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly Dictionary<string, IKeyedEntity> _visible;
    private readonly User _user = Users.Of(1, "0.1.");

    public ReadingTests()
    {
        // First meeting: responsible 0.1., chairman 0.3.; second: both 0.2.; only the first is
        // expected to be visible.
        _visible = SeedMeeting("0.1.", "0.3.");
        SeedMeeting("0.2.", "0.2.");
        _host.Grant(_user, AbsoluteRightDelo.ViewEvents, "0.1.");
        // These edit rights belong to user 2, not to the user whose reads are tested.
        _host.Grant(Users.Of(2, "0.2."), AbsoluteRightDelo.EditEvents, "0.2.");
        // The user also has a department entry for 0.2. with function 40, yet the second meeting
        // must stay hidden.
        _host.Seed(new UserDep { IsnLclassif = _user.Isn, FuncNum = 40, Due = "0.2." });
    }

    /// <summary>
    /// A meeting with one record of each kind; the participant is the responsible one.
    /// </summary>
    private Dictionary<string, IKeyedEntity> SeedMeeting(string responsibleDue, string chairmanDue)
    {
        var meeting = Meetings.With(responsibleDue, chairmanDue);
        var issue = new MtgIssue { MtgMeeting = meeting, IssueText = "Вопрос" };
        var records = new IKeyedEntity[]
        {
            meeting, meeting.MtgParticipants.First(), issue, new MtgArMeetingValue { MtgMeeting = meeting },
            new MtgMeetingRubric { MtgMeeting = meeting }, new MtgIssueDecision { MtgIssue = issue },
            new MtgIssueRubric { MtgIssue = issue }, new MtgInvited { MtgIssue = issue, MtgMeeting = meeting },
            new MtgCoinvited { MtgIssue = issue }, new MtgOpinion { MtgIssue = issue },
            new MtgLink { MtgMeeting = meeting, OwnerKind = "meeting" }
        };
        _host.Seed(records);
        // Keyed by concrete type name, such as MtgOpinion; each type appears once, so the keys do
        // not collide.
        return records.ToDictionary(r => r.GetType().Name);
    }

    /// <summary>
    /// Public so KeysAsync can find it by reflection; the key name drops the interface's leading I,
    /// so IMtgIssue reads IsnMtgIssue.
    /// </summary>
    public static async Task<List<object>> ReadKeysAsync<T>(Session session, Type linkedFrom) where T : class =>
        (await session.ReadAsync(new QueryContext<T>(session.Context) { LinkedFrom = linkedFrom }))
            .Select(r => ((IKeyedEntity)r)["Isn" + typeof(T).Name[1..]]!).ToList();

    /// <summary>
    /// Closes ReadKeysAsync over a type known only at run time and returns its task.
    /// </summary>
    private static Task<List<object>> KeysAsync(Session session, Type type, Type linkedFrom = null) =>
        (Task<List<object>>)typeof(ReadingTests).GetMethod(nameof(ReadKeysAsync))!.MakeGenericMethod(type)
            .Invoke(null, [session, linkedFrom])!;

    [Fact]
    public async Task UserSeesOnlyMeetingsWithAParticipantInTheirDepartments()
    {
        using var session = _host.Open(_user);

        var meetings = await session.ReadAsync<IMtgMeeting>();

        Assert.Equal(((IMtgMeeting)_visible[nameof(MtgMeeting)]).IsnMtgMeeting, Assert.Single(meetings).IsnMtgMeeting);
    }

    [Theory]
    [InlineData(typeof(IMtgParticipant))]
    [InlineData(typeof(IMtgArMeetingValue))]
    [InlineData(typeof(IMtgMeetingRubric))]
    [InlineData(typeof(IMtgIssue))]
    [InlineData(typeof(IMtgIssueDecision))]
    [InlineData(typeof(IMtgIssueRubric))]
    [InlineData(typeof(IMtgInvited))]
    [InlineData(typeof(IMtgCoinvited))]
    [InlineData(typeof(IMtgOpinion))]
    [InlineData(typeof(IMtgLink))]
    public async Task EachMeetingRecordIsNarrowedToTheUsersMeetings(Type type)
    {
        using var session = _host.Open(_user);

        var keys = await KeysAsync(session, type);

        // Each record kind must yield a single key, that of the first meeting's record.
        Assert.Equal(_visible[type.Name[1..]]["Isn" + type.Name[1..]], Assert.Single(keys));
    }

    [Theory]
    [InlineData(typeof(IMtgParticipant), typeof(IMtgMeeting), 4)]
    [InlineData(typeof(IMtgLink), typeof(IMtgIssue), 2)]
    [InlineData(typeof(IMtgOpinion), typeof(IMtgParticipant), 2)]
    [InlineData(typeof(IMtgMeeting), typeof(IRefFile), 2)]
    public async Task LinkedQueriesAreNotNarrowed(Type type, Type linkedFrom, int count)
    {
        using var session = _host.Open(_user);

        // The expected counts cover records of both seeded meetings, not only the visible one.
        Assert.Equal(count, (await KeysAsync(session, type, linkedFrom)).Count);
    }

    [Fact]
    public async Task ClassifiersAreNotNarrowed()
    {
        // Classifiers get explicit keys 1001 and 1002 and must both be returned.
        _host.Seed(new MtgDecisionType { IsnMtgDecisionType = 1001, ClassifName = "Принять" }, new MtgIssueType { IsnMtgIssueType = 1002 });
        using var session = _host.Open(_user);

        Assert.Single(await session.ReadAsync<IMtgDecisionType>());
        Assert.Single(await session.ReadAsync<IMtgIssueType>());
    }

    [Fact]
    public async Task MeetingFilesPassTheModulesFileCheck()
    {
        _host.Seed(new RefFile { RefFileType = 11 }, new RefFile { RefFileType = 3 });
        using var session = _host.Open(_user);

        // The file type name RefFileMtg limits the read to type 11, while a read linked from a
        // meeting returns both files.
        var files = await session.ReadAsync(new QueryContext<IRefFile>(session.Context) { RefFileTypeName = "RefFileMtg" });
        var linked = await session.ReadAsync(new QueryContext<IRefFile>(session.Context) { LinkedFrom = typeof(IMtgMeeting) });

        Assert.Equal(11, Assert.Single(files).RefFileType);
        Assert.Equal(2, linked.Count);
        // The module's checker refuses type 3 for a plain file query.
        Assert.False(session.Get<IRefFileQueryRightsChecker>().CheckRights(new QueryContext<IRefFile>(session.Context), 3));
    }

    [Theory]
    [InlineData(".pdf", "sign.pdf", "application/pdf")]
    [InlineData(null, "sign", "application/octet-stream")]
    public async Task OpinionSignatureIsDownloadedFromItsBlob(string extension, string fileName, string contentType)
    {
        var opinion = (MtgOpinion)_visible[nameof(MtgOpinion)];
        var signature = Encoding.ASCII.GetBytes("signature");
        _host.Seed(new DeloBlob { IsnBlob = 5000, Contents = signature, Extension = extension });
        using (var session = _host.Open(_user))
        {
            // The seeded opinion's Sign is pointed at blob 5000 and written with the context's own
            // save.
            session.Db.Attach(opinion).Entity.Sign = 5000;
            await session.Db.SaveChangesAsync();
        }

        using var reader = _host.Open(_user);
        // The handle carries only the opinion's key; the provider reaches the blob through the
        // stored Sign.
        var (info, contents) = await reader.Provider.DownloadBlobAsync(
            new BlobLoadClientHandle { PKValues = new object[] { opinion.IsnMtgOpinion } }, reader.Context);

        Assert.Equal((fileName, contentType), (info.FileName, info.ContentType));
        Assert.Equal(signature, contents);
    }

    [Fact]
    public async Task UnsignedOpinionHasNoSignatureToDownload()
    {
        using var session = _host.Open(_user);
        var handle = new BlobLoadClientHandle { PKValues = new object[] { _visible[nameof(MtgOpinion)]["IsnMtgOpinion"]! } };

        // The seeded opinion has no signature, so the download must fail with a business logic
        // message.
        var exception = await Assert.ThrowsAsync<BusinessLogicException>(() => session.Provider.DownloadBlobAsync(handle, session.Context));

        Assert.Equal("Мнение не подписано", exception.Message);
    }

    public void Dispose() => _host.Dispose();
}
