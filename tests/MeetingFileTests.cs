/*
 * Exercises how the meetings module handles files attached to a meeting. The save is expected to
 * give a file owned by a meeting type 11, the meeting key as object and document key, kind 750 and
 * the next order number. Some attributes must stay empty, and adding a file, signature or access
 * entry needs read rights on the meeting. The security service for such files allows only reading
 * and copying. Field initializers and the constructor build a fresh host per test, seeding one
 * meeting, its file and a file of another document, and granting user 1 view rights on 0.1.
 */
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Security;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// Files of meetings (type 11), their signatures and access entries, and their rights.
/// </summary>
public class MeetingFileTests : IDisposable
{
    private readonly TestHost _host = new();
    /// <summary>
    /// The two codes fill the responsible and chairman roles, in the order the readability theory
    /// below passes them.
    /// </summary>
    private readonly MtgMeeting _meeting = Meetings.With("0.1.", "0.1.2.");
    private readonly RefFile _file;

    public MeetingFileTests()
    {
        _host.Seed(_meeting);
        _file = new RefFile { RefFileType = 11, IsnObject = _meeting.IsnMtgMeeting, IsnRefDoc = _meeting.IsnMtgMeeting, KindDoc = 750, Ordernum = 5 };
        // The second file belongs to document 999 with order 40; the first test expects order 6
        // (one past this meeting's 5, not 41), so numbering counts only files of the same
        // document.
        _host.Seed(_file, new RefFile { RefFileType = 11, IsnRefDoc = 999, KindDoc = 750, Ordernum = 40 });
        _host.Grant(Users.Of(1, "0.1."), AbsoluteRightDelo.ViewEvents, "0.1.");
    }

    /// <summary>
    /// Loads the seeded meeting through the given session so that session tracks it; the
    /// constructor guarantees it exists, hence the null-forgiving operator.
    /// </summary>
    private async Task<MtgMeeting> StoredMeetingAsync(Session session) =>
        (await session.Db.FindAsync<MtgMeeting>(_meeting.IsnMtgMeeting))!;

    [Fact]
    public async Task FileAddedToAMeetingIsFiledUnderIt()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        // Only Owner and Name are set; type, object key, kind, document key and order must all be
        // filled in by the save.
        var file = new RefFile { Owner = await StoredMeetingAsync(session), Name = "Повестка.pdf" };
        session.Db.Add(file);

        await session.SaveAsync();

        var stored = await session.Db.Set<RefFile>().AsNoTracking().SingleAsync(f => f.IsnRefFile == file.IsnRefFile);
        // Worked case: the meeting already has a file with order 5, so the new one gets 6, while
        // the file of document 999 with order 40 is ignored.
        Assert.Equal((11L, _meeting.IsnMtgMeeting, 750L, _meeting.IsnMtgMeeting, 6L),
            (stored.RefFileType, stored.IsnObject, stored.KindDoc, stored.IsnRefDoc, stored.Ordernum));
    }

    [Fact]
    public async Task FileAddedWithANewMeetingTakesItsKey()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        var meeting = Meetings.With("0.1.", "0.1.");
        // The meeting has no key before the save, so this checks that the file picks up the
        // generated key, and order 1 because the new meeting has no files yet.
        session.Db.AddRange(meeting, new RefFile { Owner = meeting, Name = "Программа.pdf" });

        await session.SaveAsync();

        var stored = await session.Db.Set<RefFile>().AsNoTracking().SingleAsync(f => f.Name == "Программа.pdf");
        Assert.Equal((meeting.IsnMtgMeeting, meeting.IsnMtgMeeting, 1L), (stored.IsnObject, stored.IsnRefDoc, stored.Ordernum));
    }

    [Theory]
    [InlineData(nameof(RefFile.Category), "Протокол", "Категория")]
    [InlineData(nameof(RefFile.IsHidden), 0L, "Скрытый")]
    [InlineData(nameof(RefFile.ApplyEds), 0L, "Требует ЭП")]
    [InlineData(nameof(RefFile.SendEnabled), 0L, "Доступен для отправки")]
    public async Task MeetingFileAttributesStayEmpty(string field, object value, string fieldName)
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        var file = new RefFile { Owner = await StoredMeetingAsync(session) };
        file[field] = value;
        session.Db.Add(file);

        Assert.Contains(fieldName, Assert.IsType<InvalidOperationException>(await Record.ExceptionAsync(session.SaveAsync)).Message);
    }

    [Theory]
    [InlineData(nameof(RefFile))]
    [InlineData(nameof(RefFileEds))]
    [InlineData(nameof(RefFileAccess))]
    public async Task ChangingAMeetingsFileNeedsReadRightsOnTheMeeting(string kind)
    {
        // User 2 of department 0.2. has no rights on the meeting and must be refused; user 1 holds
        // view rights on 0.1. and must succeed, each in a separate session.
        foreach (var (user, allowed) in new[] { (Users.Of(2, "0.2."), false), (Users.Of(1, "0.1."), true) })
        {
            using var session = _host.Open(user);
            var file = (await session.Db.FindAsync<RefFile>(_file.IsnRefFile))!;
            // A signature or access entry is hung on the stored file; otherwise a new file of the
            // meeting is added.
            session.Db.Add(kind switch
            {
                nameof(RefFileEds) => new RefFileEds { RefFile = file },
                nameof(RefFileAccess) => new RefFileAccess { RefFile = file },
                _ => new RefFile { Owner = await StoredMeetingAsync(session) }
            });
            if (allowed)
                await session.SaveAsync();
            else
                await session.RefusedAsync("MTG_MEETING_NO_READ_RIGHT");
        }
    }

    [Fact]
    public async Task FileOfAnotherTypeIsRefused()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        // Type 3 is not the meeting file type, and the save must fail with the generic refusal
        // message.
        session.Db.Add(new RefFile { RefFileType = 3, Name = "Чужой.pdf" });

        Assert.Equal("Изменение записи запрещено", await session.FailureAsync());
    }

    [Fact]
    public async Task MeetingFilesMayOnlyBeReadAndCopied()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        // The helper picks the service from the file: the meeting security service for type 11,
        // null for type 3.
        var security = await session.Helper.GetRefFileSecurityServiceAsync(_file);
        Assert.IsType<MtgMeetingSecurityService>(security);
        Assert.Null(await session.Helper.GetRefFileSecurityServiceAsync(new RefFile { RefFileType = 3 }));

        Assert.True(await security.CanReadFileAsync(_file));
        Assert.True(await security.CanCopyFileAsync(_file));
        Assert.False(await security.CanAddFileAsync("Протокол"));
        // The remaining checks share the (IRefFile, CancellationToken) signature, so they run in
        // one loop with the default token.
        foreach (var check in new Func<IRefFile, CancellationToken, Task<bool>>[]
                 {
                     security.CanDeleteFileAsync, security.CanEditFileContentAsync, security.CanEditFileDescriptionAsync,
                     security.CanEditFileLockFlagAsync, security.CanSignFileAsync, security.CanCheckSignFileAsync
                 })
            Assert.False(await check(_file, default));
    }

    /// <summary>
    /// Cases: responsible 0.1. is the user's department, so the meeting is readable; 0.3. and 0.4.
    /// are both outside it; a null responsible with an empty chairman is not readable.
    /// </summary>
    [Theory]
    [InlineData("0.1.", "0.1.2.", true)]
    [InlineData("0.3.", "0.4.", false)]
    [InlineData(null, "", false)]
    public async Task MeetingIsReadableWhenAParticipantIsInTheUsersDepartments(string responsibleDue, string chairmanDue, bool readable)
    {
        var meeting = Meetings.With(responsibleDue, chairmanDue);
        _host.Seed(meeting);
        using var session = _host.Open(Users.Of(1, "0.1."));

        Assert.Equal(readable, await session.Helper.MtgMeetingSecurity(meeting).CanReadAsync());
    }

    public void Dispose() => _host.Dispose();
}
